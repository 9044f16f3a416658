/*
 * Runs password recovery in three steps against the local session store and the support platform.
 * Request opens a local recovery record and forwards it to the platform only when the store
 * accepts it. Status checks the local recovery stamp before asking the platform. Reset needs both
 * a valid stamp and a platform status of APPROVED. It then records the approval and sets the new
 * password locally, and tells the platform last.
 */
using System.Text.Json;
namespace DalviVex.Api.Data;
public sealed record RecoveryResetRequest(Guid RequestId, string Proof, string NewPassword);
public sealed class AccountRecoveryService {
    AccountSessionStore sessions; PlatformIntegrationService platform; ILogger<AccountRecoveryService> logger;
    public AccountRecoveryService(AccountSessionStore sessions, PlatformIntegrationService platform, ILogger<AccountRecoveryService> logger) { this.sessions=sessions; this.platform=platform; this.logger=logger; }
    public async Task<object> Request(RecoveryClientRequest request, CancellationToken ct) {
        // When the store declines to start recovery, the caller gets the same PENDING reply and
        // the platform is not contacted.
        if(!await sessions.BeginRecoveryAsync(request.RequestId, request.Proof, request.UserName, ct)) return new{status="PENDING", requestId=request.RequestId, message="إن كان الحساب الرئيسي مؤهلًا يصل الطلب إلى الدعم للتحقق من الملكية."};
        return await platform.PasswordRecoveryAsync("request", request.RequestId, request.Proof, request.UserName, ct);
    }
    public async Task<object> Status(RecoveryClientRequest request, CancellationToken ct) {
        // A null stamp means the store no longer matches this request id and proof, so the
        // platform is never asked.
        var stamp = await sessions.RecoveryStampAsync(request.RequestId, request.Proof, ct); if(stamp is null) return new{status="UNAVAILABLE",message="الطلب غير متاح أو تغيرت بيانات الحساب. سجل الدخول أو أنشئ طلبًا جديدًا."};
        return await platform.PasswordRecoveryAsync("status", request.RequestId, request.Proof, null, ct);
    }
    public async Task Reset(RecoveryResetRequest request, CancellationToken ct) {
        // The stamp read here is passed to RecordApprovalAsync below, so the approval is tied to
        // the account state checked at this point.
        var stamp = await sessions.RecoveryStampAsync(request.RequestId, request.Proof, ct) ?? throw new UnauthorizedAccessException("RECOVERY_INVALID_OR_EXPIRED");
        var response = await platform.PasswordRecoveryAsync("status", request.RequestId, request.Proof, null, ct);
        if(response.GetProperty("status").GetString() != "APPROVED") throw new UnauthorizedAccessException("لم تصل موافقة صالحة من الدعم الفني.");
        // Any missing expiresAt or approvedBy property throws out of GetProperty, and a null
        // approvedBy is rejected explicitly. The expiry is converted to UTC before it is stored.
        var expires=response.GetProperty("expiresAt").GetDateTime().ToUniversalTime(); var actor=response.GetProperty("approvedBy").GetString() ?? throw new UnauthorizedAccessException("RECOVERY_APPROVAL_INVALID"); var device=await platform.RecoveryDeviceAsync(ct);
        await sessions.RecordApprovalAsync(request.RequestId, 1, device, request.Proof, actor, expires, ct, stamp);
        // The approval must be recorded before the grant-based reset, which uses the same request
        // id, proof and device.
        await sessions.ResetWithGrantAsync(request.RequestId, 1, device, request.Proof, request.NewPassword, ct);
        // The acknowledgement ignores the caller's token and swallows failures, so a reset that
        // already succeeded locally is never reported as failed.
        try { await platform.PasswordRecoveryAsync("complete", request.RequestId, request.Proof, null, CancellationToken.None); }
        catch(Exception) { logger.LogWarning("Password recovery completed locally; support acknowledgement pending for request {RequestId}", request.RequestId); }
    }
}
