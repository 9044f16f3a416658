/*
 * Minimal-API endpoint handlers that each run an optional gate, pass their bound arguments to one
 * injected gateway or service, and wrap the result in an IResult (200 with the payload, or 204 for
 * the master delete). Settings, master-data and WhatsApp writes first call
 * PlatformIntegrationService.EnsureCanCreateAsync with a feature key. ZATCA setup, vault,
 * onboarding, compliance-test and lifecycle handlers first call
 * ZatcaSupportAccessService.ValidateAsync on the incoming request, and the backup and storage
 * handlers first call EnsureOwnerAsync. Reads, ZATCA sending settings and the per-invoice monitor
 * actions go straight to the gateway. The handlers share no state of their own; everything arrives
 * by parameter for each call.
 */
using DalviVex.Api;
using DalviVex.Api.Contracts;
using DalviVex.Api.Data;
using DalviVex.Api.Services;
using DalviVex.Api.Zatca;

internal partial class Program
{
    private sealed partial class EndpointHandlers
    {
        /// <summary>
        /// Builds a tabular export of party balances. partyType 3 selects the 15-column customer
        /// layout with aging buckets, and every other value selects the 5-column supplier layout.
        /// The rows and headers then go to ReturnExportAsync together with the requested format, a
        /// title and a file-name stem.
        /// </summary>
        internal async Task<IResult> ExportPartyBalancesAsync(
        string format,
        long userNo,
        int partyType,
        string? query,
        long? representativeNo,
        long? regionNo,
        IOracleSalesGateway gateway,
        TabularExportService export,
        CancellationToken ct)
        {
            var rows = await gateway.GetPartyBalancesAsync(userNo, partyType, query, representativeNo, regionNo, ct);
            // The header order must match the value order built below, column for column. Adding a
            // field to one array without the other shifts every later column under the wrong
            // heading.
            var headers = partyType == 3
        ? new[] { "رقم الحساب", "الاسم", "الجوال", "المجموعة / المنطقة", "المندوب", "مدين", "دائن", "الرصيد الحالي", "أقدم دين", "أيام التأخر", "0-30", "31-60", "61-90", "91-120", "أكثر من 120" }
        : new[] { "رقم الحساب", "المورد", "مدين", "دائن", "الرصيد" };
            // The explicit type arguments make both branches produce List<IReadOnlyList<object?>>,
            // so the conditional expression has one type. OldestDebtDate is formatted with the
            // invariant culture as yyyy-MM-dd, so it does not depend on the server locale, and a
            // null date stays a null cell through the ?. operator.
            var data = partyType == 3
        ? rows.Select<PartyBalanceRow, IReadOnlyList<object?>>(x => new object?[] { x.No, x.Name, x.Mobile, x.GroupName, x.RepresentativeName, x.Debit, x.Credit, x.Balance, x.OldestDebtDate?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), x.OverdueDays, x.Due0To30, x.Due31To60, x.Due61To90, x.Due91To120, x.DueOver120 }).ToList()
        : rows.Select<PartyBalanceRow, IReadOnlyList<object?>>(x => new object?[] { x.No, x.Name, x.Debit, x.Credit, x.Balance }).ToList();
            // The title and the file-name stem come from the same partyType == 3 test as the
            // columns, so a supplier export never carries the customer title.
            return await ReturnExportAsync(format, partyType == 3 ? "أرصدة العملاء" : "أرصدة الموردين", headers, data, partyType == 3 ? "customer-balances" : "supplier-balances", export, ct);
        }

        /// <summary>
        /// Returns the gateway rows unchanged. formName and the optional query are passed through
        /// without any check here.
        /// </summary>
        internal async Task<IResult> ListSimpleMasterAsync(string formName, long userNo, string? query, IOracleSalesGateway gateway, CancellationToken ct)
        {
            var rows = await gateway.GetSimpleMasterAsync(userNo, formName, query, ct);
            return Results.Ok(rows);
        }

        internal async Task<IResult> SaveSimpleMasterAsync(string formName, SimpleMasterSaveRequest request, IOracleSalesGateway gateway, PlatformIntegrationService platform, CancellationToken ct)
        {
            // The check uses the "inventory.items" key whatever formName is, so every simple
            // master form shares one capability gate.
            await platform.EnsureCanCreateAsync(ct, "inventory.items");
            var row = await gateway.SaveSimpleMasterAsync(formName, request, ct);
            return Results.Ok(row);
        }

        /// <summary>
        /// Same capability gate as the save. Note that the gateway takes userNo before no, which is
        /// the reverse of this handler's parameter order.
        /// </summary>
        internal async Task<IResult> DeleteSimpleMasterAsync(string formName, long no, long userNo, IOracleSalesGateway gateway, PlatformIntegrationService platform, CancellationToken ct)
        {
            await platform.EnsureCanCreateAsync(ct, "inventory.items");
            await gateway.DeleteSimpleMasterAsync(formName, userNo, no, ct);
            return Results.NoContent();
        }

        internal async Task<IResult> GetCompanySettingsAsync(IOracleSalesGateway gateway, CancellationToken ct)
        {
            var settings = await gateway.GetCompanySettingsAsync(ct);
            return Results.Ok(settings);
        }

        internal async Task<IResult> SaveCompanySettingsAsync(CompanySettingsSaveRequest request, IOracleSalesGateway gateway, PlatformIntegrationService platform, CancellationToken ct)
        {
            // The capability check runs before the save, so a refused caller changes nothing in
            // the database.
            await platform.EnsureCanCreateAsync(ct, "admin.settings");
            var saved = await gateway.SaveCompanySettingsAsync(request, ct);
            // Sync runs before refresh. If the sync throws, the refresh is skipped, but the
            // already saved settings are still returned with 200.
            try
            {
                await platform.SyncCompanyProfileAsync(saved, ct);
                await platform.RefreshAsync(ct);
            }
            catch
            {
                // Platform state is refreshed best effort.
            }
            return Results.Ok(saved);
        }

        internal async Task<IResult> GetVatOperationsAsync(IOracleSalesGateway gateway, CancellationToken ct)
        {
            var rows = await gateway.GetVatOperationsAsync(ct);
            return Results.Ok(rows);
        }

        internal async Task<IResult> SaveVatOperationsAsync(VatOperationsSaveRequest request, IOracleSalesGateway gateway, PlatformIntegrationService platform, CancellationToken ct)
        {
            // VAT operations and VAT settings saves share the "admin.settings" gate with company
            // settings.
            await platform.EnsureCanCreateAsync(ct, "admin.settings");
            var rows = await gateway.SaveVatOperationsAsync(request, ct);
            return Results.Ok(rows);
        }

        internal async Task<IResult> GetVatSettingsAsync(IOracleSalesGateway gateway, CancellationToken ct)
        {
            var settings = await gateway.GetVatSettingsAsync(ct);
            return Results.Ok(settings);
        }

        internal async Task<IResult> SaveVatSettingsAsync(VatSettingsSaveRequest request, IOracleSalesGateway gateway, PlatformIntegrationService platform, CancellationToken ct)
        {
            await platform.EnsureCanCreateAsync(ct, "admin.settings");
            var settings = await gateway.SaveVatSettingsAsync(request, ct);
            return Results.Ok(settings);
        }

        internal async Task<IResult> ZatcaSupportLoginAsync(ZatcaSupportLoginRequest body, HttpContext context, ZatcaSupportAccessService access, CancellationToken ct)
        {
            // The caller's remote IP address is handed to the access service together with the
            // credentials. The returned session object is sent back as is.
            var session = await access.LoginAsync(body, context.Connection.RemoteIpAddress, ct);
            return Results.Ok(session);
        }

        internal async Task<IResult> ZatcaSupportLogoutAsync(HttpRequest http, ZatcaSupportAccessService access)
        {
            // Logout works from the raw request rather than a body, and the response is the fixed
            // success object regardless of what the service finds.
            await access.LogoutAsync(http);
            return Results.Ok(new { success = true });
        }

        internal async Task<IResult> RequestZatcaPlatformAccessAsync(ZatcaPlatformAccessRequest body, PlatformIntegrationService platform, CancellationToken ct)
        {
            var result = await platform.RequestZatcaAccessAsync(body.UserNo, body.UserName, ct);
            return Results.Ok(result);
        }

        /// <summary>
        /// Polls the platform's ZATCA access request. Only an APPROVED status with a GUID id and a
        /// non-blank grantCode turns into a redeemed grant and an opened session. Otherwise the
        /// platform's status JSON is returned unchanged, so the client can keep polling.
        /// </summary>
        internal async Task<IResult> GetZatcaPlatformAccessStatusAsync(long userNo, PlatformIntegrationService platform, ZatcaSupportAccessService access, CancellationToken ct)
        {
            var status = await platform.GetZatcaAccessStatusAsync(ct);
            // The conditions short-circuit left to right, so a missing property, a non-GUID id or
            // an empty grant code falls through to returning the status.
            if (status.TryGetProperty("status", out var statusValue)
                    && statusValue.GetString() == "APPROVED"
                    && status.TryGetProperty("id", out var idValue)
                    && idValue.TryGetGuid(out var requestId)
                    && status.TryGetProperty("grantCode", out var grantCode)
                    && !string.IsNullOrWhiteSpace(grantCode.GetString()))
            {
                // Redemption comes before opening the session. If redemption throws, no session is
                // opened for userNo.
                await platform.RedeemZatcaAccessAsync(requestId, grantCode.GetString()!, ct);
                var session = await access.OpenPlatformApprovedSessionAsync(userNo, ct);
                return Results.Ok(session);
            }
            return Results.Ok(status);
        }

        internal async Task<IResult> GetZatcaSendingSettingsAsync(long userNo, IOracleSalesGateway gateway, CancellationToken ct)
        {
            // Reads and saves of sending settings go straight to the gateway, with no platform or
            // support-access call.
            var setting = await gateway.GetZatcaSendingSettingsAsync(userNo, ct);
            return Results.Ok(setting);
        }

        internal async Task<IResult> SaveZatcaSendingSettingsAsync(ZatcaSendingSaveRequest request, IOracleSalesGateway gateway, CancellationToken ct)
        {
            var saved = await gateway.SaveZatcaSendingSettingsAsync(request, ct);
            return Results.Ok(saved);
        }

        internal async Task<IResult> GetZatcaSetupAsync(long userNo, HttpRequest http, ZatcaAdministrationService service, ZatcaSupportAccessService access, CancellationToken ct)
        {
            // ValidateAsync returns no value that is used here, so it can stop the handler only by
            // throwing. The same opening call guards every handler in this file that takes a
            // ZatcaSupportAccessService and an HttpRequest, apart from logout.
            await access.ValidateAsync(http);
            var result = await service.GetAsync(userNo, ct);
            return Results.Ok(result);
        }

        internal async Task<IResult> SaveZatcaSetupAsync(ZatcaSetupSaveRequest request, HttpRequest http, ZatcaAdministrationService service, ZatcaSupportAccessService access, CancellationToken ct)
        {
            await access.ValidateAsync(http);
            var result = await service.SaveAsync(request, ct);
            return Results.Ok(result);
        }

        internal async Task<IResult> ReinitializeZatcaAsync(ZatcaReinitializeRequest request, HttpRequest http, ZatcaAdministrationService service, ZatcaSupportAccessService access, CancellationToken ct)
        {
            await access.ValidateAsync(http);
            var result = await service.ReinitializeAsync(request, ct);
            return Results.Ok(result);
        }

        internal async Task<IResult> GetZatcaVaultStatusAsync(HttpRequest http, ZatcaDatabaseVault vault, ZatcaSupportAccessService access, CancellationToken ct)
        {
            await access.ValidateAsync(http);
            var status = await vault.GetStatusAsync(ct);
            return Results.Ok(status);
        }

        internal async Task<IResult> SelfTestZatcaVaultAsync(HttpRequest http, ZatcaDatabaseVault vault, ZatcaSupportAccessService access, CancellationToken ct)
        {
            await access.ValidateAsync(http);
            var ok = await vault.SelfTestAsync(ct);
            // The vault's boolean self-test result is wrapped as an object with a single ok
            // property.
            return Results.Ok(new { ok });
        }

        internal async Task<IResult> GenerateZatcaCsrAsync(ZatcaCsrRequest request, HttpRequest http, ZatcaOnboardingService service, ZatcaSupportAccessService access, CancellationToken ct)
        {
            await access.ValidateAsync(http);
            // Only UserNo is taken from the request for CSR generation.
            var csr = await service.GenerateCsrAsync(request.UserNo, ct);
            return Results.Ok(csr);
        }

        /// <summary>
        /// The compliance CSID and production CSID handlers follow the ZATCA onboarding sequence.
        /// Each passes the whole request to the onboarding service, which decides whether the
        /// earlier step has been done.
        /// </summary>
        internal async Task<IResult> RequestComplianceCsidAsync(ZatcaComplianceCsidRequest request, HttpRequest http, ZatcaOnboardingService service, ZatcaSupportAccessService access, CancellationToken ct)
        {
            await access.ValidateAsync(http);
            var result = await service.RequestComplianceCsidAsync(request, ct);
            return Results.Ok(result);
        }

        internal async Task<IResult> RequestProductionCsidAsync(ZatcaProductionCsidRequest request, HttpRequest http, ZatcaOnboardingService service, ZatcaSupportAccessService access, CancellationToken ct)
        {
            await access.ValidateAsync(http);
            var result = await service.RequestProductionCsidAsync(request, ct);
            return Results.Ok(result);
        }

        internal async Task<IResult> GetComplianceTestsAsync(long userNo, HttpRequest http, ZatcaComplianceTestService service, ZatcaSupportAccessService access, CancellationToken ct)
        {
            await access.ValidateAsync(http);
            var result = await service.GetAsync(userNo, ct);
            return Results.Ok(result);
        }

        internal async Task<IResult> GenerateComplianceTestAsync(ZatcaComplianceRunRequest request, HttpRequest http, ZatcaComplianceTestService service, ZatcaSupportAccessService access, CancellationToken ct)
        {
            await access.ValidateAsync(http);
            var result = await service.GenerateAsync(request, ct);
            return Results.Ok(result);
        }

        /// <summary>
        /// Submission goes through SignAndSubmitAsync, so signing and sending happen in one service
        /// call, after GenerateAsync has produced the test.
        /// </summary>
        internal async Task<IResult> SubmitComplianceTestAsync(ZatcaComplianceSubmitRequest request, HttpRequest http, ZatcaComplianceTestService service, ZatcaSupportAccessService access, CancellationToken ct)
        {
            await access.ValidateAsync(http);
            var result = await service.SignAndSubmitAsync(request, ct);
            return Results.Ok(result);
        }

        internal async Task<IResult> GetZatcaLifecycleAsync(long userNo, HttpRequest http, ZatcaConnectionLifecycleService service, ZatcaSupportAccessService access, CancellationToken ct)
        {
            await access.ValidateAsync(http);
            var status = await service.GetAsync(userNo, ct);
            return Results.Ok(status);
        }

        /// <summary>
        /// Pause, resume and retire share one request type. Transfer takes its own request type,
        /// and each returns the lifecycle status that its service call produces.
        /// </summary>
        internal async Task<IResult> PauseZatcaConnectionAsync(ZatcaLifecycleActionRequest request, HttpRequest http, ZatcaConnectionLifecycleService service, ZatcaSupportAccessService access, CancellationToken ct)
        {
            await access.ValidateAsync(http);
            var status = await service.PauseAsync(request, ct);
            return Results.Ok(status);
        }

        internal async Task<IResult> ResumeZatcaConnectionAsync(ZatcaLifecycleActionRequest request, HttpRequest http, ZatcaConnectionLifecycleService service, ZatcaSupportAccessService access, CancellationToken ct)
        {
            await access.ValidateAsync(http);
            var status = await service.ResumeAsync(request, ct);
            return Results.Ok(status);
        }

        internal async Task<IResult> RetireZatcaConnectionAsync(ZatcaLifecycleActionRequest request, HttpRequest http, ZatcaConnectionLifecycleService service, ZatcaSupportAccessService access, CancellationToken ct)
        {
            await access.ValidateAsync(http);
            var status = await service.RetireAsync(request, ct);
            return Results.Ok(status);
        }

        internal async Task<IResult> TransferZatcaConnectionAsync(ZatcaTransferRequest request, HttpRequest http, ZatcaConnectionLifecycleService service, ZatcaSupportAccessService access, CancellationToken ct)
        {
            await access.ValidateAsync(http);
            var status = await service.TransferAsync(request, ct);
            return Results.Ok(status);
        }

        internal async Task<IResult> GetWhatsAppSettingsAsync(IOracleSalesGateway gateway, CancellationToken ct)
        {
            var settings = await gateway.GetWhatsAppSettingsAsync(ct);
            return Results.Ok(settings);
        }

        internal async Task<IResult> SaveWhatsAppSettingsAsync(WhatsAppSettingsSaveRequest request, IOracleSalesGateway gateway, PlatformIntegrationService platform, CancellationToken ct)
        {
            // WhatsApp settings writes are gated by their own "whatsapp.automation" feature key.
            await platform.EnsureCanCreateAsync(ct, "whatsapp.automation");
            var settings = await gateway.SaveWhatsAppSettingsAsync(request, ct);
            return Results.Ok(settings);
        }

        internal async Task<IResult> GetZatcaInvoiceMonitorAsync(long userNo, DateTime? from, DateTime? to, string? status, long? invoiceNo, IOracleSalesGateway gateway, CancellationToken ct)
        {
            // The date, status and invoice-number filters are passed through as given. Nulls are
            // left for the gateway to interpret.
            var result = await gateway.GetZatcaInvoiceMonitorAsync(userNo, from, to, status, invoiceNo, ct);
            return Results.Ok(result);
        }

        /// <summary>
        /// The repair, retry, pause and resume handlers act on one invoice, with the number from
        /// the route and the user from the body.
        /// </summary>
        internal async Task<IResult> RepairZatcaInvoiceAsync(long invoiceNo, ZatcaInvoiceActionRequest request, IOracleSalesGateway gateway, CancellationToken ct)
        {
            var result = await gateway.RepairZatcaInvoiceAsync(invoiceNo, request, ct);
            return Results.Ok(result);
        }

        internal async Task<IResult> RetryZatcaInvoiceAsync(long invoiceNo, ZatcaInvoiceActionRequest request, IOracleSalesGateway gateway, CancellationToken ct)
        {
            var result = await gateway.RetryZatcaInvoiceAsync(invoiceNo, request, ct);
            return Results.Ok(result);
        }

        internal async Task<IResult> PauseZatcaInvoiceAsync(long invoiceNo, ZatcaInvoiceActionRequest request, IOracleSalesGateway gateway, CancellationToken ct)
        {
            var result = await gateway.PauseZatcaInvoiceAsync(invoiceNo, request, ct);
            return Results.Ok(result);
        }

        internal async Task<IResult> ResumeZatcaInvoiceAsync(long invoiceNo, ZatcaInvoiceActionRequest request, IOracleSalesGateway gateway, CancellationToken ct)
        {
            var result = await gateway.ResumeZatcaInvoiceAsync(invoiceNo, request, ct);
            return Results.Ok(result);
        }

        internal async Task<IResult> GetZatcaInvoiceAttemptsAsync(long invoiceNo, long userNo, IOracleSalesGateway gateway, CancellationToken ct)
        {
            var attempts = await gateway.GetZatcaInvoiceAttemptsAsync(invoiceNo, userNo, ct);
            return Results.Ok(attempts);
        }

        internal async Task<IResult> RunZatcaInvoiceBatchAsync(ZatcaInvoiceBatchActionRequest request, IOracleSalesGateway gateway, CancellationToken ct)
        {
            // Duplicates are removed before the cap, and the order of first appearance is kept.
            // For example, [5, 5, 7] becomes [5, 7], and 150 distinct numbers are cut to the first
            // 100.
            var invoices = request.InvoiceNumbers.Distinct().Take(100).ToArray();
            var results = new List<ZatcaInvoiceActionResult>();
            // Invoices are processed one after another, awaiting each gateway call, so the results
            // list follows the order of the invoices.
            foreach (var number in invoices)
            {
                try
                {
                    // The action is lower-cased with the invariant culture, so "Retry" and "RETRY"
                    // both match. Each invoice gets a fresh ZatcaInvoiceActionRequest carrying
                    // only the batch's UserNo.
                    results.Add(request.Action.ToLowerInvariant() switch
                    {
                        "repair" => await gateway.RepairZatcaInvoiceAsync(number, new ZatcaInvoiceActionRequest(request.UserNo), ct),
                        "retry" => await gateway.RetryZatcaInvoiceAsync(number, new ZatcaInvoiceActionRequest(request.UserNo), ct),
                        "pause" => await gateway.PauseZatcaInvoiceAsync(number, new ZatcaInvoiceActionRequest(request.UserNo), ct),
                        "resume" => await gateway.ResumeZatcaInvoiceAsync(number, new ZatcaInvoiceActionRequest(request.UserNo), ct),
                        _ => throw new InvalidOperationException("ZATCA_BATCH_ACTION_INVALID")
                    });
                }
                catch (Exception ex) { results.Add(new ZatcaInvoiceActionResult(number, false, "FAILED", ex.Message)); }
            }
            // An empty invoice list still returns 200 with an empty array.
            return Results.Ok(results);
        }

        internal async Task<IResult> ListBackupsAsync(long userNo, DatabaseBackupService backups, CancellationToken ct)
        {
            // The owner check runs before listing and has no used result, so a refusal must arrive
            // as an exception.
            await backups.EnsureOwnerAsync(userNo, ct);
            var backupList = await backups.ListAsync(ct);
            return Results.Ok(backupList);
        }

        internal async Task<IResult> GetReportStorageStatusAsync(long userNo, DatabaseBackupService backups, ReportStorageCleanupService cleanup, CancellationToken ct)
        {
            // Report storage status reuses the backup owner check as its gate, and then only reads
            // the status from the cleanup service.
            await backups.EnsureOwnerAsync(userNo, ct);
            var status = await cleanup.GetStatusAsync(ct);
            return Results.Ok(status);
        }
    }
}
