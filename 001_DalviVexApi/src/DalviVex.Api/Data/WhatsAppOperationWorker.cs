/*
 * Runs as a hosted background loop that takes queued receipt, sale and sale-return events from a
 * PostgreSQL table one at a time and sends WhatsApp notifications for each. For each event it
 * makes sure the document PDF exists, loads the source row and, for credit operations, the
 * customer balance, then writes bilingual captions. It then adds outbox rows for the customer, the
 * acting user and management. The event row's STATUS, CLAIMED_AT and NEXT_ATTEMPT_AT columns are
 * the only state shared between passes: claiming sets it to PROCESSING, and finishing sets DONE,
 * RETRY with a backoff time, or FAILED. A wake signal shortens the idle wait when new work
 * arrives.
 */
using System.Data;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Npgsql;
using NpgsqlTypes;

namespace DalviVex.Api.Data;

public sealed class WhatsAppOperationWorker : BackgroundService
{
    private readonly string _cs; private readonly IServiceScopeFactory _scopes; private readonly InvoicePdfService _invoicePdf; private readonly ReceiptPdfService _receiptPdf; private readonly WhatsAppWakeSignal _wake; private readonly ILogger<WhatsAppOperationWorker> _logger;
    /// <summary>
    /// The constructor throws if the connection string is absent, so the worker cannot be built
    /// without it.
    /// </summary>
    public WhatsAppOperationWorker(IConfiguration configuration, IServiceScopeFactory scopes, InvoicePdfService invoicePdf, ReceiptPdfService receiptPdf, WhatsAppWakeSignal wake, ILogger<WhatsAppOperationWorker> logger)
    { _cs=configuration["PostgreSQL:ConnectionString"]??throw new InvalidOperationException("PostgreSQL connection string is missing."); _scopes=scopes; _invoicePdf=invoicePdf; _receiptPdf=receiptPdf; _wake=wake; _logger=logger; }
    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // This delay is outside the loop's try, so a cancellation during it ends ExecuteAsync with
        // OperationCanceledException instead of breaking out of the loop.
        await Task.Delay(1500, ct);
        while(!ct.IsCancellationRequested)
        {
            // After a processed event the loop claims the next one at once; only an empty queue
            // waits, for up to 10 seconds or until the signal is pulsed.
            try { if(await NextAsync(ct) is { } e) await ProcessAsync(e,ct); else await _wake.WaitAsync(TimeSpan.FromSeconds(10),ct); }
            catch(OperationCanceledException) when(ct.IsCancellationRequested) { break; }
            catch(Exception ex){ _logger.LogError(ex,"WhatsApp operation notification failed"); await Task.Delay(5000,ct); }
        }
    }
    private async Task<Event?> NextAsync(CancellationToken ct)
    {
        // An event is due when it is NEW or RETRY and its next-attempt time has passed, with null
        // counting as due. A PROCESSING row whose claim (or creation) is older than 5 minutes is
        // taken again. SKIP LOCKED lets parallel workers each claim a different oldest row without
        // blocking. Resetting CLAIMED_AT restarts the 5-minute window.
        const string sql = @"WITH P AS (
  SELECT ID FROM WA_OPERATION_EVENT
   WHERE (STATUS IN('NEW','RETRY') AND COALESCE(NEXT_ATTEMPT_AT,CURRENT_TIMESTAMP)<=CURRENT_TIMESTAMP)
      OR (STATUS='PROCESSING' AND COALESCE(CLAIMED_AT,CREATED_AT)<CURRENT_TIMESTAMP-INTERVAL '5 minutes')
   ORDER BY CREATED_AT,ID FOR UPDATE SKIP LOCKED LIMIT 1)
UPDATE WA_OPERATION_EVENT E SET STATUS='PROCESSING',CLAIMED_AT=CURRENT_TIMESTAMP FROM P WHERE E.ID=P.ID
RETURNING E.ID,E.SOURCE_TYPE,E.SOURCE_ID,E.ACTOR_USER_NO,COALESCE(E.IS_CREDIT,0),COALESCE(E.RETRIES,0)";
        await using var cn=new NpgsqlConnection(_cs); await cn.OpenAsync(ct); await using var tx=await cn.BeginTransactionAsync(IsolationLevel.ReadCommitted,ct);
        await using var c=cn.CreateCommand(); c.Transaction=tx; c.CommandText=sql;
        await using var r=await c.ExecuteReaderAsync(CommandBehavior.SingleRow,ct);
        // IS_CREDIT maps to true only when it equals 1, and a null RETRIES becomes 0.
        Event? e=await r.ReadAsync(ct)?new Event(Convert.ToInt64(r.GetValue(0)),r.GetString(1),Convert.ToInt64(r.GetValue(2)),Convert.ToInt64(r.GetValue(3)),Convert.ToInt32(r.GetValue(4))==1,Convert.ToInt32(r.GetValue(5))):null;
        // The reader has to be closed before the commit can run on the same connection. The commit
        // releases the row lock taken by FOR UPDATE.
        await r.DisposeAsync(); await tx.CommitAsync(ct); return e;
    }
    private async Task ProcessAsync(Event e,CancellationToken ct)
    {
        try
        {
            string file;
            // Receipts use the receipt PDF; every other type uses the invoice PDF in print A4
            // layout. It is generated only when no file exists yet, then looked up again to get
            // its path.
            if(e.Type=="RECEIPT"){ if(_receiptPdf.GetExistingPath(e.SourceId)==null) await _receiptPdf.GenerateAsync(e.SourceId,ct); file=_receiptPdf.GetExistingPath(e.SourceId)!; }
            else { if(_invoicePdf.GetExistingPath(e.SourceId,true,"a4")==null) await _invoicePdf.GenerateAsync(e.SourceId,ct,print:true,layout:"a4"); file=_invoicePdf.GetExistingPath(e.SourceId,true,"a4")!; }
            if(file==null) throw new InvalidOperationException("WHATSAPP_DOCUMENT_NOT_READY");
            var data=await LoadAsync(e,ct); if(data==null) throw new InvalidOperationException("WHATSAPP_SOURCE_NOT_FOUND");
            // Receipts always count as credit, and a SALE uses the flag carried on the event.
            // Other types use the source row instead: operation type 2 or 4 means credit, so a
            // return with TYPE_OP 4 gets a balance line.
            bool isCredit=e.Type=="RECEIPT"||(e.Type=="SALE"?e.IsCredit:(data.OperationType==2||data.OperationType==4));
            decimal? balance=isCredit?await BalanceAsync(e.Actor,data.CustomerNo,ct):null;
            // A credit message without a balance is treated as a failure, so the event retries
            // instead of sending a caption that lacks the balance.
            if(isCredit&&balance==null) throw new InvalidOperationException("WHATSAPP_POST_OPERATION_BALANCE_NOT_READY");
            var caption=Compose(e.Type,data,isCredit,balance);
            if(e.Type=="SALE")
            {
                using var scope=_scopes.CreateScope(); var gateway=scope.ServiceProvider.GetRequiredService<IOracleSalesGateway>();
                // For sales the customer message is queued through the gateway; a returned id of 0
                // fails the event.
                var outboxId=await gateway.QueueSaleWhatsAppAsync(e.Actor,e.SourceId,file,ct,automatic:true,captionOverride:caption); if(outboxId==0) throw new InvalidOperationException("WHATSAPP_CUSTOMER_RECIPIENT_NOT_READY");
                // The customer is passed with includeCustomer false. The phone still takes its
                // dictionary slot, so the actor or management with the same number is not added,
                // but no second customer row is inserted.
                await QueueRecipientsAsync(e,data,file,caption,ct,false);
            }
            else await QueueRecipientsAsync(e,data,file,caption,ct);
            // Success keeps the current retry count. The pulse wakes any waiter on the signal so
            // newly queued outbox rows are noticed.
            await FinishAsync(e.Id,true,null,e.Retries,0,ct); _wake.Pulse();
        }
        catch(Exception ex){ int retries=e.Retries+1; await FinishAsync(e.Id,false,ex.Message,retries,RetryDelaySeconds(retries),ct); }
    }
    private async Task<Data?> LoadAsync(Event e,CancellationToken ct)
    {
        // Only rows whose delete flag is null or 1 are found, and receipts also need S_TYPE 1. For
        // invoices the phone is the invoice's own mobile, then the account mobile, then the
        // account phone, else an empty string. The amount is AMOUNT plus NETTAX, and receipts
        // report operation type 0.
        string sql=e.Type=="RECEIPT"
            ?"SELECT S.DAIN,COALESCE(T.T_NAME,'عميل'),COALESCE(NULLIF(TRIM(T.JAWAL),''),NULLIF(TRIM(T.PHONE),''),''),COALESCE(S.SANAD_NO,S.S_NO),S.S_DATE,COALESCE(S.COST,0),0 FROM SANAD S LEFT JOIN TYPE_ACCOUNT T ON T.T_NO=S.DAIN AND T.TYPE_NO=3 WHERE S.S_NO=:I AND S.S_TYPE=1 AND COALESCE(S.S_DELETE,1)=1"
            :"SELECT COALESCE(F.T_NO,0),COALESCE(F.CUST_NAME,COALESCE(T.T_NAME,'عميل')),COALESCE(NULLIF(TRIM(F.MOBILNO),''),NULLIF(TRIM(T.JAWAL),''),NULLIF(TRIM(T.PHONE),''),''),COALESCE(F.P_NO,TO_CHAR(F.FS_NO)),COALESCE(F.FS_DATE,LOCALTIMESTAMP),COALESCE(F.AMOUNT,0)+COALESCE(F.NETTAX,0),F.TYPE_OP FROM FWATIR_SALE F LEFT JOIN TYPE_ACCOUNT T ON T.T_NO=F.T_NO AND T.TYPE_NO=3 WHERE F.FS_NO=:I AND COALESCE(F.F_DELETE,1)=1";
        await using var cn=new NpgsqlConnection(_cs); await cn.OpenAsync(ct); await using var c=cn.CreateCommand(); c.CommandText=sql; c.Parameters.Add("I",NpgsqlDbType.Bigint).Value=e.SourceId;
        await using var r=await c.ExecuteReaderAsync(CommandBehavior.SingleRow,ct);
        // The number column goes through ToString, so a numeric voucher or invoice number becomes
        // text.
        return await r.ReadAsync(ct)?new Data(Convert.ToInt64(r.GetValue(0)),r.GetString(1),r.GetString(2),r.GetValue(3).ToString()!,Convert.ToDateTime(r.GetValue(4)),Convert.ToDecimal(r.GetValue(5)),Convert.ToInt32(r.GetValue(6))):null;
    }
    private async Task<decimal?> BalanceAsync(long actor,long customer,CancellationToken ct)
    {
        // A customer number of 0 or less, which a sale with no account yields, returns null and so
        // fails a credit event.
        if(customer<=0) return null;
        await using var cn=new NpgsqlConnection(_cs); await cn.OpenAsync(ct);
        // The balance is debits minus credits over the account's ledger lines. When the account
        // has no lines, SUM is null and the opening balance is used instead. A missing account
        // gives no row, so the scalar is null.
        await using var c=cn.CreateCommand(); c.CommandText=@"SELECT COALESCE(
         (SELECT SUM(COALESCE(K.MADIN,0))-SUM(COALESCE(K.DAIN,0))
            FROM CHILD_KAID K WHERE K.HISAB_NO=T.T_NO),
         COALESCE(T.OPENBALANCE,0))
  FROM TYPE_ACCOUNT T
 WHERE T.T_NO=:C AND T.TYPE_NO=3"; c.Parameters.Add("C",NpgsqlDbType.Bigint).Value=customer;
        var value=await c.ExecuteScalarAsync(ct);
        return value==null||value is DBNull?null:Convert.ToDecimal(value,System.Globalization.CultureInfo.InvariantCulture);
    }
    private static string Compose(string type,Data d,bool credit,decimal? balance)
    {
        // An amount of 1234.5 becomes "1,234.50 ر.س / SAR".
        string amount=d.Amount.ToString("N2",System.Globalization.CultureInfo.InvariantCulture)+" ر.س / SAR";
        string date=d.Date.ToString("yyyy/MM/dd",System.Globalization.CultureInfo.InvariantCulture);
        string ar=BalanceArabic(balance); string en=BalanceEnglish(balance);
        // Receipt and return captions always include the balance text, which is empty when the
        // balance is null. For sales, the credit caption includes it and the cash caption never
        // does.
        return type switch { "RECEIPT"=>$"عزيزي العميل {d.Name}، تم استلام مبلغ {amount} بموجب سند قبض رقم {d.Number} بتاريخ {date}.{ar} مرفق نسخة السند.\n\nDear customer {d.Name}, payment of {amount} was received under receipt voucher no. {d.Number} on {date}.{en} A copy of the receipt is attached.", "SALE_RETURN"=>$"عزيزي العميل {d.Name}، تم إصدار مرتجع مبيعات رقم {d.Number} بمبلغ {amount} بتاريخ {date}.{ar} مرفق نسخة المرتجع.\n\nDear customer {d.Name}, sales return no. {d.Number} for {amount} was issued on {date}.{en} A copy of the return is attached.", _=>credit?$"عزيزي العميل {d.Name}، تم إصدار فاتورة مبيعات رقم {d.Number} بمبلغ {amount} بتاريخ {date}. نوع البيع: آجل.{ar} مرفق نسخة الفاتورة.\n\nDear customer {d.Name}, credit sales invoice no. {d.Number} for {amount} was issued on {date}.{en} A copy of the invoice is attached.":$"عزيزي العميل {d.Name}، تم إصدار فاتورة مبيعات رقم {d.Number} بمبلغ {amount} بتاريخ {date}. نوع البيع: نقدي. مرفق نسخة الفاتورة.\n\nDear customer {d.Name}, cash sales invoice no. {d.Number} for {amount} was issued on {date}. A copy of the invoice is attached." };
    }
    /// <summary>
    /// Zero or positive means the customer owes; a negative value is shown as its absolute amount
    /// in the customer's favour.
    /// </summary>
    private static string BalanceArabic(decimal? value)=>value is null?"":value>=0?$" الرصيد المتبقي عليكم: {value.Value:N2} ر.س.":$" الرصيد الدائن لصالحكم: {Math.Abs(value.Value):N2} ر.س.";
    private static string BalanceEnglish(decimal? value)=>value is null?"":value>=0?$" Outstanding balance: SAR {value.Value:N2}.":$" Credit balance in your favor: SAR {Math.Abs(value.Value):N2}.";
    private async Task QueueRecipientsAsync(Event e,Data d,string file,string caption,CancellationToken ct,bool includeCustomer=true)
    {
        await using var cn=new NpgsqlConnection(_cs); await cn.OpenAsync(ct);
        // The dictionary is keyed by normalized phone. TryAdd keeps the first role added, so the
        // customer wins over the actor and the actor over management, and each number gets one
        // message.
        var recipients=new Dictionary<string,(string Role,string Text,bool UseMedia)>();
        // Numbers shorter than 10 characters after normalization are skipped.
        var customer=WhatsAppPhoneNumberFormatter.NormalizeRecipient(d.Phone); if(customer.Length>=10) recipients.TryAdd(customer,(includeCustomer?"CUSTOMER":"ALREADY_QUEUED",caption,true));
        await using var q=cn.CreateCommand(); 
        // Returns map to RETURN_CREDIT only for operation type 4, and sales to SALE_CREDIT only
        // for type 2; every other value is treated as cash.
        string rule=e.Type=="RECEIPT"?"RECEIPT":e.Type=="SALE_RETURN"?(d.OperationType==4?"RETURN_CREDIT":"RETURN_CASH"):(d.OperationType==2?"SALE_CREDIT":"SALE_CASH");
        // Only the lowest-id active gateway config is used. Null opt-in and actor flags count as
        // on, the management flag defaults to off, and a missing rule means mode OFF.
        q.CommandText=@"SELECT COALESCE(U.PHONE,''),COALESCE(U.WHATSAPP_OPT_IN,1),COALESCE(G.NOTIFY_ACTOR,1),COALESCE(G.MANAGEMENT_MSISDN,''),COALESCE(G.NOTIFY_MANAGEMENT,0),COALESCE((SELECT R.DELIVERY_MODE FROM WA_NOTIFICATION_RULE R WHERE R.CFG_ID=G.CFG_ID AND R.EVENT_TYPE=:E),'OFF') FROM USERS U CROSS JOIN WA_GATEWAY_CFG G WHERE U.US_NO=:U AND COALESCE(G.IS_ACTIVE,1)=1 ORDER BY G.CFG_ID LIMIT 1";
        q.Parameters.Add("U",NpgsqlDbType.Bigint).Value=e.Actor; q.Parameters.Add("E",NpgsqlDbType.Varchar).Value=rule;
        await using(var r=await q.ExecuteReaderAsync(CommandBehavior.SingleRow,ct))
        {
            if(await r.ReadAsync(ct))
            {
                string internalText=ComposeInternal(e.Type,d,e.Actor);
                var actor=WhatsAppPhoneNumberFormatter.NormalizeRecipient(r.GetString(0)); if(actor.Length>=10&&Convert.ToInt32(r.GetValue(1))!=0&&Convert.ToInt32(r.GetValue(2))!=0) recipients.TryAdd(actor,("ACTOR",internalText,true));
                string mode=r.GetString(5).ToUpperInvariant();
                // Management is notified only when the rule mode is not OFF. It gets the PDF only
                // in mode PDF and a text message otherwise.
                var management=WhatsAppPhoneNumberFormatter.NormalizeRecipient(r.GetString(3)); if(management.Length>=10&&Convert.ToInt32(r.GetValue(4))!=0&&mode!="OFF") recipients.TryAdd(management,("MANAGEMENT",internalText,mode=="PDF"));
            }
        }
        foreach(var item in recipients)
        {
            if(item.Value.Role=="ALREADY_QUEUED") continue;
            // The idempotency key is type, source id and phone. A retried event therefore skips
            // outbox rows it already inserted on an earlier attempt.
            await using var ins=cn.CreateCommand(); ins.CommandText="INSERT INTO WA_OUTBOX(CFG_ID,PHONE_E164,MSG_TYPE,TEXT_BODY,MEDIA_URL,MEDIA_CAPTION,MEDIA_IS_LOCAL,STATUS,CREATED_AT,IDEMPOTENCY_KEY,RECIPIENT_ROLE,SOURCE_TYPE,SOURCE_ID) VALUES(1,:P,:MT,:B,:M,:C,1,'NEW',CURRENT_TIMESTAMP,:K,:R,:T,:I) ON CONFLICT(IDEMPOTENCY_KEY) DO NOTHING";
            // Media rows carry the message as the caption with a null body; text rows carry it as
            // the body with null media and caption.
            ins.Parameters.Add("P",NpgsqlDbType.Varchar).Value=item.Key; ins.Parameters.Add("MT",NpgsqlDbType.Varchar).Value=item.Value.UseMedia?"media":"text"; ins.Parameters.Add("B",NpgsqlDbType.Text).Value=item.Value.UseMedia?DBNull.Value:(item.Value.Role=="CUSTOMER"?caption:item.Value.Text); ins.Parameters.Add("M",NpgsqlDbType.Varchar).Value=item.Value.UseMedia?file:DBNull.Value; ins.Parameters.Add("C",NpgsqlDbType.Text).Value=item.Value.UseMedia?(item.Value.Role=="CUSTOMER"?caption:item.Value.Text):DBNull.Value;
            ins.Parameters.Add("K",NpgsqlDbType.Varchar).Value=$"{e.Type}:{e.SourceId}:{item.Key}"; ins.Parameters.Add("R",NpgsqlDbType.Varchar).Value=item.Value.Role; ins.Parameters.Add("T",NpgsqlDbType.Varchar).Value=e.Type; ins.Parameters.Add("I",NpgsqlDbType.Bigint).Value=e.SourceId;
            await ins.ExecuteNonQueryAsync(ct);
        }
    }
    private static string ComposeInternal(string type,Data d,long actor)
    {
        string label=type=="RECEIPT"?"سند قبض":type=="SALE_RETURN"?"مرتجع مبيعات":"فاتورة مبيعات";
        string englishLabel=type=="RECEIPT"?"receipt voucher":type=="SALE_RETURN"?"sales return":"sales invoice";
        string date=d.Date.ToString("yyyy/MM/dd",System.Globalization.CultureInfo.InvariantCulture);
        return $"تم تنفيذ {label} رقم {d.Number} للعميل {d.Name} بمبلغ {d.Amount:N2} ر.س بتاريخ {date} بواسطة المستخدم رقم {actor}. مرفق نسخة المستند.\n\n{englishLabel} no. {d.Number} was completed for customer {d.Name}, amount SAR {d.Amount:N2}, on {date}, by user no. {actor}. A copy of the document is attached.";
    }
    /// <summary>
    /// Retries 1 wait 5 seconds, 3 wait 20, and 7 or more wait 300.
    /// </summary>
    private static int RetryDelaySeconds(int retries)=>retries switch { <=1=>5, 2=>10, 3=>20, 4=>30, 5=>60, 6=>120, _=>300 };
    private async Task FinishAsync(long id,bool ok,string? error,int retries,int retryDelaySeconds,CancellationToken ct)
    {
        await using var cn=new NpgsqlConnection(_cs); await cn.OpenAsync(ct);
        await using var c=cn.CreateCommand(); c.CommandText="UPDATE WA_OPERATION_EVENT SET STATUS=:S,RETRIES=:R,ERROR_MSG=:E,CLAIMED_AT=NULL,NEXT_ATTEMPT_AT=CASE WHEN :O=1 THEN NULL ELSE CURRENT_TIMESTAMP+(:D*INTERVAL '1 second') END,PROCESSED_AT=CASE WHEN :O=1 THEN CURRENT_TIMESTAMP ELSE NULL END WHERE ID=:I";
        // Once retries reach 12 the status is FAILED. The claim query never selects that status,
        // so the event stops retrying.
        c.Parameters.Add("S",NpgsqlDbType.Varchar).Value=ok?"DONE":retries<12?"RETRY":"FAILED"; c.Parameters.Add("R",NpgsqlDbType.Integer).Value=retries; c.Parameters.Add("E",NpgsqlDbType.Text).Value=error??""; c.Parameters.Add("O",NpgsqlDbType.Integer).Value=ok?1:0; c.Parameters.Add("D",NpgsqlDbType.Integer).Value=retryDelaySeconds; c.Parameters.Add("I",NpgsqlDbType.Bigint).Value=id; await c.ExecuteNonQueryAsync(ct);
    }
    private sealed record Event(long Id,string Type,long SourceId,long Actor,bool IsCredit,int Retries);
    private sealed record Data(long CustomerNo,string Name,string Phone,string Number,DateTime Date,decimal Amount,int OperationType);
}
