using System.Data; using System.Globalization; using Npgsql; using NpgsqlTypes; using DalviVex.Api.Contracts;

namespace DalviVex.Api.Data;
public sealed class AccountStatementWhatsAppService(Microsoft.Extensions.Configuration.IConfiguration configuration)
{
    private readonly string _connectionString=configuration["PostgreSQL:ConnectionString"] ?? throw new InvalidOperationException("Oracle connection string is not configured.");

    public async Task<AccountStatementWhatsAppRecipient> ResolveAsync(long accountNo,string defaultPhone,CancellationToken ct)
    {
        await using var cn=new NpgsqlConnection(_connectionString); await cn.OpenAsync(ct);
        await using var c=cn.CreateCommand(); c.CommandText="SELECT COALESCE(A.ACC_NAME,COALESCE(T.T_NAME,TO_CHAR(:N))),\r\n       COALESCE(T.TYPE_NO,0), NULLIF(TRIM(T.JAWAL),''), NULLIF(TRIM(T.PHONE),'')\r\n  FROM (SELECT :N ACC_NO FROM DUAL) X\n  LEFT JOIN ACC_TREE A ON A.ACC_NO=X.ACC_NO\n  LEFT JOIN TYPE_ACCOUNT T ON T.T_NO=X.ACC_NO AND T.TYPE_NO IN(2,3)";
        c.Parameters.Add("N",NpgsqlDbType.Bigint).Value=accountNo;
        await using var r=await c.ExecuteReaderAsync(CommandBehavior.SingleRow,ct); await r.ReadAsync(ct);
        var type=r.IsDBNull(1)?0:Convert.ToInt32(r.GetValue(1).ToString());
        var accountCell=r.IsDBNull(2)?"":r.GetValue(2).ToString()?.Trim() ?? "";
        var phone=WhatsAppPhoneNumberFormatter.NormalizeRecipient(accountCell);
        if(string.IsNullOrWhiteSpace(phone)&&!r.IsDBNull(3)) phone=WhatsAppPhoneNumberFormatter.NormalizeRecipient(r.GetValue(3).ToString());
        var usedDefault=!(type is 2 or 3)||string.IsNullOrWhiteSpace(phone); var resolved=usedDefault?WhatsAppPhoneNumberFormatter.NormalizeRecipient(defaultPhone):phone;
        return new(accountNo,r.GetValue(0).ToString()!,type==3?"عميل":type==2?"مورد":"حساب عام",resolved,usedDefault);
    }
    public async Task QueueAsync(string phone,string filePath,string caption,CancellationToken ct,long? actorUserNo=null,string? managementEventType=null,string? sourceKey=null)
    {
        phone=WhatsAppPhoneNumberFormatter.NormalizeRecipient(phone); if(string.IsNullOrWhiteSpace(phone)) throw new InvalidOperationException("WHATSAPP_RECIPIENT_PHONE_INVALID");
        await using var cn=new NpgsqlConnection(_connectionString); await cn.OpenAsync(ct);
        await using var c=cn.CreateCommand(); c.CommandText="INSERT INTO WA_OUTBOX(CFG_ID,PHONE_E164,MSG_TYPE,TEXT_BODY,MEDIA_URL,MEDIA_CAPTION,MEDIA_IS_LOCAL,STATUS,CREATED_AT,IDEMPOTENCY_KEY,RECIPIENT_ROLE,SOURCE_TYPE) SELECT G.CFG_ID,:P,'media',NULL,:M,:C,1,'NEW',CURRENT_TIMESTAMP,:K,'CUSTOMER',:T FROM WA_GATEWAY_CFG G WHERE COALESCE(G.IS_ACTIVE,1)=1 ORDER BY G.CFG_ID DESC LIMIT 1 ON CONFLICT(IDEMPOTENCY_KEY) DO NOTHING";
        c.Parameters.Add("P",NpgsqlDbType.Varchar).Value=phone;
        c.Parameters.Add("M",NpgsqlDbType.Varchar).Value=filePath;
        c.Parameters.Add("C",NpgsqlDbType.Varchar).Value=caption;
        c.Parameters.Add("K",NpgsqlDbType.Varchar).Value=DBNull.Value;
        c.Parameters.Add("T",NpgsqlDbType.Varchar).Value=managementEventType??"ACCOUNT_STATEMENT";
        var inserted=await c.ExecuteNonQueryAsync(ct);
        if(inserted!=1) throw new InvalidOperationException("WHATSAPP_GATEWAY_NOT_ACTIVE");
        if(actorUserNo.HasValue&&!string.IsNullOrWhiteSpace(managementEventType))
        {
            await using var management=cn.CreateCommand();
            management.CommandText="INSERT INTO WA_OUTBOX(CFG_ID,PHONE_E164,MSG_TYPE,TEXT_BODY,MEDIA_URL,MEDIA_CAPTION,MEDIA_IS_LOCAL,STATUS,CREATED_AT,IDEMPOTENCY_KEY,RECIPIENT_ROLE,SOURCE_TYPE)\nSELECT G.CFG_ID,G.MANAGEMENT_MSISDN,\n       CASE R.DELIVERY_MODE WHEN 'PDF' THEN 'media' ELSE 'text' END,\n       CASE R.DELIVERY_MODE WHEN 'TEXT' THEN :C ELSE NULL END,\n       CASE R.DELIVERY_MODE WHEN 'PDF' THEN :M ELSE NULL END,\n       CASE R.DELIVERY_MODE WHEN 'PDF' THEN :C ELSE NULL END,\n       1,'NEW',CURRENT_TIMESTAMP,:K,'MANAGEMENT',:T\n  FROM WA_GATEWAY_CFG G JOIN WA_NOTIFICATION_RULE R ON R.CFG_ID=G.CFG_ID AND R.EVENT_TYPE=:T\n WHERE COALESCE(G.IS_ACTIVE,1)=1 AND COALESCE(G.NOTIFY_MANAGEMENT,0)=1\n   AND R.DELIVERY_MODE IN('TEXT','PDF') AND NULLIF(TRIM(G.MANAGEMENT_MSISDN),'') IS NOT NULL\n ORDER BY G.CFG_ID DESC LIMIT 1\nON CONFLICT(IDEMPOTENCY_KEY) DO NOTHING";
            management.Parameters.Add("C",NpgsqlDbType.Text).Value=caption;
            management.Parameters.Add("M",NpgsqlDbType.Varchar).Value=filePath;
            management.Parameters.Add("K",NpgsqlDbType.Varchar).Value=managementEventType+":"+sourceKey+":MANAGEMENT";
            management.Parameters.Add("T",NpgsqlDbType.Varchar).Value=managementEventType;
            await management.ExecuteNonQueryAsync(ct);
        }
    }
}
