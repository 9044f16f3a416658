/*
 * Works out who should receive a document over WhatsApp and queues PDF messages for a separate
 * sender by inserting rows into WA_OUTBOX. ResolveAsync reads an account's name, type and phone
 * numbers. The three Send methods build or fetch a PDF, store it through SaveAsync, choose a phone
 * and call QueueAsync, which checks the number, writes the customer row and, when asked, a
 * management copy. Each method opens its own connection; only the configured connection string is
 * shared. Failures surface as HTTP problem results or as InvalidOperationException codes raised by
 * QueueAsync.
 */
using System.Data; using System.Globalization; using Npgsql; using NpgsqlTypes; using DalviVex.Api.Contracts;

namespace DalviVex.Api.Data;
public sealed class AccountStatementWhatsAppService(Microsoft.Extensions.Configuration.IConfiguration configuration)
{
    private readonly string _connectionString=configuration["PostgreSQL:ConnectionString"] ?? throw new InvalidOperationException("Oracle connection string is not configured.");

    /// <summary>
    /// Turns one account number into a display name, a role label and a phone. The one-row
    /// subselect X keeps a row even for an unknown account: the name then falls back to the number
    /// as text and the type to 0.
    /// </summary>
    public async Task<AccountStatementWhatsAppRecipient> ResolveAsync(long accountNo,string defaultPhone,CancellationToken ct)
    {
        await using var cn=new NpgsqlConnection(_connectionString); await cn.OpenAsync(ct);
        await using var c=cn.CreateCommand(); c.CommandText="SELECT COALESCE(A.ACC_NAME,COALESCE(T.T_NAME,TO_CHAR(:N))),\r\n       COALESCE(T.TYPE_NO,0), NULLIF(TRIM(T.JAWAL),''), NULLIF(TRIM(T.PHONE),'')\r\n  FROM (SELECT :N ACC_NO FROM DUAL) X\n  LEFT JOIN ACC_TREE A ON A.ACC_NO=X.ACC_NO\n  LEFT JOIN TYPE_ACCOUNT T ON T.T_NO=X.ACC_NO AND T.TYPE_NO IN(2,3)";
        c.Parameters.Add("N",NpgsqlDbType.Bigint).Value=accountNo;
        // Because X always yields one row whatever the joins find, the result of ReadAsync is not
        // checked.
        await using var r=await c.ExecuteReaderAsync(CommandBehavior.SingleRow,ct); await r.ReadAsync(ct);
        var type=r.IsDBNull(1)?0:Convert.ToInt32(r.GetValue(1).ToString());
        var accountCell=r.IsDBNull(2)?"":r.GetValue(2).ToString()?.Trim() ?? "";
        // JAWAL takes priority; PHONE is tried only when JAWAL is null or normalises to blank.
        var phone=WhatsAppPhoneNumberFormatter.NormalizeRecipient(accountCell);
        if(string.IsNullOrWhiteSpace(phone)&&!r.IsDBNull(3)) phone=WhatsAppPhoneNumberFormatter.NormalizeRecipient(r.GetValue(3).ToString());
        // The default phone replaces the account's own when the type is not 2 or 3, or when no
        // usable number was found. For example, type 2 with a valid JAWAL keeps that number with
        // usedDefault false, while type 0 always takes the default.
        var usedDefault=!(type is 2 or 3)||string.IsNullOrWhiteSpace(phone); var resolved=usedDefault?WhatsAppPhoneNumberFormatter.NormalizeRecipient(defaultPhone):phone;
        // Type 3 gets the customer label, type 2 the supplier label, and every other type the
        // general-account label.
        return new(accountNo,r.GetValue(0).ToString()!,type==3?"عميل":type==2?"مورد":"حساب عام",resolved,usedDefault);
    }
    public async Task QueueAsync(string phone,string filePath,string caption,CancellationToken ct,long? actorUserNo=null,string? managementEventType=null,string? sourceKey=null)
    {
        // The number is normalised again so callers can pass raw input; one that normalises to
        // blank is rejected before any database work.
        phone=WhatsAppPhoneNumberFormatter.NormalizeRecipient(phone); if(string.IsNullOrWhiteSpace(phone)) throw new InvalidOperationException("WHATSAPP_RECIPIENT_PHONE_INVALID");
        await using var cn=new NpgsqlConnection(_connectionString); await cn.OpenAsync(ct);
        // INSERT…SELECT takes the highest CFG_ID among active gateway configs, with a null
        // IS_ACTIVE counted as active. When no config qualifies, no row is inserted.
        await using var c=cn.CreateCommand(); c.CommandText="INSERT INTO WA_OUTBOX(CFG_ID,PHONE_E164,MSG_TYPE,TEXT_BODY,MEDIA_URL,MEDIA_CAPTION,MEDIA_IS_LOCAL,STATUS,CREATED_AT,IDEMPOTENCY_KEY,RECIPIENT_ROLE,SOURCE_TYPE) SELECT G.CFG_ID,:P,'media',NULL,:M,:C,1,'NEW',CURRENT_TIMESTAMP,:K,'CUSTOMER',:T FROM WA_GATEWAY_CFG G WHERE COALESCE(G.IS_ACTIVE,1)=1 ORDER BY G.CFG_ID DESC LIMIT 1 ON CONFLICT(IDEMPOTENCY_KEY) DO NOTHING";
        c.Parameters.Add("P",NpgsqlDbType.Varchar).Value=phone;
        c.Parameters.Add("M",NpgsqlDbType.Varchar).Value=filePath;
        c.Parameters.Add("C",NpgsqlDbType.Varchar).Value=caption;
        // The customer row gets a null idempotency key.
        c.Parameters.Add("K",NpgsqlDbType.Varchar).Value=DBNull.Value;
        c.Parameters.Add("T",NpgsqlDbType.Varchar).Value=managementEventType??"ACCOUNT_STATEMENT";
        var inserted=await c.ExecuteNonQueryAsync(ct);
        // Zero affected rows means no active gateway config, which is reported by this error code.
        if(inserted!=1) throw new InvalidOperationException("WHATSAPP_GATEWAY_NOT_ACTIVE");
        // The management copy needs both an actor and an event type. The voucher and cash-movement
        // calls pass no actor, so they queue only the customer row.
        if(actorUserNo.HasValue&&!string.IsNullOrWhiteSpace(managementEventType))
        {
            await using var management=cn.CreateCommand();
            // The rule's DELIVERY_MODE decides the shape: PDF sends the file with the caption, and
            // TEXT sends the caption as the text body. The gateway also needs NOTIFY_MANAGEMENT=1
            // and a non-blank MANAGEMENT_MSISDN. When no rule matches, nothing is inserted and no
            // error is raised.
            management.CommandText="INSERT INTO WA_OUTBOX(CFG_ID,PHONE_E164,MSG_TYPE,TEXT_BODY,MEDIA_URL,MEDIA_CAPTION,MEDIA_IS_LOCAL,STATUS,CREATED_AT,IDEMPOTENCY_KEY,RECIPIENT_ROLE,SOURCE_TYPE)\nSELECT G.CFG_ID,G.MANAGEMENT_MSISDN,\n       CASE R.DELIVERY_MODE WHEN 'PDF' THEN 'media' ELSE 'text' END,\n       CASE R.DELIVERY_MODE WHEN 'TEXT' THEN :C ELSE NULL END,\n       CASE R.DELIVERY_MODE WHEN 'PDF' THEN :M ELSE NULL END,\n       CASE R.DELIVERY_MODE WHEN 'PDF' THEN :C ELSE NULL END,\n       1,'NEW',CURRENT_TIMESTAMP,:K,'MANAGEMENT',:T\n  FROM WA_GATEWAY_CFG G JOIN WA_NOTIFICATION_RULE R ON R.CFG_ID=G.CFG_ID AND R.EVENT_TYPE=:T\n WHERE COALESCE(G.IS_ACTIVE,1)=1 AND COALESCE(G.NOTIFY_MANAGEMENT,0)=1\n   AND R.DELIVERY_MODE IN('TEXT','PDF') AND NULLIF(TRIM(G.MANAGEMENT_MSISDN),'') IS NOT NULL\n ORDER BY G.CFG_ID DESC LIMIT 1\nON CONFLICT(IDEMPOTENCY_KEY) DO NOTHING";
            management.Parameters.Add("C",NpgsqlDbType.Text).Value=caption;
            management.Parameters.Add("M",NpgsqlDbType.Varchar).Value=filePath;
            // The key has the form EVENT:sourceKey:MANAGEMENT, for example
            // ACCOUNT_STATEMENT:<account>:<period>:MANAGEMENT, so the conflict clause skips a
            // second management copy for the same source.
            management.Parameters.Add("K",NpgsqlDbType.Varchar).Value=managementEventType+":"+sourceKey+":MANAGEMENT";
            management.Parameters.Add("T",NpgsqlDbType.Varchar).Value=managementEventType;
            await management.ExecuteNonQueryAsync(ct);
        }
    }
    // The voucher route of src/DalviVex.Api/Program.FirstSetupStart.Left.cs (a start left out of the build), moved here.
    public async Task<IResult> SendVoucherPdfAsync(long userNo,IOracleSalesGateway gateway,ReceiptPdfService pdf,long voucherNo,CancellationToken ct)
    {
        // A voucher that is not returned for this user yields 404.
        var voucher=await gateway.GetAccountingVoucherForActionAsync(userNo,voucherNo,ct);
        if(voucher is null) return Results.NotFound();
        var settings=await gateway.GetWhatsAppSettingsAsync(ct);
        // The disabled and incomplete-setup checks both return 409 before any PDF is built.
        if(!settings.Enabled) return Results.Problem("إرسال واتساب غير مفعّل في إعدادات النظام.",statusCode:StatusCodes.Status409Conflict);
        if(!settings.PasswordConfigured) return Results.Problem("إعداد ربط واتساب غير مكتمل.",statusCode:StatusCodes.Status409Conflict);
        // For a receipt (type 1) the counterparty is the credit account; for any other type it is
        // the debit account.
        var counterpartyAccount=voucher.VoucherType==1?voucher.CreditAccountNo:voucher.DebitAccountNo;
        var recipient=await ResolveAsync(counterpartyAccount,settings.DefaultRecipientPhone,ct);
        // The phone is blank only when neither the account nor the institution default gives a
        // valid number.
        if(string.IsNullOrWhiteSpace(recipient.Phone)) return Results.Problem("لا يوجد رقم صالح للعميل أو المورد ولا رقم افتراضي للمؤسسة.",statusCode:StatusCodes.Status400BadRequest);
        var generated=await pdf.GenerateAsync(voucherNo,ct);
        // A path is looked up only when generation reports success.
        var pdfPath=generated?pdf.GetExistingPath(voucherNo):null;
        if(pdfPath is null) return Results.Problem("تعذر إنشاء ملف PDF؛ لم يُرسل السند.",statusCode:StatusCodes.Status500InternalServerError);
        var kind=voucher.VoucherType==1?"سند قبض":"سند صرف";
        await QueueAsync(recipient.Phone,pdfPath,$"{kind} رقم {voucher.SerialNo} — {voucher.Amount:0.00} ر.س",ct,managementEventType:voucher.VoucherType==1?"RECEIPT":"PAYMENT");
        // pdfPath in the response is an API route for the document, not the file path on disk.
        return Results.Ok(new{sent=true,phone=recipient.Phone,usedInstitution=recipient.UsedInstitutionFallback,pdfPath=$"/api/accounting/vouchers/{voucherNo}/document.pdf?userNo={userNo}"});
    }
    // The statement as a PDF to request.Phone, or to the account's own number (the institution's default when it has none).
    public async Task<IResult> SendAsync(IOracleSalesGateway gateway,TabularExportService export,Microsoft.Extensions.Configuration.IConfiguration configuration,AccountStatementWhatsAppRequest request,CancellationToken ct)
    {
        var s=await gateway.GetAccountStatementAsync(request.UserNo,request.AccountNo,request.From,request.To,request.ActivityNo,ct);
        // An explicit request phone wins. Otherwise ResolveAsync picks the account's number or the
        // default, and the settings are fetched only in that branch.
        var phone=string.IsNullOrWhiteSpace(request.Phone)?(await ResolveAsync(request.AccountNo,(await gateway.GetWhatsAppSettingsAsync(ct)).DefaultRecipientPhone,ct)).Phone:request.Phone;
        var period=$"{request.From.ToString("yyyy/MM/dd",CultureInfo.InvariantCulture)} - {request.To.ToString("yyyy/MM/dd",CultureInfo.InvariantCulture)}";
        // Every row has six cells that match the six headers. The opening-balance row is placed
        // first and the totals row last.
        var rows=s.Rows.Select(x=>(IReadOnlyList<object?>)new object?[]{x.Date.ToString("yyyy/MM/dd",CultureInfo.InvariantCulture),x.SourceTitle,x.Notes,x.Debit,x.Credit,x.Balance})
            .Prepend(["","رصيد سابق","",s.OpeningDebit,s.OpeningCredit,s.OpeningBalance]).Append(["","الإجمالي","",s.TotalDebit,s.TotalCredit,s.ClosingBalance]).ToList();
        var pdf=await export.PdfAsync($"كشف حساب {s.AccountName} ({s.AccountNo}) {period}",["التاريخ","المستند","البيان","مدين","دائن","الرصيد"],rows,ct);
        var path=await SaveAsync(configuration,"account-statements",$"{request.AccountNo}-{Guid.NewGuid():N}.pdf",pdf,ct);
        // The actor and the account:period source key make the management copy eligible and stop
        // it from being queued twice for the same statement.
        await QueueAsync(phone,path,$"كشف حساب {s.AccountName} للفترة {period} — الرصيد {s.ClosingBalance:0.00} ر.س",ct,request.UserNo,"ACCOUNT_STATEMENT",$"{request.AccountNo}:{period}");
        // The returned phone is normalised the same way QueueAsync normalised the queued one.
        return Results.Ok(new{sent=true,phone=WhatsAppPhoneNumberFormatter.NormalizeRecipient(phone)});
    }
    public async Task<IResult> SendCashMovementAsync(IOracleSalesGateway gateway,CashMovementPdfService documents,Microsoft.Extensions.Configuration.IConfiguration configuration,CashMovementWhatsAppRequest request,CancellationToken ct)
    {
        var report=await gateway.GetCashMovementAsync(request.UserNo,request.From,request.To,request.WarehouseNo,request.SelectedUserNo,ct);
        var pdf=await documents.GenerateAsync(report,(await gateway.GetCompanySettingsAsync(ct))!,request.From,request.To,request.WarehouseName??"",request.UserName??"",request.PaperSize??"",ct);
        // Unlike the statement, no account is resolved here; a blank request phone goes straight
        // to the institution default.
        var phone=string.IsNullOrWhiteSpace(request.Phone)?(await gateway.GetWhatsAppSettingsAsync(ct)).DefaultRecipientPhone:request.Phone;
        var path=await SaveAsync(configuration,"cash-movement",$"{request.UserNo}-{Guid.NewGuid():N}.pdf",pdf,ct);
        await QueueAsync(phone,path,$"حركة الصندوق {request.From.ToString("yyyy/MM/dd",CultureInfo.InvariantCulture)} - {request.To.ToString("yyyy/MM/dd",CultureInfo.InvariantCulture)}",ct);
        return Results.Ok(new{sent=true,phone=WhatsAppPhoneNumberFormatter.NormalizeRecipient(phone)});
    }
    // A PDF kept under Reports:OutputDirectory/<folder>, for the WhatsApp queue to send.
    internal static async Task<string> SaveAsync(Microsoft.Extensions.Configuration.IConfiguration configuration,string folder,string name,byte[] pdf,CancellationToken ct)
    {
        // GetFullPath resolves a relative OutputDirectory, or "reports" when it is unset, against
        // the current directory. The callers' Guid file names keep files from overwriting one
        // another.
        var path=Path.Combine(Path.GetFullPath(configuration["Reports:OutputDirectory"]??"reports"),folder,name);
        // Missing folders are created first. The absolute path returned is stored in MEDIA_URL
        // with MEDIA_IS_LOCAL set to 1.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!); await File.WriteAllBytesAsync(path,pdf,ct); return path;
    }
}
