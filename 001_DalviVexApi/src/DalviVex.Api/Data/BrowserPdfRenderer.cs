/*
 * Converts an HTML file to a PDF by launching an installed browser in headless print-to-pdf mode.
 * ResolveCandidates builds the list of executables to try: the configured path first, then fixed
 * install locations, keeping only files that exist. RenderAsync works through that list, trying
 * each browser with two headless switches. It returns at the first attempt that leaves a non-empty
 * file at pdfPath, and otherwise throws one error that gathers every attempt's failure text. Each
 * attempt gets its own fresh profile directory under profileRoot.
 */
using System.Diagnostics;

namespace DalviVex.Api.Data;

public static class BrowserPdfRenderer
{
    /// <summary>
    /// Order matters because the first entry is tried first, so the configured path wins. Null,
    /// blank and nonexistent entries are dropped. The rest are made absolute and deduplicated
    /// case-insensitively, so a configured path equal to a default location is tried once. The
    /// result is empty when nothing is found.
    /// </summary>
    public static IReadOnlyList<string> ResolveCandidates(string configuredPath)
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        return new[]
        {
            configuredPath,
            Path.Combine(programFiles, "Google", "Chrome", "Application", "chrome.exe"),
            Path.Combine(programFilesX86, "Google", "Chrome", "Application", "chrome.exe"),
            Path.Combine(local, "Google", "Chrome", "Application", "chrome.exe"),
            Path.Combine(programFiles, "Microsoft", "Edge", "Application", "msedge.exe"),
            Path.Combine(programFilesX86, "Microsoft", "Edge", "Application", "msedge.exe"),
            Path.Combine(local, "Microsoft", "Edge", "Application", "msedge.exe"),
        }
        .Where(path => !string.IsNullOrWhiteSpace(path) && File.Exists(path))
        .Select(Path.GetFullPath)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToArray();
    }

    public static async Task RenderAsync(string htmlPath, string pdfPath, string profileRoot, string configuredPath, TimeSpan timeout, CancellationToken cancellationToken)
    {
        var candidates = ResolveCandidates(configuredPath);
        // Fails before any process is started, so no profile directory is created.
        if (candidates.Count == 0)
        {
            throw new InvalidOperationException("PDF_BROWSER_NOT_FOUND: Install Microsoft Edge or Google Chrome.");
        }

        var failures = new List<string>();
        foreach (var browser in candidates)
        {
            foreach (var headlessMode in new[] { "--headless=new", "--headless" })
            {
                // Removes output left by an earlier attempt, so the size checks below only see a
                // file written by this attempt.
                if (File.Exists(pdfPath))
                {
                    File.Delete(pdfPath);
                }

                // A new Guid per attempt keeps retries and concurrent renders from sharing a
                // browser user-data directory.
                var profile = Path.Combine(profileRoot, $"profile-{Path.GetFileNameWithoutExtension(browser)}-{Guid.NewGuid():N}");
                var startInfo = new ProcessStartInfo
                {
                    FileName = browser,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    RedirectStandardError = true,
                };
                // ArgumentList passes each item as a separate argument, so paths containing spaces
                // need no quoting. htmlPath must be absolute, because new Uri rejects relative
                // strings.
                foreach (var argument in new[] { headlessMode, "--no-sandbox", "--disable-gpu", "--disable-dev-shm-usage", "--no-pdf-header-footer", "--allow-file-access-from-files", "--user-data-dir=" + profile, "--print-to-pdf=" + pdfPath, new Uri(htmlPath).AbsoluteUri })
                {
                    startInfo.ArgumentList.Add(argument);
                }

                using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("PDF_ENGINE_DID_NOT_START");
                // Reading stderr starts at once so the child cannot stall on a full pipe. It is
                // awaited only when the attempt fails.
                var errorTask = process.StandardError.ReadToEndAsync(cancellationToken);
                // The linked token fires on either caller cancellation or the timeout. The when
                // filter below treats only the timeout as a failed attempt, so caller cancellation
                // propagates.
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                deadline.CancelAfter(timeout);
                try { await process.WaitForExitAsync(deadline.Token); }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    // Kill errors are swallowed, for example when the process has already exited.
                    // The next headless mode or browser is then tried.
                    try { process.Kill(entireProcessTree: true); } catch { }
                    failures.Add(Path.GetFileName(browser) + " " + headlessMode + ": timeout"); continue;
                }

                // After exit, this polls up to 20 × 100 ms = 2 s for a non-empty file, in case the
                // output appears after the main process ends.
                for (var attempt = 0; attempt < 20 && (!File.Exists(pdfPath) || new FileInfo(pdfPath).Length == 0); attempt++)
                {
                    await Task.Delay(100, cancellationToken);
                }

                if (File.Exists(pdfPath) && new FileInfo(pdfPath).Length > 0)
                {
                    return;
                }

                var errorText = await errorTask;
                failures.Add(Path.GetFileName(browser) + " " + headlessMode + ": " + (string.IsNullOrWhiteSpace(errorText) ? $"exit {process.ExitCode}" : errorText.Trim()));
            }
        }

        // Failures are joined with " | ", for example "msedge.exe --headless=new: timeout |
        // msedge.exe --headless: exit 1".
        throw new InvalidOperationException("PDF_FILE_NOT_CREATED: " + string.Join(" | ", failures));
    }
}
