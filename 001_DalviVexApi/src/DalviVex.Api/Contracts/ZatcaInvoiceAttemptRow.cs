/*
 * Immutable record of one numbered invoice attempt, with timing, status and response details.
 */
namespace DalviVex.Api.Contracts;
public sealed record ZatcaInvoiceAttemptRow(long Id,int AttemptNo,DateTime?StartedAt,DateTime?FinishedAt,string ResultStatus,int?HttpStatus,string?ErrorCode,string?ErrorMessage,string?ResponseBody);
