/*
 * Carries one queued submission: outbox row, invoice identity, types, attempt and environment.
 */
namespace DalviVex.Api.Zatca;

public sealed record ZatcaQueueItem(long OutboxId, long InvoiceNo, Guid InvoiceUuid, string DocumentType, string SubmissionType, int AttemptNo, string Environment);
