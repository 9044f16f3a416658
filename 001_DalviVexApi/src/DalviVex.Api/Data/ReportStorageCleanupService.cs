using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace DalviVex.Api.Data
{
   public sealed record ReportStorageStatus(
      string RootDirectory,
      int RetentionDays,
      long PdfFiles,
      long SizeBytes,
      long ExpiredFiles,
      long ExpiredBytes,
      long ProtectedWhatsAppFiles,
      DateTimeOffset? LastCleanupAt);

   public sealed record ReportStorageCleanupResult(
      int DeletedFiles,
      long FreedBytes,
      int SkippedWhatsAppFiles,
      DateTimeOffset CompletedAt);

   public sealed class ReportStorageCleanupService
   {
      private readonly string _connectionString;
      private readonly string _root;
      private readonly SemaphoreSlim _gate = new(1, 1);
      private readonly ILogger<ReportStorageCleanupService> _logger;
      private DateTimeOffset? _lastCleanupAt;
      private bool _whatsAppProtectionAvailable = true;

      public ReportStorageCleanupService(IConfiguration configuration, IWebHostEnvironment environment, ILogger<ReportStorageCleanupService> logger)
      {
         _logger = logger;
         _connectionString = configuration["PostgreSQL:ConnectionString"] ?? throw new InvalidOperationException("PostgreSQL connection string is missing.");
         _root = ResolveRoot(configuration["Reports:OutputDirectory"], environment.ContentRootPath);
         RetentionDays = Math.Clamp(configuration.GetValue("Reports:RetentionDays", 90), 30, 3650);
      }

      public int RetentionDays { get; }

      private static string ResolveRoot(string? configured, string contentRoot)
      {
         var value = string.IsNullOrWhiteSpace(configured) ? Path.Combine(contentRoot, "App_Data", "Reports", "Sales") : Path.IsPathRooted(configured) ? configured : Path.Combine(contentRoot, configured);
         var full = Path.GetFullPath(value);
         return Path.GetFullPath(Directory.GetParent(full)?.FullName ?? full);
      }

      public async Task<ReportStorageStatus> GetStatusAsync(CancellationToken ct)
      {
         var protectedFiles = await ReadProtectedWhatsAppPathsAsync(ct);
         var cutoff = DateTime.UtcNow.AddDays(-RetentionDays);
         long files = 0, bytes = 0, expired = 0, expiredBytes = 0, protectedCount = 0;
         if (Directory.Exists(_root))
         {
            foreach (var path in Directory.EnumerateFiles(_root, "*.pdf", SearchOption.AllDirectories))
            {
               ct.ThrowIfCancellationRequested();
               try
               {
                  var info = new FileInfo(path);
                  files++;
                  bytes += info.Length;
                  if (info.LastWriteTimeUtc < cutoff)
                  {
                     if (protectedFiles.Contains(Path.GetFullPath(path))) protectedCount++;
                     else
                     {
                        expired++;
                        expiredBytes += info.Length;
                     }
                  }
               }
               catch (IOException) { }
               catch (UnauthorizedAccessException) { }
            }
         }
         return new(_root, RetentionDays, files, bytes, expired, expiredBytes, protectedCount, _lastCleanupAt);
      }

      public async Task<ReportStorageCleanupResult> CleanupAsync(CancellationToken ct)
      {
         await _gate.WaitAsync(ct);
         try
         {
            var protectedFiles = await ReadProtectedWhatsAppPathsAsync(ct);
            if (!_whatsAppProtectionAvailable) throw new InvalidOperationException("WHATSAPP_MEDIA_PROTECTION_UNAVAILABLE");
            var cutoff = DateTime.UtcNow.AddDays(-RetentionDays);
            int deleted = 0, skipped = 0; long freed = 0;
            if (Directory.Exists(_root))
            {
               foreach (var path in Directory.EnumerateFiles(_root, "*.pdf", SearchOption.AllDirectories))
               {
                  ct.ThrowIfCancellationRequested();
                  try
                  {
                     var full = Path.GetFullPath(path);
                     if (!full.StartsWith(_root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) continue;
                     var info = new FileInfo(full);
                     if (info.LastWriteTimeUtc >= cutoff) continue;
                     if (protectedFiles.Contains(full)) { skipped++; continue; }
                     var length = info.Length;
                     File.Delete(full);
                     deleted++; freed += length;
                  }
                  catch (IOException ex) { _logger.LogWarning(ex, "Could not delete old report {ReportPath}", path); }
                  catch (UnauthorizedAccessException ex) { _logger.LogWarning(ex, "Could not access old report {ReportPath}", path); }
               }
            }
            _lastCleanupAt = DateTimeOffset.UtcNow;
            return new(deleted, freed, skipped, _lastCleanupAt.Value);
         }
         finally { _gate.Release(); }
      }

      private async Task<HashSet<string>> ReadProtectedWhatsAppPathsAsync(CancellationToken ct)
      {
         var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
         _whatsAppProtectionAvailable = true;
         try
         {
            await using var cn = new NpgsqlConnection(_connectionString);
            await cn.OpenAsync(ct);
            await using var cmd = cn.CreateCommand();
            cmd.CommandText = "SELECT DISTINCT MEDIA_URL FROM WA_OUTBOX WHERE COALESCE(MEDIA_IS_LOCAL,0)=1 AND STATUS<>'SENT' AND COALESCE(MEDIA_URL,'')<>''";
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
               var text = r.GetString(0);
               if (!string.IsNullOrWhiteSpace(text)) paths.Add(Path.GetFullPath(text));
            }
         }
         catch (Exception ex)
         {
            _whatsAppProtectionAvailable = false;
            _logger.LogWarning(ex, "WhatsApp media protection list could not be read; automatic report deletion is skipped for safety.");
         }
         return paths;
      }
   }

   public sealed class AutomaticReportStorageCleanupWorker(ReportStorageCleanupService cleanup, Microsoft.Extensions.Logging.ILogger<AutomaticReportStorageCleanupWorker> logger) : Microsoft.Extensions.Hosting.BackgroundService
   {
      protected override async Task ExecuteAsync(CancellationToken stoppingToken)
      {
         try { await Task.Delay(TimeSpan.FromMinutes(5), stoppingToken); }
         catch (OperationCanceledException) { return; }
         while (!stoppingToken.IsCancellationRequested)
         {
            try { await cleanup.CleanupAsync(stoppingToken); }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception ex) { logger.LogError(ex, "Automatic report storage cleanup failed; no files were force-deleted."); }
            try { await Task.Delay(TimeSpan.FromHours(24), stoppingToken); }
            catch (OperationCanceledException) { break; }
         }
      }
   }
}
