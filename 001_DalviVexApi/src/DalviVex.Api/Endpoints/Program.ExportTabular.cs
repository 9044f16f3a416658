using DalviVex.Api.Data;

namespace DalviVex.Api;

internal partial class Program
{
    // The endpoint maps call this name; DownloadTableAsync (Program.Helpers.cs) does the job.
    internal static Task<IResult> ExportTabularAsync(string format, string title, IReadOnlyList<string> headers, IReadOnlyList<IReadOnlyList<object?>> rows, string fileName, TabularExportService export, CancellationToken ct) =>
        DownloadTableAsync(format, title, headers, rows, fileName, export, ct);
}
