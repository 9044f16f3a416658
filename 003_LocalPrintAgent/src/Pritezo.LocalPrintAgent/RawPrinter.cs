/*
 * Sends a byte payload to a named printer as one raw job, so the spooler passes the bytes through
 * without rendering them. Send picks the Windows spooler API or libcups by operating system. Each
 * path returns false as soon as a stage is refused and true only when the whole payload was
 * accepted.
 */
using System.Runtime.InteropServices;

namespace Pritezo.LocalPrintAgent;

// Hands a payload to the named printer's spooler as one raw job: winspool on Windows, libcups elsewhere.
internal static class RawPrinter
{
    public static bool Send(string printerName, byte[] payload, string documentName)
        => OperatingSystem.IsWindows() ? SendWinspool(printerName, payload, documentName) : SendCups(printerName, payload, documentName);

    /// <summary>
    /// Keeps the winspool order: open, start document, start page, write, end page, end document,
    /// close. The finally blocks end the document and close the handle on every return after each
    /// was opened.
    /// </summary>
    private static bool SendWinspool(string printerName, byte[] payload, string documentName)
    {
        if (!OpenPrinter(printerName, out var printer, IntPtr.Zero)) return false;
        try
        {
            var document = new DocInfo { Name = documentName, DataType = "RAW" };
            // Level 1 makes the spooler read DocInfo as DOC_INFO_1, so its three string fields
            // must stay in their order. RAW stops the spooler from converting the bytes, and a
            // result of 0 means refused.
            if (StartDocPrinter(printer, 1, document) == 0) return false;
            try
            {
                if (!StartPagePrinter(printer)) return false;
                var written = 0;
                var accepted = WritePrinter(printer, payload, payload.Length, out written);
                EndPagePrinter(printer);
                // Success needs both the call's answer and every byte written; for example, 500
                // bytes written out of 512 counts as failure.
                return accepted && written == payload.Length;
            }
            finally { EndDocPrinter(printer); }
        }
        finally { ClosePrinter(printer); }
    }

    private static bool SendCups(string printerName, byte[] payload, string documentName)
    {
        // IntPtr.Zero uses the default CUPS server connection, and a job number of 0 or less means
        // no job was created.
        var job = cupsCreateJob(IntPtr.Zero, printerName, documentName, 0, IntPtr.Zero);
        if (job <= 0) return false;
        if (cupsStartDocument(IntPtr.Zero, printerName, job, documentName, "application/vnd.cups-raw", 1) != HttpContinue)
        {
            cupsCancelJob(printerName, job);
            return false;
        }
        var written = cupsWriteRequestData(IntPtr.Zero, payload, payload.Length) == HttpContinue;
        // The document is finished even after a failed write so the request gets closed; IPP
        // statuses 0 to 2 count as success.
        var finished = cupsFinishDocument(IntPtr.Zero, printerName) <= IppOkConflict;
        // Only a failed write cancels the job; a failed finish just returns false.
        if (!written) cupsCancelJob(printerName, job);
        return written && finished;
    }

    private const int HttpContinue = 100;
    /// <summary>
    /// The highest IPP success status, successful-ok-conflicting-attributes.
    /// </summary>
    private const int IppOkConflict = 2;

    /// <summary>
    /// The sequential Unicode layout lets the marshaller pass this class as DOC_INFO_1W to
    /// StartDocPrinterW.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class DocInfo
    {
        public string? Name;
        public string? OutputFile;
        public string? DataType;
    }

    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(string printerName, out IntPtr printer, IntPtr defaults);
    [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int StartDocPrinter(IntPtr printer, int level, [In] DocInfo document);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr printer);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr printer, byte[] bytes, int count, out int written);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr printer);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr printer);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr printer);

    [DllImport("libcups.so.2")]
    private static extern int cupsCreateJob(IntPtr http, string name, string title, int optionCount, IntPtr options);
    [DllImport("libcups.so.2")]
    private static extern int cupsStartDocument(IntPtr http, string name, int job, string docname, string format, int lastDocument);
    [DllImport("libcups.so.2")]
    private static extern int cupsWriteRequestData(IntPtr http, byte[] buffer, nint length);
    [DllImport("libcups.so.2")]
    private static extern int cupsFinishDocument(IntPtr http, string name);
    [DllImport("libcups.so.2")]
    private static extern int cupsCancelJob(string name, int job);
}
