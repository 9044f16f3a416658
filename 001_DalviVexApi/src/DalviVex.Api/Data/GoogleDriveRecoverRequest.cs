/*
 * Immutable record with value equality that pairs a long user number with a string file
 * identifier.
 */
namespace DalviVex.Api.Data {
    public sealed record GoogleDriveRecoverRequest(long UserNo, string FileId);
}
