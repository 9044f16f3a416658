/*
 * Acts as middleware for every /api request. It adds no-store and no-referrer headers to each one.
 * Paths on a fixed anonymous list get a body-size cap, a per-IP-and-path rate limit and a
 * JSON-only rule for non-GET calls. All other calls must resolve to a session user, either from a
 * bearer token or from a short-lived download id that DownloadUrl issued for one exact path. Any
 * actorUserNo or userNo sent in the query or in a JSON object body must then equal that user.
 */
using System.Collections.Concurrent; using System.Security.Cryptography; using System.Text.Json; using Microsoft.AspNetCore.Http.Features; using Microsoft.AspNetCore.WebUtilities;
namespace DalviVex.Api.Data;
public sealed class AccountSecurityHttp {
    /// <summary>
    /// The prefix match is case-sensitive, so "bearer abc" or a missing header yields an empty
    /// token.
    /// </summary>
    public static string Bearer(HttpContext context) { var h=context.Request.Headers.Authorization.ToString(); return h.StartsWith("Bearer ",StringComparison.Ordinal)?h[7..]:""; }
    /// <summary>
    /// Matching is on the whole path, ignoring case, so a path with a trailing slash is not
    /// anonymous.
    /// </summary>
    static readonly HashSet<string> Anonymous=new(StringComparer.OrdinalIgnoreCase){"/api/auth/login","/api/auth/recovery/request","/api/auth/recovery/status","/api/auth/recovery/reset","/api/auth/first-run/status","/api/auth/first-run/setup","/api/auth/first-run/skip","/api/system/updates/status","/api/erp/system/database-backups/google-drive/callback"};
    /// <summary>
    /// downloads is read without locking, while attempts is a plain dictionary guarded by lock
    /// inside AllowAttempt.
    /// </summary>
    AccountSessionStore sessions; readonly ConcurrentDictionary<string,Download> downloads=new(); readonly Dictionary<string,(DateTime Start,int Count)> attempts=new();
    public AccountSecurityHttp(AccountSessionStore sessions){this.sessions=sessions;}
    public string DownloadUrl(string path,string token){
        if(path is null || !path.StartsWith("/api/",StringComparison.Ordinal) || path.Contains('#') || path.Contains("__download",StringComparison.OrdinalIgnoreCase) || path.Length>4096) throw new ArgumentException("DOWNLOAD_PATH_INVALID");
        // The query is parsed and re-encoded with QueryString.Create, which is the same way Invoke
        // rebuilds the path, so the two strings can be compared exactly.
        var q=path.IndexOf('?'); if(q>=0) path=path[..q]+QueryString.Create(QueryHelpers.ParseQuery(path[(q+1)..])).Value;
        // Expired ids are swept on each call, before the 8192-entry cap is checked.
        foreach(var item in downloads) if(item.Value.Expires<=DateTime.UtcNow) downloads.TryRemove(item.Key,out _);
        if(downloads.Count>=8192) throw new InvalidOperationException("DOWNLOAD_BUSY");
        // The id is 64 hex characters from 32 random bytes. It is not removed when used, so it
        // works for any matching GET within one minute.
        var id=Convert.ToHexString(RandomNumberGenerator.GetBytes(32)); downloads[id]=new(token,path,DateTime.UtcNow.AddMinutes(1));
        return QueryHelpers.AddQueryString(path,"__download",id);
    }
    public async Task Invoke(HttpContext context, RequestDelegate next) {
        var request=context.Request;
        // Requests outside /api pass through without the extra headers.
        if(!request.Path.StartsWithSegments("/api")){await next(context);return;}
        context.Response.Headers.CacheControl="no-store";context.Response.Headers["Referrer-Policy"]="no-referrer";
        if(Anonymous.Contains(request.Path.Value ?? "")) {
            var body=context.Features.Get<IHttpMaxRequestBodySizeFeature>(); if(body is not null && !body.IsReadOnly) body.MaxRequestBodySize=16384;
            // Rate limiting runs before the content checks, so rejected malformed calls still
            // count toward the limit.
            if(!AllowAttempt(context)){context.Response.StatusCode=429;await context.Response.WriteAsJsonAsync(new{message="محاولات كثيرة. انتظر دقيقة ثم حاول مجددًا."});return;}
            // A request with no ContentLength passes this length test, because a null length is
            // never greater than 16384, and is then bounded only by the body-size cap.
            if(!HttpMethods.IsGet(request.Method) && (!request.HasJsonContentType() || request.ContentLength>16384)){context.Response.StatusCode=400;return;}
            await next(context);return;
        }
        await sessions.InitializeAsync(context.RequestAborted); var token=Bearer(context);
        // The download id is honoured only for GET requests without a bearer token. The path
        // rebuilt without __download must equal the stored path exactly, and the entry must not
        // have expired.
        if(string.IsNullOrEmpty(token) && HttpMethods.IsGet(request.Method) && request.Query.TryGetValue("__download",out var download)) {
            var path=request.Path+QueryString.Create(request.Query.Where(x=>x.Key!="__download")).Value;if(downloads.TryGetValue(download.ToString(),out var item) && item.Expires>DateTime.UtcNow && item.Path==path) token=item.Token;
        }
        var user=await sessions.ValidateAsync(token,context.RequestAborted); if(user is null){context.Response.StatusCode=401;await context.Response.WriteAsJsonAsync(new{message="انتهت الجلسة. سجل الدخول من جديد."});return;}
        context.Items["AuthenticatedUserNo"]=user.Value; context.Items["AuthenticatedToken"]=token;
        var identity=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        // A repeated identity parameter in the query is rejected with 400.
        foreach(var name in new[]{"actorUserNo","userNo"}) { if(request.Query.TryGetValue(name,out var values)){if(values.Count!=1){context.Response.StatusCode=400;return;} identity[name]=values.ToString();} }
        // A null ContentLength, as in chunked bodies, still gets inspected.
        if(request.HasJsonContentType() && request.ContentLength!=0) {
            // Buffering lets the endpoint read the body again, and the finally block rewinds it to
            // position 0.
            request.EnableBuffering();
            try {
                using var document=await JsonDocument.ParseAsync(request.Body,cancellationToken:context.RequestAborted);
                if(document.RootElement.ValueKind==JsonValueKind.Object) {
                    var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // Duplicate property names (ignoring case) give 400. A body identity value
                    // that differs from the same query value gives 403; for example, query
                    // userNo=5 with body "userNo":6 is rejected.
                    foreach(var prop in document.RootElement.EnumerateObject()) { if(!names.Add(prop.Name)){context.Response.StatusCode=400;return;} if(prop.Name.Equals("actorUserNo",StringComparison.OrdinalIgnoreCase)||prop.Name.Equals("userNo",StringComparison.OrdinalIgnoreCase)){var value=prop.Value.ToString();if(identity.TryGetValue(prop.Name,out var old)&&old!=value){context.Response.StatusCode=403;return;}identity[prop.Name]=value;} }
                }
            } catch(JsonException){context.Response.StatusCode=400;return;} finally {request.Body.Position=0;}
        }
        // actorUserNo takes precedence over userNo. A value that is not a whole number also gives
        // 403.
        var requestedUser=identity.GetValueOrDefault("actorUserNo")??identity.GetValueOrDefault("userNo"); if(requestedUser!=null && (!long.TryParse(requestedUser,out var requested) || requested!=user.Value)){context.Response.StatusCode=403;await context.Response.WriteAsJsonAsync(new{message="هوية المستخدم لا تطابق الجلسة."});return;}
        await next(context);
    }
    private sealed record Download(string Token,string Path,DateTime Expires);
    /// <summary>
    /// The window starts at a key's first attempt and lasts one minute. The 21st call in it is
    /// refused because the stored count has reached 20. When 4096 keys are live, any new key is
    /// refused.
    /// </summary>
    bool AllowAttempt(HttpContext context){var key=$"{context.Connection.RemoteIpAddress}:{context.Request.Path}";lock(attempts){var now=DateTime.UtcNow;foreach(var old in attempts.Where(x=>now-x.Value.Start>TimeSpan.FromMinutes(1)).Select(x=>x.Key).ToArray()) attempts.Remove(old);if(!attempts.TryGetValue(key,out var state)){if(attempts.Count>=4096) return false;state=(now,0);}attempts[key]=(state.Start,state.Count+1);return state.Count<20;}}
}
