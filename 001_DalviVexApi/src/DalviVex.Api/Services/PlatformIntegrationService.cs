/*
 * Every public method takes one of three paths: it passes straight through to the payment client,
 * it makes a raw call through SendAsync and returns the envelope's data, or it goes through
 * CheckAsync, which also demands allowed true in that data. SendAsync reads the base URL and key
 * from configuration on each call and turns transport failures and refused envelopes into
 * exceptions. AccessAsync wraps CheckAsync and converts those two exception types into a
 * PlatformAccess holding a ready Problem result, so endpoint and mutation checks report a refusal
 * instead of throwing. No state is kept between calls beyond the injected services.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using DalviVex.Api.Contracts;
using DalviVex.Api.Features.Billing.Models.Common;
using DalviVex.Api.Services;

namespace DalviVex.Api;

// The API's link to the central PRITEZO platform at Platform:BaseUrl: licence, subscription and plan checks, support,
// ZATCA access grants, restore and password-recovery approvals, catalogue and item-cleanup jobs. Billing and support go
// through PlatformPaymentClient; the rest uses the same base URL, API key headers and {success,data,message,errorCode}
// envelope under /api/v2/platform/. A check passes only when the platform answers allowed; refusals and an unreachable
// platform throw (PlatformApiException, PlatformConnectionException) or come back as a failed PlatformAccess.
public sealed class PlatformIntegrationService(HttpClient http, IPlatformPaymentClient payments, IConfiguration configuration)
{
    /// <summary>
    /// The web defaults give camelCase names and case-insensitive matching, so a platform field
    /// "allowed" or "deviceId" binds to PascalCase record members.
    /// </summary>
    private static readonly JsonSerializerOptions Json = JsonSerializerOptions.Web;

    /// <summary>
    /// These three checks and the two AccessAsync checks all post to the same "authorize" path; the
    /// platform tells them apart only by the "check" field in the body.
    /// </summary>
    public Task EnsureCanCreateAsync(CancellationToken ct, string permission)
        => CheckAsync("authorize", new { check = "create", permission }, ct);

    public Task EnsureResourceLimitAsync(string resource, int count, CancellationToken ct)
        => CheckAsync("authorize", new { check = "resource", resource, count }, ct);

    public Task ConsumeOperationAsync(string kind, string idempotencyKey, CancellationToken ct)
        => CheckAsync("authorize", new { check = "operation", kind, idempotencyKey }, ct);

    public Task<PlatformAccess> AuthorizeEndpointAsync(long checkpointNo, bool mutation, string permission, bool utilityAction, string endpointCode, CancellationToken ct)
        => AccessAsync(new { check = "endpoint", checkpointNo, mutation, permission, utilityAction, endpointCode }, ct);

    public Task<PlatformAccess> AuthorizeOperationMutationAsync(PlatformDocumentRequest request, CancellationToken ct)
        => AccessAsync(new { check = "mutation", document = request }, ct);

    /// <summary>
    /// The property pattern is true for a null subscription or any status other than exactly
    /// "ACTIVE", so "TRIAL", "active" and a missing subscription all count as trial.
    /// </summary>
    public async Task<bool> IsTrialAsync(CancellationToken ct)
        => await payments.GetSubscriptionAsync(ct) is not { Status: "ACTIVE" };

    /// <summary>
    /// The two calls are awaited one after the other, so the usage request starts only after the
    /// subscription request has finished.
    /// </summary>
    public async Task<PlatformStatus> GetStatusAsync(CancellationToken ct)
        => new(await payments.GetSubscriptionAsync(ct), await payments.GetUsageAsync(ct));

    /// <summary>
    /// Refresh does nothing extra: it is the same pair of platform calls as GetStatusAsync.
    /// </summary>
    public Task<PlatformStatus> RefreshAsync(CancellationToken ct) => GetStatusAsync(ct);

    /// <summary>
    /// This makes four sequential requests through the payment client: subscription and usage
    /// through GetStatusAsync, then packages, then add-ons.
    /// </summary>
    public async Task<PlatformSubscriptionContext> GetSubscriptionContextAsync(CancellationToken ct)
        => new(await GetStatusAsync(ct), await payments.GetPackagesAsync(ct), await payments.GetAddOnsAsync(ct));

    public Task<DalviVexSubscription> ActivateAsync(PlatformActivationRequest request, CancellationToken ct)
        => payments.ActivateAsync(request.ActivationCode, request.DeviceName, ct);

    public Task<PlatformSubscriptionRequestResult> RequestActivationAsync(PlatformActivationRequestCreate request, CancellationToken ct)
        => payments.CreateActivationRequestAsync(request, ct);

    public Task<IReadOnlyList<BillingPackage>> ListPackagesAsync(CancellationToken ct) => payments.GetPackagesAsync(ct);

    public Task<IReadOnlyList<PaymentAddOn>> ListAddOnsAsync(CancellationToken ct) => payments.GetAddOnsAsync(ct);

    public Task<IReadOnlyList<PlatformSubscriptionRequestResult>> ListSubscriptionRequestsAsync(CancellationToken ct)
        => payments.GetSubscriptionRequestsAsync(ct);

    public Task<PlatformSubscriptionRequestResult> CreateSubscriptionRequestAsync(PlatformSubscriptionRequest request, CancellationToken ct)
        => payments.CreatePlatformRequestAsync(request, ct);

    public Task<PlatformSupportTicketResult> CreateSupportTicketAsync(PlatformSupportRequest request, CancellationToken ct)
        => payments.CreateSupportTicketAsync(request, ct);

    public Task<IReadOnlyList<PlatformSupportTicketResult>> ListSupportConversationsAsync(CancellationToken ct)
        => payments.GetSupportTicketsAsync(ct);

    /// <summary>
    /// Unlike listing the conversations, this reads messages through SendAsync instead of the
    /// payment client, so its errors arrive as PlatformApiException or PlatformConnectionException.
    /// </summary>
    public async Task<PlatformSupportConversation?> ListSupportMessagesAsync(long id, CancellationToken ct)
        => (await SendAsync(HttpMethod.Get, $"support-tickets/{id}/messages", null, ct)).Deserialize<PlatformSupportConversation>(Json);

    public Task<PlatformSupportConversation?> SendSupportMessageAsync(long id, PlatformSupportMessage message, CancellationToken ct)
        => payments.AddSupportTicketMessageAsync(id, message, ct);

    public Task<PlatformZatcaAccess?> RequestZatcaAccessAsync(long userNo, string? userName, CancellationToken ct)
        => payments.ActivateZatcaAccessAsync(new ZatcaPlatformAccessRequest(userNo, userName), ct);

    public Task<JsonElement> GetZatcaAccessStatusAsync(CancellationToken ct) => SendAsync(HttpMethod.Get, "zatca-access", null, ct);

    /// <summary>
    /// Redeeming goes through CheckAsync, so the platform must answer allowed true in the data, or
    /// the call throws a 403 PlatformApiException even when the envelope reports success.
    /// </summary>
    public Task RedeemZatcaAccessAsync(Guid requestId, string grantCode, CancellationToken ct)
        => CheckAsync($"zatca-access/{requestId}/redeem", new { grantCode }, ct);

    public Task SyncCompanyProfileAsync(CompanySettings company, CancellationToken ct)
        => SendAsync(HttpMethod.Post, "company-profile", company, ct);

    public Task<JsonElement> RequestDatabaseRestoreAsync(string fileName, string sha256, CancellationToken ct)
        => SendAsync(HttpMethod.Post, "restore-requests", new { fileName, sha256 }, ct);

    /// <summary>
    /// The request code is escaped so that characters such as '/' or spaces stay inside one path
    /// segment.
    /// </summary>
    public Task AuthorizeDatabaseRestoreAsync(string requestCode, string unlockCode, string sha256, CancellationToken ct)
        => CheckAsync($"restore-requests/{Uri.EscapeDataString(requestCode)}/authorize", new { unlockCode, sha256 }, ct);

    public Task<JsonElement> PasswordRecoveryAsync(string action, Guid requestId, string proof, string? userName, CancellationToken ct)
        => SendAsync(HttpMethod.Post, $"password-recovery/{action}", new { requestId, proof, userName }, ct);

    /// <summary>
    /// A deviceId whose JSON value is null turns into a 502 PlatformApiException.
    /// </summary>
    public async Task<string> RecoveryDeviceAsync(CancellationToken ct)
        => (await SendAsync(HttpMethod.Get, "password-recovery/device", null, ct)).GetProperty("deviceId").GetString()
           ?? throw new PlatformApiException(HttpStatusCode.BadGateway, "RECOVERY_DEVICE_MISSING");

    /// <summary>
    /// A JSON null in the data deserializes to null, which becomes an empty list, so callers can
    /// iterate the result without a null check.
    /// </summary>
    public async Task<IReadOnlyList<CatalogTransferJob>> PollCatalogJobsAsync(CancellationToken ct)
        => (await SendAsync(HttpMethod.Get, "catalog-jobs", null, ct)).Deserialize<List<CatalogTransferJob>>(Json) ?? [];

    public Task ReportCatalogProgressAsync(Guid id, string phase, string? error, CancellationToken ct)
        => SendAsync(HttpMethod.Post, $"catalog-jobs/{id}/progress", new { phase, error }, ct);

    /// <summary>
    /// The four counts travel beside the payload in the same body, so the platform receives the
    /// totals without having to count the payload itself.
    /// </summary>
    public Task UploadCatalogAsync(Guid id, CatalogPayload payload, int categories, int units, int items, int barcodes, CancellationToken ct)
        => SendAsync(HttpMethod.Post, $"catalog-jobs/{id}/payload", new { payload, categories, units, items, barcodes }, ct);

    public Task<JsonElement> DownloadCatalogAsync(Guid id, CancellationToken ct) => SendAsync(HttpMethod.Get, $"catalog-jobs/{id}/payload", null, ct);

    public Task AcknowledgeCatalogAsync(Guid id, int imported, int skipped, int conflicts, string summary, CancellationToken ct)
        => SendAsync(HttpMethod.Post, $"catalog-jobs/{id}/ack", new { imported, skipped, conflicts, summary }, ct);

    /// <summary>
    /// As with catalog jobs, null data yields an empty list.
    /// </summary>
    public async Task<IReadOnlyList<ItemCleanupNotice>> PollItemCleanupAsync(CancellationToken ct)
        => (await SendAsync(HttpMethod.Get, "item-cleanup-jobs", null, ct)).Deserialize<List<ItemCleanupNotice>>(Json) ?? [];

    public Task SendItemCleanupPreviewAsync(Guid id, ItemCleanupPreviewResult preview, CancellationToken ct)
        => SendAsync(HttpMethod.Post, $"item-cleanup-jobs/{id}/preview", preview, ct);

    public Task SendItemCleanupCompleteAsync(Guid id, ItemCleanupResult result, CancellationToken ct)
        => SendAsync(HttpMethod.Post, $"item-cleanup-jobs/{id}/complete", result, ct);

    public Task SendItemCleanupErrorAsync(Guid id, string error, CancellationToken ct)
        => SendAsync(HttpMethod.Post, $"item-cleanup-jobs/{id}/error", new { error }, ct);

    /// <summary>
    /// Only the two platform exception types are caught. An API refusal keeps its HTTP status in
    /// the Problem result, and an unreachable platform becomes 503. Any other exception, including
    /// cancellation, propagates to the caller.
    /// </summary>
    private async Task<PlatformAccess> AccessAsync(object check, CancellationToken ct)
    {
        try
        {
            await CheckAsync("authorize", check, ct);
            return new(true, null);
        }
        catch (PlatformApiException ex) { return new(false, Results.Problem(ex.Message, statusCode: (int)ex.StatusCode)); }
        catch (PlatformConnectionException ex) { return new(false, Results.Problem(ex.Message, statusCode: StatusCodes.Status503ServiceUnavailable)); }
    }

    // Passes only on the platform's explicit {"allowed": true}; anything else is a refusal.
    private async Task CheckAsync(string path, object body, CancellationToken ct)
    {
        var data = await SendAsync(HttpMethod.Post, path, body, ct);
        // Only a JSON true counts. For example, {"allowed":"true"}, {"allowed":1}, a missing
        // property, or data that is an array or null are all refused with 403.
        if (data.ValueKind != JsonValueKind.Object || !data.TryGetProperty("allowed", out var allowed) || allowed.ValueKind != JsonValueKind.True)
            throw new PlatformApiException(HttpStatusCode.Forbidden, "لم يسمح خادم الترخيص بهذه العملية.");
    }

    private async Task<JsonElement> SendAsync(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, $"{(configuration["Platform:BaseUrl"] ?? "http://localhost:8080").TrimEnd('/')}/api/v2/platform/{path}");
        var apiKey = configuration["Platform:ApiKey"];
        // A blank or missing key sends the request with no credentials. Otherwise the same key
        // goes out in both headers, so either header scheme on the platform side accepts it.
        if (!string.IsNullOrWhiteSpace(apiKey))
        {
            request.Headers.TryAddWithoutValidation("X-Platform-ApiKey", apiKey);
            request.Headers.TryAddWithoutValidation("Authorization", $"Bearer {apiKey}");
        }
        // A null body sends no content at all, which is how the GET calls are made.
        if (body is not null) request.Content = JsonContent.Create(body);
        HttpResponseMessage response;
        // Only HttpRequestException is wrapped. Cancellation through the token surfaces as the
        // usual OperationCanceledException.
        try { response = await http.SendAsync(request, ct); }
        catch (HttpRequestException ex) { throw new PlatformConnectionException("تعذر الاتصال بمنصة PRITEZO.", ex); }
        // The response is disposed once the body has been read, on both the success path and the
        // throwing path.
        using (response)
        {
            var envelope = JsonSerializer.Deserialize<ApiEnvelope<JsonElement>>(await response.Content.ReadAsStringAsync(ct), Json);
            // Success needs both a 2xx status and an envelope with Success true. On success only
            // Data is returned, and the Message and ErrorCode fields are dropped.
            if (response.IsSuccessStatusCode && envelope is { Success: true }) return envelope.Data;
            // A 2xx reply whose envelope reports failure is mapped to 403, while a non-2xx reply
            // keeps its own status. For example, a 404 stays 404, and a 200 with success false
            // becomes 403. A blank message is replaced by a fixed Arabic text.
            throw new PlatformApiException(response.IsSuccessStatusCode ? HttpStatusCode.Forbidden : response.StatusCode,
                string.IsNullOrWhiteSpace(envelope?.Message) ? "رفض خادم الترخيص الطلب." : envelope.Message);
        }
    }
}

public sealed record PlatformStatus(DalviVexSubscription? Subscription, PlatformUsage? Usage);
public sealed record PlatformSubscriptionContext(PlatformStatus Status, IReadOnlyList<BillingPackage> Packages, IReadOnlyList<PaymentAddOn> AddOns);
public sealed record CatalogTransferJob(Guid Id, string Action);
