/*
 * Checks PlatformIntegrationService against the platform_server.py script that PlatformStub starts
 * once for the whole class, and against an address where nothing listens. Service wires the
 * service and its payment client into a DI container the same way the app registers them, so every
 * test uses the real HTTP path. The tests check that an unpaid install is refused with 402 and the
 * platform's own message, that an unreachable platform gives a connection exception or 503, and
 * that support tickets and password recovery complete a round trip.
 */
using System.Net;
using System.Net.Sockets;
using DalviVex.Api;
using DalviVex.Api.Contracts;
using DalviVex.Api.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace DalviVex.Api.Tests;

// stubs/platform_server.py (the platform stand-in), started for the class.
public sealed class PlatformStub() : StubServer("platform_server.py");

/// <summary>
/// xUnit creates the PlatformStub fixture once and hands the same instance to every test in this
/// class.
/// </summary>
public sealed class PlatformIntegrationServiceTests(PlatformStub stub) : IClassFixture<PlatformStub>
{
    /// <summary>
    /// The exact refusal text the stub sends back for an install with no paid subscription.
    /// </summary>
    private const string Unpaid = "لا يوجد اشتراك مدفوع لهذا التثبيت.";

    /// <summary>
    /// Binding to port 0 lets the OS choose a free port. Stopping the listener straight away leaves
    /// nothing on that port, so connecting to it fails.
    /// </summary>
    internal static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    // Built as the start registers it: typed HttpClients over Platform:BaseUrl.
    internal static PlatformIntegrationService Service(string baseUrl)
    {
        // Platform:BaseUrl is the only setting given; the clients read it to reach the platform.
        var services = new ServiceCollection().AddSingleton<IConfiguration>(new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["Platform:BaseUrl"] = baseUrl }).Build());
        services.AddHttpClient<IPlatformPaymentClient, PlatformPaymentClient>();
        services.AddHttpClient<PlatformIntegrationService>();
        return services.BuildServiceProvider().GetRequiredService<PlatformIntegrationService>();
    }

    [Fact]
    public async Task Gated_mutation_is_refused_with_the_platforms_answer_when_unpaid()
    {
        var platform = Service(stub.Url);
        // The gated create throws with the platform's status code, 402, and the platform's
        // message.
        var refused = await Assert.ThrowsAsync<PlatformApiException>(() => platform.EnsureCanCreateAsync(default, "purchases.invoice"));
        Assert.Equal((HttpStatusCode.PaymentRequired, Unpaid), (refused.StatusCode, refused.Message));
        // The endpoint-style check doesn't throw: it returns a denied result whose failure carries
        // the same 402.
        var access = await platform.AuthorizeOperationMutationAsync(new PlatformDocumentRequest(1, 1, [], new PlatformFinancialIntent(true), "POST /api/sales"), default);
        Assert.False(access.IsAllowed);
        Assert.Equal(StatusCodes.Status402PaymentRequired, ((IStatusCodeHttpResult)access.Failure!).StatusCode);
    }

    [Fact]
    public async Task Unreachable_platform_refuses()
    {
        // Points the service at the freed port, where nothing listens.
        var platform = Service($"http://127.0.0.1:{FreePort()}");
        await Assert.ThrowsAsync<PlatformConnectionException>(() => platform.EnsureCanCreateAsync(default, "sales.hold"));
        // Here the failure is 503, where an unpaid install gives 402.
        var access = await platform.AuthorizeEndpointAsync(1, false, "AccessMenu", utilityAction: true, endpointCode: "POST /api/erp/navigation/access", default);
        Assert.False(access.IsAllowed);
        Assert.Equal(StatusCodes.Status503ServiceUnavailable, ((IStatusCodeHttpResult)access.Failure!).StatusCode);
    }

    [Fact]
    public async Task Support_ticket_is_created_and_its_message_read_back()
    {
        var platform = Service(stub.Url);
        // Creates a ticket, posts one message to it, and reads the conversation back by the
        // ticket's id.
        var ticket = await platform.CreateSupportTicketAsync(new PlatformSupportRequest("ZATCA", "HIGH", "الفاتورة لم تُرسل", "تفاصيل"), default);
        await platform.SendSupportMessageAsync(ticket.Id, new PlatformSupportMessage("أرفقت رقم الفاتورة 1045", "admin"), default);
        var conversation = await platform.ListSupportMessagesAsync(ticket.Id, default);
        Assert.Equal(ticket.Id, conversation!.TicketId);
        Assert.Equal("أرفقت رقم الفاتورة 1045", Assert.Single(conversation.Messages).Message);
    }

    [Fact]
    public async Task Password_recovery_stays_pending_without_an_approval()
    {
        var platform = Service(stub.Url);
        var id = Guid.NewGuid();
        // Both the request and the status query answer PENDING while no approval exists for this
        // id.
        Assert.Equal("PENDING", (await platform.PasswordRecoveryAsync("request", id, "proof", "admin", default)).GetProperty("status").GetString());
        Assert.Equal("PENDING", (await platform.PasswordRecoveryAsync("status", id, "proof", null, default)).GetProperty("status").GetString());
    }
}
