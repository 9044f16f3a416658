/*
 * Runs a background loop that sends queued WhatsApp messages from a PostgreSQL outbox table to an
 * HTTP gateway. Each cycle claims one due row and marks it PROCESSING, then sends it as a
 * multipart form post. It then writes a send-log row and moves the outbox row to SENT, RETRY or
 * FAILED. Each step opens its own connection from the configured connection string, so no database
 * state is held between calls. When no row is due, the loop sleeps until the wake signal fires or
 * ten seconds pass.
 */
using Npgsql;
using System.Data;
using System.Text;
using System.Text.Json;
using System.Net.Http.Headers;

namespace DalviVex.Api.Data;

/// <summary>
/// Durable SQL-backed WhatsApp worker. Outbox rows are claimed with
/// FOR UPDATE SKIP LOCKED, so web hosts and worker replicas are safe together.
/// </summary>
public sealed class WhatsAppDispatcher : BackgroundService
{
    private readonly IHttpClientFactory _clients;
    private readonly WhatsAppWakeSignal _wake;
    private readonly ILogger<WhatsAppDispatcher> _log;
    private readonly string _cs;
    /// <summary>
    /// Throws at construction when the connection string setting is absent, so the service cannot
    /// start without a database.
    /// </summary>
    public WhatsAppDispatcher(IConfiguration configuration, IHttpClientFactory clients, WhatsAppWakeSignal wake, ILogger<WhatsAppDispatcher> logger){_clients=clients;_wake=wake;_log=logger;_cs=configuration["PostgreSQL:ConnectionString"]??throw new InvalidOperationException("PostgreSQL connection string is missing.");}
    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        while(!ct.IsCancellationRequested)
        {try{bool worked=false;while(await ClaimAsync(ct) is {} job){worked=true;await SendAsync(job,ct);}
            if(!worked)await _wake.WaitAsync(TimeSpan.FromSeconds(10),ct);}
        catch(OperationCanceledException) when(ct.IsCancellationRequested){break;}
        catch(Exception ex){_log.LogError(ex,"WhatsApp dispatcher cycle failed");await Task.Delay(TimeSpan.FromSeconds(10),ct);}}
    }
    /// <summary>
    /// Returns the claimed job, or null when nothing is due. The claim is committed at once, and
    /// the PROCESSING status plus CLAIMED_AT then mark ownership instead of a held row lock.
    /// </summary>
    private async Task<Job?> ClaimAsync(CancellationToken ct)
    {
        await using var cn=new NpgsqlConnection(_cs);await cn.OpenAsync(ct);
        await using var tx=await cn.BeginTransactionAsync(IsolationLevel.ReadCommitted,ct);
        await using var c=cn.CreateCommand();c.Transaction=tx;
        // SKIP LOCKED lets concurrent dispatchers pick different rows. A row stuck in PROCESSING
        // for over five minutes is claimed again, so a job whose sender stopped mid-send is
        // retried. Higher PRIORITY goes first, then the oldest row, with ID as the tie-breaker.
        c.CommandText="""
WITH picked AS (
  SELECT O.ID FROM WA_OUTBOX O
  JOIN WA_GATEWAY_CFG G ON G.CFG_ID=O.CFG_ID AND COALESCE(G.IS_ACTIVE,1)=1
  WHERE (O.STATUS IN('NEW','RETRY') AND COALESCE(O.NEXT_ATTEMPT_AT,CURRENT_TIMESTAMP)<=CURRENT_TIMESTAMP)
     OR (O.STATUS='PROCESSING' AND O.CLAIMED_AT<CURRENT_TIMESTAMP-INTERVAL '5 minutes')
  ORDER BY COALESCE(O.PRIORITY,0) DESC,O.CREATED_AT,O.ID
  FOR UPDATE OF O SKIP LOCKED LIMIT 1
)
UPDATE WA_OUTBOX O SET STATUS='PROCESSING',CLAIMED_AT=CURRENT_TIMESTAMP
FROM picked P WHERE O.ID=P.ID
RETURNING O.ID,O.CFG_ID,O.PHONE_E164,O.MSG_TYPE,COALESCE(O.TEXT_BODY,''),
          COALESCE(O.MEDIA_URL,''),COALESCE(O.MEDIA_CAPTION,''),COALESCE(O.RETRIES,0)
""";
        await using var r=await c.ExecuteReaderAsync(CommandBehavior.SingleRow,ct);
        var result=await r.ReadAsync(ct)?new Job(Convert.ToInt64(r.GetValue(0)),Convert.ToInt64(r.GetValue(1)),r.GetString(2),r.GetString(3),r.GetString(4),r.GetString(5),r.GetString(6),Convert.ToInt32(r.GetValue(7))):null;
        // The reader is disposed before the commit because Npgsql cannot run another command on a
        // connection while a reader is open.
        await r.DisposeAsync();await tx.CommitAsync(ct);return result;
    }
    /// <summary>
    /// Any exception here, including a missing gateway, a bad phone number, a missing file or an
    /// HTTP error, is recorded through CompleteAsync as a failed attempt with no status code and
    /// the exception message as the body.
    /// </summary>
    private async Task SendAsync(Job job,CancellationToken ct)
    {
        Gateway? cfg=null;
        try{cfg=await LoadGatewayAsync(job.CfgId,ct);
            if(cfg is null||string.IsNullOrWhiteSpace(cfg.BaseUrl))throw new InvalidOperationException("WHATSAPP_GATEWAY_NOT_CONFIGURED");
            using var form=new MultipartFormDataContent();
            var (senderMsisdn,recipient)=BuildGatewayNumbers(cfg.SenderMsisdn,job.Phone);
            if(string.IsNullOrWhiteSpace(senderMsisdn)||recipient.Length<=1)throw new InvalidOperationException("WHATSAPP_PHONE_INVALID");
            form.Add(new StringContent(senderMsisdn),"phones");
            form.Add(new StringContent("0"),"account");
            // A non-blank media path switches the request to document mode and attaches the file.
            // The message field then carries the caption when one is set, and the text otherwise.
            form.Add(new StringContent(string.IsNullOrWhiteSpace(job.Media)?"text":"document"),"doctype");
            form.Add(new StringContent(recipient),"recipient");
            form.Add(new StringContent(string.IsNullOrWhiteSpace(job.Caption)?job.Text:job.Caption),"message");
            form.Add(new StringContent(cfg.Token),"token");
            StreamContent? media=null;
            if(!string.IsNullOrWhiteSpace(job.Media))
            {if(!File.Exists(job.Media))throw new FileNotFoundException("WHATSAPP_MEDIA_FILE_NOT_FOUND",job.Media);
             // The media is read from the local file system and is always labelled as PDF.
             media=new StreamContent(File.OpenRead(job.Media));media.Headers.ContentType=new MediaTypeHeaderValue("application/pdf");
             form.Add(media,"document_file",Path.GetFileName(job.Media));}
            using var response=await _clients.CreateClient("WhatsAppGateway").PostAsync(cfg.BaseUrl,form,ct);
            var body=await response.Content.ReadAsStringAsync(ct);
            // A success status code alone is not enough; the response body must also pass
            // GatewayAccepted.
            var accepted=response.IsSuccessStatusCode&&GatewayAccepted(body);
            await CompleteAsync(job,(int)response.StatusCode,body,accepted,ct);
        }
        catch(Exception ex){await CompleteAsync(job,null,ex.Message,false,ct);}
    }
    private async Task<Gateway?> LoadGatewayAsync(long cfgId,CancellationToken ct)
    {
        await using var cn=new NpgsqlConnection(_cs);await cn.OpenAsync(ct);
        await using var c=cn.CreateCommand();
        c.CommandText="SELECT COALESCE(BASE_URL,''),COALESCE(COMPANY_CODE,''),COALESCE(PASSWORD_HASH,''),COALESCE(USERNAME,''),COALESCE(SENDER_MSISDN,'') FROM WA_GATEWAY_CFG WHERE CFG_ID=:I AND COALESCE(IS_ACTIVE,1)=1";
        c.Parameters.Add("I",NpgsqlTypes.NpgsqlDbType.Bigint).Value=cfgId;
        await using var r=await c.ExecuteReaderAsync(CommandBehavior.SingleRow,ct);
        // The returned Token is read from the PASSWORD_HASH column, matching the order of the
        // record's fields.
        return await r.ReadAsync(ct)?new Gateway(r.GetString(0),r.GetString(1),r.GetString(2),r.GetString(3),r.GetString(4)):null;
    }
    internal static (string Sender,string Recipient) BuildGatewayNumbers(string? senderMsisdn,string? recipient)
        => WhatsAppPhoneNumberFormatter.BuildGatewayNumbers(senderMsisdn,recipient);
    /// <summary>
    /// Only an explicit false, or a status string other than "true" or "success", counts as a
    /// rejection. An empty body, a body that is not JSON, or a body with no status property is
    /// treated as accepted.
    /// </summary>
    private static bool GatewayAccepted(string body)
    {
        if(string.IsNullOrWhiteSpace(body))return true;
        try
        {
            using var doc=JsonDocument.Parse(body);
            if(doc.RootElement.ValueKind==JsonValueKind.Object&&doc.RootElement.TryGetProperty("status",out var status))
                return status.ValueKind switch
                {
                    JsonValueKind.True=>true,
                    JsonValueKind.False=>false,
                    JsonValueKind.String=> string.Equals(status.GetString(),"true",StringComparison.OrdinalIgnoreCase)||
                        string.Equals(status.GetString(),"success",StringComparison.OrdinalIgnoreCase),
                    _=>true
                };
        }
        catch{}
        return true;
    }
    private async Task CompleteAsync(Job job,int? code,string body,bool success,CancellationToken ct)
    {
        // On failure the retry count goes up by one, and the job is retried only while that count
        // stays below five. For example, a job at 4 retries that fails again reaches 5 and becomes
        // FAILED.
        var retries=job.Retries+(success?0:1);var retry=!success&&retries<5;
        await using var cn=new NpgsqlConnection(_cs);await cn.OpenAsync(ct);
        await using var tx=await cn.BeginTransactionAsync(ct);
        await using(var lockLogId=cn.CreateCommand())
        {lockLogId.Transaction=tx;
         // The advisory lock makes concurrent writers take turns computing MAX(LOG_ID)+1, so two
         // writers cannot insert the same LOG_ID. The lock is released when the transaction
         // commits.
         lockLogId.CommandText="SELECT pg_advisory_xact_lock(hashtext('WA_SEND_LOG.LOG_ID'))";
         await lockLogId.ExecuteNonQueryAsync(ct);}
        await using(var log=cn.CreateCommand())
        {log.Transaction=tx;
         log.CommandText="INSERT INTO WA_SEND_LOG(LOG_ID,OUTBOX_ID,TRY_AT,RESPONSE_CODE,RESPONSE_BODY,REQ_SUMMARY) SELECT COALESCE(MAX(LOG_ID),0)+1,:I,CURRENT_TIMESTAMP,:C,:B,:S FROM WA_SEND_LOG";
         log.Parameters.Add("I",NpgsqlTypes.NpgsqlDbType.Bigint).Value=job.Id;
         log.Parameters.Add("C",NpgsqlTypes.NpgsqlDbType.Integer).Value=(object?)code??DBNull.Value;
         log.Parameters.Add("B",NpgsqlTypes.NpgsqlDbType.Text).Value=body.Length>8000?body[..8000]:body;
         // The summary keeps only the last four characters of the phone number, or fewer if it is
         // shorter. For example, message type "text" to a number ending 4567 gives "text to
         // ***4567".
         log.Parameters.Add("S",NpgsqlTypes.NpgsqlDbType.Varchar).Value=job.Type+" to ***"+job.Phone[^Math.Min(4,job.Phone.Length)..];
         await log.ExecuteNonQueryAsync(ct);}
        await using(var u=cn.CreateCommand())
        {u.Transaction=tx;
         // SENT_AT is set only on success. NEXT_ATTEMPT_AT is cleared unless a retry is scheduled,
         // which makes SENT and FAILED rows unclaimable again.
         u.CommandText="UPDATE WA_OUTBOX SET STATUS=:S,RETRIES=:R,ERROR_MSG=:E,SENT_AT=CASE WHEN :OK=1 THEN CURRENT_TIMESTAMP ELSE SENT_AT END,NEXT_ATTEMPT_AT=CASE WHEN :RETRY=1 THEN CURRENT_TIMESTAMP+(:M||' minutes')::interval ELSE NULL END WHERE ID=:I";
         u.Parameters.Add("S",NpgsqlTypes.NpgsqlDbType.Varchar).Value=success?"SENT":retry?"RETRY":"FAILED";
         u.Parameters.Add("R",NpgsqlTypes.NpgsqlDbType.Integer).Value=retries;
         u.Parameters.Add("E",NpgsqlTypes.NpgsqlDbType.Varchar).Value=success?"":(body.Length>1000?body[..1000]:body);
         u.Parameters.Add("OK",NpgsqlTypes.NpgsqlDbType.Integer).Value=success?1:0;
         u.Parameters.Add("RETRY",NpgsqlTypes.NpgsqlDbType.Integer).Value=retry?1:0;
         // Backoff is 2 to the power of the new retry count, in minutes, capped at 60. Retries 1
         // through 4 give 2, 4, 8 and 16 minutes. The value is ignored when no retry is scheduled.
         u.Parameters.Add("M",NpgsqlTypes.NpgsqlDbType.Integer).Value=Math.Min(60,(int)Math.Pow(2,retries));
         u.Parameters.Add("I",NpgsqlTypes.NpgsqlDbType.Bigint).Value=job.Id;
         await u.ExecuteNonQueryAsync(ct);}
        await tx.CommitAsync(ct);
    }
    /// <summary>
    /// Job fields follow the order of ClaimAsync's RETURNING columns, and Gateway fields follow
    /// LoadGatewayAsync's SELECT columns. The blank-safe COALESCE defaults in those queries keep
    /// GetString from hitting nulls.
    /// </summary>
    private sealed record Job(long Id,long CfgId,string Phone,string Type,string Text,string Media,string Caption,int Retries);private sealed record Gateway(string BaseUrl,string CompanyCode,string Token,string UserName,string SenderMsisdn);
}
