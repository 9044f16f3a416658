using Microsoft.AspNetCore.Mvc;
using Microsoft.Net.Http.Headers;

namespace DalviVex.Api.Data;

// What the start asks before a request reaches its route: which requests change the System Updates state (only the
// ERP's own pages may send them), whether a browser request comes from the API's own origin, and the upload limits.
public static class SystemUpdateRouteSecurity
{
    // The largest multipart body read: the start's Kestrel request body limit (5 MB).
    public const long MaximumMultipartBodyBytes = 5 * 1024 * 1024;

    public static readonly ProblemDetails InvalidBrowserOriginProblem = new()
    {
        Status = StatusCodes.Status403Forbidden,
        Title = "مصدر الطلب غير مسموح",
        Detail = "إجراءات التحديث تُطلب من صفحات النظام نفسه فقط. لم يتم تنفيذ الطلب."
    };

    public static bool IsStateChanging(string method, PathString path) =>
        !(HttpMethods.IsGet(method) || HttpMethods.IsHead(method) || HttpMethods.IsOptions(method))
        && path.StartsWithSegments("/api/system/updates", StringComparison.OrdinalIgnoreCase);

    // Same origin: the Origin header (else the Referer) names this request's scheme, host and port.
    public static bool IsSameOriginBrowserRequest(
        string method,
        PathString path,
        string? authorization,
        string? origin,
        string? referer,
        string? host,
        string scheme,
        bool isHttps) =>
        Uri.TryCreate(origin ?? referer, UriKind.Absolute, out var source)
        && Uri.TryCreate($"{scheme}://{host}", UriKind.Absolute, out var own)
        && Uri.Compare(source, own, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;

    public static bool IsApplicationMultipart(string? contentType) =>
        MediaTypeHeaderValue.TryParse(contentType, out var type)
        && type.MediaType.Equals("multipart/form-data", StringComparison.OrdinalIgnoreCase);

    // An unstated length is left to the form reader's limit (MaximumMultipartBodyBytes).
    public static bool ContentLengthIsAllowed(long? contentLength) => contentLength is null or <= MaximumMultipartBodyBytes;
}
