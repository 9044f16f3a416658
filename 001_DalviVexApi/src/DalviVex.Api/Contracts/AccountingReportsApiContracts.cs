/*
 * Records for accounting-report responses: lookup lists for report setup, and one
 * account-statement line with its running balance and source.
 */
namespace DalviVex.Api.Contracts;
public sealed record AccountingReportSetup(IReadOnlyList<MasterLookup> Activities, IReadOnlyList<MasterLookup> Warehouses, IReadOnlyList<MasterLookup> Users);
public sealed record AccountStatementRow(
    long EntryNo, long YearNo, DateTime Date, string? Notes, decimal Debit, decimal Credit, decimal Balance,
    long? ReferenceNo, long? ReferenceKind, int? OperationType, string SourceKind, string SourceTitle);
