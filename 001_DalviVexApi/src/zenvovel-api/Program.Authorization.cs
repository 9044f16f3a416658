using DalviVex.Api.Data;

// Helpers the start's parts call by these names; each does its job through the declared code.
internal partial class Program
{
    // Api/Program.cs's exports: EvtaRo's DownloadTableAsync does the job.
    internal static Task<IResult> SendTabularExport(string format, string title, IReadOnlyList<string> headers, IReadOnlyList<IReadOnlyList<object?>> rows, string fileName, TabularExportService export, CancellationToken ct) =>
        DalviVex.Api.Program.DownloadTableAsync(format, title, headers, rows, fileName, export, ct);

    // SmartPosnew's exports: the same job.
    internal static Task<IResult> ReturnExportAsync(string format, string title, IReadOnlyList<string> headers, IReadOnlyList<IReadOnlyList<object?>> rows, string fileName, TabularExportService export, CancellationToken ct) =>
        DalviVex.Api.Program.DownloadTableAsync(format, title, headers, rows, fileName, export, ct);

    // backend's first-run routes: EvtaRo's IsLoopback does the job.
    internal static bool IsLocalRequest(HttpContext context) => DalviVex.Api.Program.IsLoopback(context);
}
