/*
 * Checks that report cleanup deletes only expired PDFs and keeps any PDF still queued for
 * WhatsApp. The test fills a temporary root with backdated files, queues one of them in wa_outbox,
 * then builds the service over the test database and a Host pointed at that root. It compares the
 * status counts taken before cleanup with the cleanup result, then with the files left on disk and
 * the last-cleanup time.
 */
using DalviVex.Api.Data;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging.Abstractions;
using Npgsql;

namespace DalviVex.Api.Tests;

public sealed class ReportStorageCleanupTests
{
    /// <summary>
    /// A minimal hosting environment whose content and web roots are both the temporary directory;
    /// its file providers are null providers.
    /// </summary>
    internal sealed class Host(string root) : IWebHostEnvironment
    {
        public string ContentRootPath { get; set; } = root;
        public IFileProvider ContentRootFileProvider { get; set; } = new NullFileProvider();
        public string WebRootPath { get; set; } = root;
        public IFileProvider WebRootFileProvider { get; set; } = new NullFileProvider();
        public string ApplicationName { get; set; } = "DalviVex.Api";
        public string EnvironmentName { get; set; } = "Production";
    }

    /// <summary>
    /// Writes eight bytes of text and moves the file's last-write time back the given number of
    /// days. The age is judged from that time.
    /// </summary>
    private static string Report(string path, int daysOld)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "%PDF-1.4");
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(-daysOld));
        return path;
    }

    [Fact]
    public async Task Old_reports_are_removed_and_recent_or_waiting_whatsapp_ones_kept()
    {
        await using var database = await TestDatabase.CreateAsync();
        // The old invoice, 120 days, is past the 90-day retention; the recent one, 10 days, is
        // not. The receipt, also 120 days, is protected by its queue row, and the text file is not
        // a PDF whatever its age.
        var root = Directory.CreateTempSubdirectory("pritezo-reports-").FullName;
        var old = Report(Path.Combine(root, "Sales", "2024", "invoice-1.pdf"), 120);
        var recent = Report(Path.Combine(root, "Sales", "invoice-2.pdf"), 10);
        var waiting = Report(Path.Combine(root, "Receipts", "receipt-3.pdf"), 120);
        var other = Report(Path.Combine(root, "Sales", "notes.txt"), 400);
        await using (var cn = new NpgsqlConnection(database.ConnectionString))
        {
            await cn.OpenAsync();
            // A pending outbox row marked local, whose media path is the receipt, makes that file
            // count as waiting for WhatsApp.
            await using var queue = new NpgsqlCommand("INSERT INTO wa_outbox(phone_e164, msg_type, media_url, media_is_local, status) VALUES('+966500000001', 'document', @p, 1, 'PENDING')", cn);
            queue.Parameters.AddWithValue("p", waiting);
            await queue.ExecuteNonQueryAsync();
        }
        // Retention is 90 days.
        var settings = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["PostgreSQL:ConnectionString"] = database.ConnectionString,
            ["Reports:OutputDirectory"] = "Sales",
            ["Reports:RetentionDays"] = "90",
        }).Build();
        var cleanup = new ReportStorageCleanupService(settings, new Host(root), NullLogger<ReportStorageCleanupService>.Instance);

        var before = await cleanup.GetStatusAsync(default);
        // The root is reported as the temporary directory itself. The Receipts PDF is counted, so
        // the three PDFs include one outside Sales, and the text file is not counted. Only the old
        // invoice is expired, while the waiting receipt is counted as protected.
        Assert.Equal((root, 90, 3L, 1L, 1L), (before.RootDirectory, before.RetentionDays, before.PdfFiles, before.ExpiredFiles, before.ProtectedWhatsAppFiles));
        var result = await cleanup.CleanupAsync(default);
        // One file is deleted, freeing its 8 bytes ("%PDF-1.4"), and the protected receipt is
        // skipped.
        Assert.Equal((1, 8L, 1), (result.DeletedFiles, result.FreedBytes, result.SkippedWhatsAppFiles));
        Assert.False(File.Exists(old));
        Assert.True(File.Exists(recent) && File.Exists(waiting) && File.Exists(other));
        // The status read after cleanup reports the run's completion time.
        Assert.Equal(result.CompletedAt, (await cleanup.GetStatusAsync(default)).LastCleanupAt);
        Directory.Delete(root, true);
    }
}
