using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Configuration;
using DalviVex.Api.Features.Billing.Models.Common;

namespace DalviVex.Api.Services;

public interface IPlatformPaymentClient
{
    Task<IReadOnlyList<BillingPackage>> GetPackagesAsync(CancellationToken cancellationToken);
    Task<IReadOnlyList<PaymentAddOn>> GetAddOnsAsync(CancellationToken cancellationToken);
    Task<DalviVexSubscription?> GetSubscriptionAsync(CancellationToken cancellationToken);
    Task<PlatformUsage?> GetUsageAsync(CancellationToken cancellationToken);
    Task<DalviVexSubscription> ActivateAsync(string activationCode, string? deviceName, CancellationToken cancellationToken);
    Task<PlatformSubscriptionRequestResult> CreatePlatformRequestAsync(PlatformSubscriptionRequest request, CancellationToken cancellationToken);
    Task<PlatformSubscriptionRequestResult> CreateActivationRequestAsync(PlatformActivationRequestCreate request, CancellationToken cancellationToken);
    Task<IReadOnlyList<PlatformSubscriptionRequestResult>> GetSubscriptionRequestsAsync(CancellationToken cancellationToken);
    Task<PlatformSupportTicketResult> CreateSupportTicketAsync(PlatformSupportRequest request, CancellationToken cancellationToken);
    Task<IReadOnlyList<PlatformSupportTicketResult>> GetSupportTicketsAsync(CancellationToken cancellationToken);
    Task<PlatformSupportConversation?> AddSupportTicketMessageAsync(long ticketId, PlatformSupportMessage message, CancellationToken cancellationToken);
    Task<PlatformZatcaAccess?> ActivateZatcaAccessAsync(ZatcaPlatformAccessRequest request, CancellationToken cancellationToken);
}

public sealed record PlatformActivationRequest(string ActivationCode, string DeviceName);
public sealed record PlatformActivationRequestCreate(string RequestType, string? Note);
public sealed record PlatformSubscriptionRequest(string RequestType, string? TargetPackageCode, string? AddOnCode, decimal ExpectedAmount, string? PaymentSource, string? PaymentReference, string? CustomerNote);
public sealed record ZatcaPlatformAccessRequest(long UserNo, string? UserName);
public sealed record PlatformSupportRequest(string Category, string Priority, string Subject, string Description, string? UserName = null);
public sealed record PlatformSupportMessage(string Message, string? UserName = null);
public sealed record PlatformUsage(int TrialLimit, int TrialUsed, int TrialRemaining, int TrialPercent, string State, string Message);

public sealed class PlatformApiException(HttpStatusCode statusCode, string message) : Exception(message)
{
    public HttpStatusCode StatusCode { get; } = statusCode;
}

public sealed class PlatformConnectionException(string message, Exception innerException)
    : HttpRequestException(message, innerException);

public sealed class PlatformPaymentClient(HttpClient http, IConfiguration configuration) : IPlatformPaymentClient
{
    public Task<IReadOnlyList<BillingPackage>> GetPackagesAsync(CancellationToken cancellationToken)
        => GetListAsync<BillingPackage>("/api/v2/platform/packages", cancellationToken);

    public Task<IReadOnlyList<PaymentAddOn>> GetAddOnsAsync(CancellationToken cancellationToken)
        => GetListAsync<PaymentAddOn>("/api/v2/platform/add-ons", cancellationToken);

    public async Task<DalviVexSubscription?> GetSubscriptionAsync(CancellationToken cancellationToken)
    {
        using var request = CreateRequest(HttpMethod.Get, "/api/v2/platform/subscription");
        using var response = await http.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await ReadOptionalSubscriptionEnvelopeAsync(response, cancellationToken);
    }

    public async Task<PlatformUsage?> GetUsageAsync(CancellationToken cancellationToken)
    {
        using var request = CreateRequest(HttpMethod.Get, "/api/v2/platform/usage");
        using var response = await http.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await ReadOptionalUsageEnvelopeAsync(response, cancellationToken);
    }

    public async Task<DalviVexSubscription> ActivateAsync(
        string activationCode,
        string? deviceName,
        CancellationToken cancellationToken)
    {
        var license = await PostAsync<LicenseResponse>(
            "/api/v2/platform/license-keys/activation",
            new PlatformActivationRequest(activationCode, deviceName ?? Environment.MachineName),
            cancellationToken);

        var remote = license.Subscription ?? DalviVexSubscription.Trial(DateTimeOffset.UtcNow);
        return remote.Clone(licenseKey: license.ActivationCode, lastVerifiedAt: DateTimeOffset.UtcNow);
    }

    public Task<PlatformSubscriptionRequestResult> CreatePlatformRequestAsync(
        PlatformSubscriptionRequest request,
        CancellationToken cancellationToken)
        => PostAsync<PlatformSubscriptionRequestResult>("/api/v2/platform/packages/request", request, cancellationToken);

    public Task<PlatformSubscriptionRequestResult> CreateActivationRequestAsync(
        PlatformActivationRequestCreate request,
        CancellationToken cancellationToken)
        => PostAsync<PlatformSubscriptionRequestResult>("/api/v2/platform/subscriptions/requests", request, cancellationToken);

    public Task<IReadOnlyList<PlatformSubscriptionRequestResult>> GetSubscriptionRequestsAsync(CancellationToken cancellationToken)
        => GetListAsync<PlatformSubscriptionRequestResult>("/api/v2/platform/requests", cancellationToken);

    public Task<PlatformSupportTicketResult> CreateSupportTicketAsync(
        PlatformSupportRequest request,
        CancellationToken cancellationToken)
        => PostAsync<PlatformSupportTicketResult>("/api/v2/platform/support-tickets", request, cancellationToken);

    public Task<IReadOnlyList<PlatformSupportTicketResult>> GetSupportTicketsAsync(CancellationToken cancellationToken)
        => GetListAsync<PlatformSupportTicketResult>("/api/v2/platform/support-tickets", cancellationToken);

    public Task<PlatformSupportConversation?> AddSupportTicketMessageAsync(
        long ticketId,
        PlatformSupportMessage message,
        CancellationToken cancellationToken)
        => PostOptionalDataAsync<PlatformSupportConversation>(
            $"/api/v2/platform/support-tickets/{ticketId}/messages",
            message,
            cancellationToken);

    public Task<PlatformZatcaAccess?> ActivateZatcaAccessAsync(
        ZatcaPlatformAccessRequest request,
        CancellationToken cancellationToken)
        => PostOptionalDataAsync<PlatformZatcaAccess>("/api/v2/platform/zatca-access", request, cancellationToken);

    private async Task<T> PostAsync<T>(string url, object body, CancellationToken cancellationToken)
    {
        using var request = CreateRequest(HttpMethod.Post, url);
        request.Content = JsonContent.Create(body);
        using var response = await http.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await ReadEnvelopeAsync<T>(response, cancellationToken);
    }

    private async Task<T?> PostOptionalDataAsync<T>(string url, object body, CancellationToken cancellationToken)
    {
        using var request = CreateRequest(HttpMethod.Post, url);
        request.Content = JsonContent.Create(body);
        using var response = await http.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await ReadOptionalEnvelopeDataAsync<T>(response, cancellationToken);
    }

    private async Task<IReadOnlyList<T>> GetListAsync<T>(string url, CancellationToken cancellationToken)
    {
        using var request = CreateRequest(HttpMethod.Get, url);
        using var response = await http.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await ReadListEnvelopeAsync<T>(response, cancellationToken);
    }

    private HttpRequestMessage CreateRequest(HttpMethod method, string url)
    {
        var baseUrl = (configuration["Platform:BaseUrl"] ?? "http://localhost:8080").TrimEnd('/');
        var request = new HttpRequestMessage(method, $"{baseUrl}{url}");
        var apiKey = configuration["Platform:ApiKey"];
        if (!string.IsNullOrWhiteSpace(apiKey))
        {
            request.Headers.TryAddWithoutValidation("X-Platform-ApiKey", apiKey);
            request.Headers.TryAddWithoutValidation("Authorization", $"Bearer {apiKey}");
        }

        return request;
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        var raw = await response.Content.ReadAsStringAsync(cancellationToken);
        var message = ExtractApiMessage(raw) ?? "تعذر الاتصال بخادم الاشتراكات";
        throw new PlatformApiException(response.StatusCode, message);
    }

    private static async Task<T> ReadEnvelopeAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        var raw = await response.Content.ReadAsStringAsync(cancellationToken);
        var envelope = JsonSerializer.Deserialize<ApiEnvelope<T>>(raw, JsonOptions);
        if (envelope?.Data is null)
        {
            throw new PlatformApiException(HttpStatusCode.BadGateway, "استجابة خادم الاشتراكات غير صالحة");
        }

        return envelope.Data;
    }

    private static async Task<IReadOnlyList<T>> ReadListEnvelopeAsync<T>(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        var raw = await response.Content.ReadAsStringAsync(cancellationToken);
        var envelope = JsonSerializer.Deserialize<ApiEnvelope<List<T>>>(raw, JsonOptions);
        return envelope?.Data ?? [];
    }

    private static async Task<T?> ReadOptionalEnvelopeDataAsync<T>(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        var raw = await response.Content.ReadAsStringAsync(cancellationToken);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return default;
        }

        var envelope = JsonSerializer.Deserialize<ApiEnvelope<T>>(raw, JsonOptions);
        return envelope is null ? throw new PlatformApiException(HttpStatusCode.BadGateway, "استجابة خادم الاشتراكات غير صالحة") : envelope.Data;
    }

    private static async Task<DalviVexSubscription?> ReadOptionalSubscriptionEnvelopeAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        var raw = await response.Content.ReadAsStringAsync(cancellationToken);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        var envelope = JsonSerializer.Deserialize<ApiEnvelope<DalviVexSubscription>>(raw, JsonOptions);
        if (envelope is null)
        {
            throw new PlatformApiException(HttpStatusCode.BadGateway, "استجابة خادم الاشتراكات غير صالحة");
        }

        if (envelope.Success && envelope.Data is not null)
        {
            return envelope.Data;
        }

        if (IsNoSubscriptionResponse(envelope))
        {
            return null;
        }

        var message = string.IsNullOrWhiteSpace(envelope.Message)
            ? "لا يوجد اشتراك منشور لهذا الإصدار"
            : envelope.Message.Trim();
        throw new PlatformApiException(HttpStatusCode.Conflict, message);
    }

    private static async Task<PlatformUsage?> ReadOptionalUsageEnvelopeAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        var raw = await response.Content.ReadAsStringAsync(cancellationToken);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        var envelope = JsonSerializer.Deserialize<ApiEnvelope<PlatformUsage>>(raw, JsonOptions);
        if (envelope is null)
        {
            throw new PlatformApiException(HttpStatusCode.BadGateway, "استجابة خادم الاشتراكات غير صالحة");
        }

        return envelope.Success ? envelope.Data : null;
    }

    private static bool IsNoSubscriptionResponse(ApiEnvelope<DalviVexSubscription> envelope)
        => envelope.ErrorCode is "PLATFORM_SUBSCRIPTION_NOT_FOUND" or "NOT_FOUND"
           || (envelope.Message?.Contains("لا يوجد اشتراك منشور", StringComparison.Ordinal) ?? false);

    private static string? ExtractApiMessage(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        try
        {
            var envelope = JsonSerializer.Deserialize<ApiEnvelope<object>>(raw, JsonOptions);
            return string.IsNullOrWhiteSpace(envelope?.Message) ? null : envelope.Message.Trim();
        }
        catch (JsonException)
        {
            return raw.Length <= 240 ? raw.Trim() : raw[..240].Trim();
        }
    }

    private sealed record LicenseResponse(string ActivationCode, DalviVexSubscription? Subscription);

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
    };
}
