namespace DalviVex.Api.Data;
public sealed record GoogleDriveConnectRequest(long UserNo, string RecoveryPassphrase);
public sealed record GoogleDriveConnectInfo(string AuthorizationUrl);
public sealed record GoogleDriveBackupStatus(bool Configured, bool Connected, string? LastUploadedFile, DateTimeOffset? LastUploadedAt, string? LastError, int UploadedCount);
public sealed record GoogleDriveCloudFile(string Id, string Name, long SizeBytes, DateTimeOffset? CreatedAt);
