/*
 * Record types for a batch invoice action request and its per-invoice outcome.
 */
namespace DalviVex.Api.Contracts;
public sealed record ZatcaInvoiceBatchActionRequest(long UserNo,IReadOnlyList<long> InvoiceNumbers,string Action);
public sealed record ZatcaInvoiceActionResult(long InvoiceNo,bool Success,string DiagnosticCode,string Message);
