/*
 * Immutable record reporting whether sending is enabled, the job state, and invoice counts by
 * status.
 */
using DalviVex.Api.Contracts;

namespace DalviVex.Api.Contracts;

public sealed record ZatcaInvoiceMonitorSummary(
    bool SendingEnabled,
    string JobState,
    long Total,
    long Sent,
    long Pending,
    long Failed);
