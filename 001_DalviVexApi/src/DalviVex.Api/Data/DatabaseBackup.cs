/*
 * Adds a backup-and-restore window to the app's navigation at host startup, and declares the
 * records that describe backup requests, backup files, restores and backup settings. The hosted
 * service opens one connection and locks the form and window tables. It inserts the window only
 * when no 'database_backup' row exists, then grants permissions on that new window to managers,
 * all in a single transaction.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace DalviVex.Api.Data;

public sealed class DatabaseBackupNavigationBootstrap : BackgroundService
{
    private readonly ILogger<DatabaseBackupNavigationBootstrap> _logger;
    private readonly string _connectionString;

    public DatabaseBackupNavigationBootstrap(IConfiguration configuration, ILogger<DatabaseBackupNavigationBootstrap> logger)
    {
        // A missing connection string makes construction fail, so the error surfaces before the
        // background run starts.
        _logger = logger; _connectionString = configuration["PostgreSQL:ConnectionString"] ?? throw new InvalidOperationException("PostgreSQL connection string is not configured.");
    }
    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // ExecuteAsync runs synchronously until its first await, so yielding here keeps the
        // database work from delaying host startup.
        await Task.Yield();
        // The exclusive locks stop concurrent writers from taking the same MAX+1 numbers. The
        // parent ad_no comes from the 'ad_report' window if one exists, otherwise 'checksend',
        // lowest win_no first; with neither, nothing is inserted. Unlocked, undeleted managers get
        // view, query, insert and update but not delete. Any error skips the commit and is only
        // logged.
        try { await using var cn = new NpgsqlConnection(_connectionString); await cn.OpenAsync(ct); await using var tx = await cn.BeginTransactionAsync(ct); await using var command = cn.CreateCommand(); command.Transaction = tx; command.CommandText = """
LOCK TABLE ad_form, app_window IN EXCLUSIVE MODE;
WITH source AS (
  SELECT ad_no FROM app_window
  WHERE lower(w_namee) IN ('ad_report','checksend')
  ORDER BY CASE WHEN lower(w_namee)='ad_report' THEN 0 ELSE 1 END,win_no LIMIT 1
), next_id AS (SELECT COALESCE(MAX(win_no),0)+1 id FROM app_window),
inserted AS (
  INSERT INTO app_window(win_no,ad_no,w_no,w_namea,w_namee)
  SELECT next_id.id,source.ad_no,
         COALESCE((SELECT MAX(w_no)+1 FROM app_window WHERE ad_no=source.ad_no),1),
         'النسخ الاحتياطي والاستعادة','database_backup'
  FROM source,next_id
  WHERE NOT EXISTS(SELECT 1 FROM app_window WHERE lower(w_namee)='database_backup')
  RETURNING win_no,ad_no
)
INSERT INTO pr_users(us_no,ad_no,win_no,w_view,w_query,w_insert,w_update,w_delete)
SELECT u.us_no,i.ad_no,i.win_no,1,1,1,1,0
FROM inserted i CROSS JOIN users u
WHERE COALESCE(u.manager,0)=1 AND COALESCE(u.us_lock,0)=0 AND COALESCE(u.us_delete,0)=0
ON CONFLICT DO NOTHING;
"""; await command.ExecuteNonQueryAsync(ct); await tx.CommitAsync(ct); }
        catch (Exception ex) { _logger.LogWarning(ex, "Database backup navigation bootstrap was deferred"); }
    }
}

public sealed record DatabaseBackupRequest(long UserNo);
public sealed record DatabaseBackupInfo(string FileName, long SizeBytes, DateTime CreatedAt, string Sha256, bool Verified);
public sealed record DatabaseRestoreRequestInfo(string RequestCode, DateTimeOffset ExpiresAt, string BackupSha256);
public sealed record DatabaseRestoreInfo(bool Restored, string SourceFileName, string SafetyBackupFileName, DateTime CompletedAt);
public sealed record DatabaseBackupSettings(string Directory, bool AutomaticEnabled, string AutomaticTime, int RetentionCount, long ConfiguredBy, string[]? AutomaticTimes = null);
