/*
 * Immutable record wrapping one path string for a download ticket.
 */
namespace DalviVex.Api.Contracts;

public sealed record DownloadTicketRequest(string Path);
