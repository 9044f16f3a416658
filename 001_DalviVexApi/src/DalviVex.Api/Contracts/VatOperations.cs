/*
 * Holds VAT operation rows, each with an optional account number, and a per-user request that
 * saves a list of them.
 */
namespace DalviVex.Api.Contracts;

public sealed record VatOperationRow(long Id, string Name, long? AccountNo, bool Enabled);

public sealed record VatOperationsSaveRequest(long UserNo, IReadOnlyList<VatOperationRow> Operations);
