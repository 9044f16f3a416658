/*
 * Runs a ZATCA e-invoice submission queue kept in PostgreSQL. Rows in pritezo.zatca_outbox are
 * claimed into PROCESSING. The sale invoice and its lines are read into a snapshot. The signed
 * XML, hash and QR are written back to pritezo.fwatir_sale, and each outcome moves the outbox row
 * to COMPLETED, RETRY_SCHEDULED, FAILED or back to READY. Every method opens its own connection
 * from the single configured connection string. A shared flag lets the cutoff-schema DDL run only
 * until it first succeeds. Completion and failure write the attempt row and the status changes in
 * one transaction, so either both land or neither does.
 */
using System.Data;
using Npgsql;
using NpgsqlTypes;
namespace DalviVex.Api.Zatca;

public sealed class ZatcaRepository
{
    /// <summary>
    /// Read once in the constructor; every method opens a new connection with it and disposes it
    /// before returning.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// 0 until EnsureSendingCutoffSchemaAsync has run its DDL without throwing, then 1. It is
    /// accessed through Volatile so other threads see the change.
    /// </summary>
    private int _sendingCutoffSchemaReady;
    public ZatcaRepository(Microsoft.Extensions.Configuration.IConfiguration configuration)
        => _connectionString = configuration["PostgreSQL:ConnectionString"] ?? throw new InvalidOperationException("PostgreSQL connection string is not configured.");
    /// <summary>
    /// Adds the columns that ClaimAsync filters on (sending_started_at) and that the previous-hash
    /// lookup orders by (zatca_signed_at). It also resets the lifecycle CHECK to seven statuses.
    /// Drop-before-add and IF NOT EXISTS make a repeated run harmless.
    /// </summary>
    private async Task EnsureSendingCutoffSchemaAsync(NpgsqlConnection cn, CancellationToken ct)
    {
        if (Volatile.Read(ref _sendingCutoffSchemaReady) == 1) return;
        // The flag is set only after the DDL succeeds, so a failed run is tried again on the next
        // call.
        await using var c=cn.CreateCommand();c.CommandText="ALTER TABLE pritezo.zatca_egs_units ADD COLUMN IF NOT EXISTS sending_started_at timestamp with time zone;\nALTER TABLE pritezo.fwatir_sale ADD COLUMN IF NOT EXISTS zatca_signed_at timestamp with time zone;\nALTER TABLE pritezo.zatca_egs_units DROP CONSTRAINT IF EXISTS ck_zatca_egs_lifecycle_status;\nALTER TABLE pritezo.zatca_egs_units ADD CONSTRAINT ck_zatca_egs_lifecycle_status\n  CHECK (lifecycle_status IN ('DRAFT','READY','ACTIVE','PAUSED','REVOCATION_REQUIRED','RETIRED','TRANSFERRED'));";await c.ExecuteNonQueryAsync(ct);Volatile.Write(ref _sendingCutoffSchemaReady,1);
    }
    /// <summary>
    /// Claims up to batchSize due outbox rows, or only the one for invoiceNo when it is given. It
    /// returns them as queue items that are already marked PROCESSING for this worker.
    /// </summary>
    public async Task<IReadOnlyList<ZatcaQueueItem>> ClaimAsync(string worker,int batchSize,CancellationToken ct,long? invoiceNo=null)
    {
        // The FOR UPDATE SKIP LOCKED row locks in the query last until the commit below, so
        // concurrent claimers skip each other's rows instead of waiting.
        await using var cn=new NpgsqlConnection(_connectionString);await cn.OpenAsync(ct);await EnsureSendingCutoffSchemaAsync(cn,ct);await using var tx=await cn.BeginTransactionAsync(IsolationLevel.ReadCommitted,ct);
        var result=new List<ZatcaQueueItem>();await using var cmd=cn.CreateCommand();cmd.Transaction=tx;
        // For each outbox row, the claim CTE picks one EGS unit that is not RETIRED or
        // TRANSFERRED. A unit matching the sale's act_no beats a generic one (activity_no null or
        // 0); after that come the latest updated_at, then the highest id. A row qualifies when it
        // is READY or RETRY_SCHEDULED and due, or PROCESSING with a lock older than five minutes.
        // The unit's sending_started_at must be set, and both the outbox row and the sale time
        // (read as Riyadh local time) must be on or after it. The unit also needs an active,
        // unrevoked, unexpired PRODUCTION certificate.
        cmd.CommandText="WITH claim AS MATERIALIZED (\n  SELECT o.id,e.environment\n    FROM pritezo.zatca_outbox o\n    JOIN pritezo.fwatir_sale f ON f.fs_no=o.invoice_no\n    JOIN LATERAL (\n      SELECT x.* FROM pritezo.zatca_egs_units x\n       WHERE COALESCE(x.lifecycle_status,'DRAFT') NOT IN ('RETIRED','TRANSFERRED')\n         AND (x.activity_no=f.act_no OR x.activity_no IS NULL OR x.activity_no=0)\n       ORDER BY CASE WHEN x.activity_no=f.act_no THEN 0 ELSE 1 END,x.updated_at DESC,x.id DESC\n       LIMIT 1\n    ) e ON true\n   WHERE (o.status IN ('READY','RETRY_SCHEDULED') AND o.next_attempt_at<=now()\n          OR (o.status='PROCESSING' AND COALESCE(o.locked_at,o.updated_at,o.created_at)<now()-interval '5 minutes'))\n     AND (@invoice_no IS NULL OR o.invoice_no=@invoice_no)\n     AND e.sending_started_at IS NOT NULL AND o.created_at>=e.sending_started_at\n     AND (f.fs_datetime AT TIME ZONE 'Asia/Riyadh')>=e.sending_started_at\n     AND EXISTS(SELECT 1 FROM pritezo.zatca_certificates z\n                  WHERE z.egs_unit_id=e.id AND z.certificate_kind='PRODUCTION'\n                    AND z.is_active AND z.revoked_at IS NULL AND z.valid_to>now())\n     AND (NULLIF(f.zatca_qr_base64,'') IS NULL OR (e.enabled AND e.auto_send))\n   ORDER BY o.id FOR UPDATE OF o SKIP LOCKED LIMIT @limit\n), stamp AS (\n  UPDATE pritezo.fwatir_sale f\n     SET zatca_environment=c.environment\n    FROM pritezo.zatca_outbox q,claim c\n   WHERE q.id=c.id AND f.fs_no=q.invoice_no\n   RETURNING f.fs_no\n)\nUPDATE pritezo.zatca_outbox o SET status='PROCESSING',locked_at=now(),locked_by=@worker,\n       attempts=o.attempts+1,updated_at=now()\n  FROM claim c,pritezo.fwatir_sale f,stamp s\n WHERE o.id=c.id AND f.fs_no=o.invoice_no AND s.fs_no=f.fs_no\nRETURNING o.id,o.invoice_no,o.invoice_uuid,o.document_type,o.submission_type,o.attempts,\n          c.environment";
        // Clamp keeps the LIMIT between 1 and 100: a batchSize of 0 claims at most one row, and
        // 500 claims at most 100.
        cmd.Parameters.AddWithValue("limit",NpgsqlDbType.Integer,Math.Clamp(batchSize,1,100));cmd.Parameters.AddWithValue("worker",NpgsqlDbType.Varchar,worker);
        // A null invoiceNo becomes DBNull, so "@invoice_no IS NULL" turns the filter off. A value
        // narrows the claim to that invoice, which must still meet every other condition.
        cmd.Parameters.AddWithValue("invoice_no",NpgsqlDbType.Bigint,(object?)invoiceNo??DBNull.Value);
        // A sale that already carries a QR is claimed only when its unit is enabled and auto_send.
        // The stamp CTE writes the chosen environment onto each sale. The final UPDATE joins
        // stamp, so a row comes back only when its sale was stamped. MATERIALIZED makes both
        // updates act on the same locked set.
        await using var reader=await cmd.ExecuteReaderAsync(ct);
        while(await reader.ReadAsync(ct))result.Add(new ZatcaQueueItem(reader.GetInt64(0),Convert.ToInt64(reader.GetValue(1),System.Globalization.CultureInfo.InvariantCulture),reader.GetGuid(2),reader.GetString(3),reader.GetString(4),reader.GetInt32(5),reader.GetString(6)));
        // After the commit the rows stay PROCESSING with locked_at set. Other workers skip them
        // until that stamp is five minutes old.
        await reader.CloseAsync();await tx.CommitAsync(ct);return result;
    }

    /// <summary>
    /// Builds the invoice snapshot used for signing. It reads the header, the previous invoice hash
    /// and the lines. It validates the seller, stores a buyer warning, and shifts header rounding
    /// differences onto one line.
    /// </summary>
    public async Task<ZatcaInvoiceSnapshot> LoadSnapshotAsync(ZatcaQueueItem item,CancellationToken ct)
    {
        await using var cn=new NpgsqlConnection(_connectionString);
        await cn.OpenAsync(ct);
        await using(var alter=cn.CreateCommand())
        {
            // Adds the item exemption columns that the line query reads and the warning column
            // written below. Unlike the cutoff DDL, this runs on every call.
            alter.CommandText="ALTER TABLE pritezo.items ADD COLUMN IF NOT EXISTS zatca_tax_category varchar(1);\nALTER TABLE pritezo.items ADD COLUMN IF NOT EXISTS zatca_exemption_reason_code varchar(40);\nALTER TABLE pritezo.items ADD COLUMN IF NOT EXISTS zatca_exemption_reason varchar(500);\nALTER TABLE pritezo.fwatir_sale ADD COLUMN IF NOT EXISTS zatca_local_warning text;";
            await alter.ExecuteNonQueryAsync(ct);
        }
        await using var cmd=cn.CreateCommand();
        // Text fields are trimmed, and blanks fall through to the next source, ending at ''. The
        // issue time is zatca_issue_at, else fs_datetime read as Riyadh time, else now(). The
        // seller row is any one ad_report row for the activity. The buyer name falls back to the
        // account name, then to a fixed literal. Only type_op 1 to 4, and f_delete 1 or null, are
        // loaded.
        cmd.CommandText="SELECT f.fs_no,COALESCE(f.p_no,f.fs_no::text),f.type_op,\n       COALESCE(f.zatca_issue_at,f.fs_datetime AT TIME ZONE 'Asia/Riyadh',now()),\n       COALESCE(NULLIF(TRIM(a.re_arabic),''),NULLIF(TRIM(a.re_english),''),''),\n       COALESCE(NULLIF(TRIM(a.vat_no),''),''),COALESCE(NULLIF(TRIM(a.sejel_co),''),NULLIF(TRIM(a.idno),''),''),\n       COALESCE(NULLIF(TRIM(a.streat),''),''),COALESCE(NULLIF(TRIM(a.city),''),''),COALESCE(NULLIF(TRIM(a.zone),''),''),\n       COALESCE(NULLIF(TRIM(a.postal),''),''),COALESCE(NULLIF(TRIM(a.building),''),NULLIF(TRIM(a.bld_no),''),''),\n       COALESCE(f.cust_name,COALESCE(t.t_name,'عميل نقدي')),COALESCE(f.vatid,''),\n       COALESCE(NULLIF(TRIM(t.street),''),NULLIF(TRIM(f.addr),''),''),\n       COALESCE(t.city,''),COALESCE(t.zone,''),COALESCE(t.postcode,''),COALESCE(t.building,''),\n       COALESCE(f.discount,0),\n       COALESCE(f.amount,0),COALESCE(f.nettax,0),f.ref_back\n  FROM pritezo.fwatir_sale f\n  LEFT JOIN LATERAL (SELECT * FROM pritezo.ad_report a WHERE a.act_no=f.act_no LIMIT 1) a ON true\n  LEFT JOIN pritezo.type_account t ON t.t_no=f.t_no\n WHERE f.fs_no=@invoice AND f.type_op IN(1,2,3,4) AND COALESCE(f.f_delete,1)=1";
        cmd.Parameters.AddWithValue("invoice",NpgsqlDbType.Bigint,item.InvoiceNo);
        await using var r=await cmd.ExecuteReaderAsync(CommandBehavior.SingleRow,ct);
        // A sale that is absent, deleted or of another type_op stops the snapshot with this code.
        if(!await r.ReadAsync(ct))throw new InvalidOperationException("ZATCA_INVOICE_NOT_FOUND");
        // ref_back is the only column read that may be NULL; every other text column is COALESCEd,
        // so GetString never meets a NULL.
        var invoiceNo=Convert.ToInt64(r.GetValue(0),System.Globalization.CultureInfo.InvariantCulture);var p=r.GetString(1);var type=Convert.ToInt32(r.GetValue(2),System.Globalization.CultureInfo.InvariantCulture);var issue=r.GetFieldValue<DateTimeOffset>(3);var seller=r.GetString(4);var vat=r.GetString(5);var crn=r.GetString(6);var sellerStreet=r.GetString(7);var sellerCity=r.GetString(8);var sellerDistrict=r.GetString(9);var sellerPostal=r.GetString(10);var sellerBuilding=r.GetString(11);var buyerName=r.GetString(12);var buyerVat=r.GetString(13);var buildingStreet=r.GetString(14);var city=r.GetString(15);var district=r.GetString(16);var postal=r.GetString(17);var buildingNo=r.GetString(18);var header=r.GetDecimal(19);var net=r.GetDecimal(20);var tax=r.GetDecimal(21);var originalInvoiceNo=r.IsDBNull(22)?(long?)null:Convert.ToInt64(r.GetValue(22),System.Globalization.CultureInfo.InvariantCulture);
        // The reader must be closed before this connection can run the next command.
        await r.CloseAsync();
        string? previousHash;
        await using(var previous=cn.CreateCommand())
        {
            // The hash of the invoice signed before this one (ZATCA's PIH); the first invoice has none.
            previous.CommandText="SELECT zatca_invoice_hash FROM pritezo.fwatir_sale WHERE fs_no<>@invoice AND NULLIF(zatca_invoice_hash,'') IS NOT NULL ORDER BY zatca_signed_at DESC NULLS LAST,fs_no DESC LIMIT 1";
            previous.Parameters.AddWithValue("invoice",NpgsqlDbType.Bigint,invoiceNo);
            // The lookup takes the most recently signed other invoice; rows without
            // zatca_signed_at sort last, and ties go to the highest fs_no. When no row is found,
            // the result is null.
            previousHash=await previous.ExecuteScalarAsync(ct) as string;
        }
        // Throws before anything is written when the seller name is blank, the VAT is not 15
        // digits, the reference is blank or a total is negative.
        ValidateHeader(seller,vat,p,net,tax);
        // A malformed buyer VAT throws here. Missing address parts only produce warning text.
        var warning=BuyerWarning(buyerName,buyerVat,buildingStreet,city,district,postal,buildingNo);
        await using(var warn=cn.CreateCommand())
        {
            warn.CommandText="UPDATE pritezo.fwatir_sale SET zatca_local_warning=@warning WHERE fs_no=@invoice";
            // An empty warning is stored as NULL, which clears an earlier warning once the buyer
            // data is complete. This update commits at once, even if the line checks below throw.
            warn.Parameters.AddWithValue("warning",NpgsqlDbType.Text,string.IsNullOrWhiteSpace(warning)?DBNull.Value:warning);
            warn.Parameters.AddWithValue("invoice",NpgsqlDbType.Bigint,invoiceNo);
            await warn.ExecuteNonQueryAsync(ct);
        }
        bool jewelry;
        await using(var probe=cn.CreateCommand())
        {
            // to_regclass yields NULL for a missing table, so jewelry is true only when
            // pritezo.jewelry_sale_lines exists.
            probe.CommandText="SELECT to_regclass('pritezo.jewelry_sale_lines') IS NOT NULL";
            jewelry=(bool)(await probe.ExecuteScalarAsync(ct) ?? false);
        }
        bool extended=false;bool stoneGrams=false;
        if(jewelry)
        {
            await using var columns=cn.CreateCommand();
            columns.CommandText="SELECT COUNT(*) FROM information_schema.columns WHERE table_schema='pritezo' AND table_name='jewelry_sale_lines' AND column_name IN ('metal_type','stone_certificate')";
            // The extended details are used only when both metal_type and stone_certificate exist,
            // which gives a count of 2.
            extended=Convert.ToInt32(await columns.ExecuteScalarAsync(ct),System.Globalization.CultureInfo.InvariantCulture)==2;
            columns.CommandText="SELECT COUNT(*) FROM information_schema.columns WHERE table_schema='pritezo' AND table_name='jewelry_sale_lines' AND column_name='stone_weight_grams'";
            stoneGrams=Convert.ToInt32(await columns.ExecuteScalarAsync(ct),System.Globalization.CultureInfo.InvariantCulture)==1;
        }
        // With the jewelry table, a line whose jewelry row has a karat gets its name plus karat,
        // pieces and weight with three decimals; for example, 12.5 becomes 12.500. Lines without a
        // karat or a jewelry row keep the plain name.
        string title=jewelry?"CASE WHEN j.karat IS NULL THEN COALESCE(d.it_name,'') ELSE COALESCE(d.it_name,'')||' — عيار '||j.karat||' — '||j.pieces||' قطعة — '||trim(to_char(j.weight_grams,'FM9999999990.000'))||' جرام' END":"COALESCE(d.it_name,'')";
        // Appends " — " and the non-empty details. CONCAT_WS skips NULLs, and the outer NULLIF
        // drops the suffix when nothing remains. The stone_weight_grams term is spliced in only
        // when that column exists, so the SQL never names a missing column.
        if(extended)
            title=$"({title})||COALESCE(' — '||NULLIF(CONCAT_WS('، ',NULLIF(j.metal_type,''),NULLIF(j.item_condition,''),NULLIF(j.maker_mark,''),CASE WHEN j.other_weight_grams>0 THEN 'وزن غير المعدن '||j.other_weight_grams||' جم' END,CASE WHEN NULLIF(j.stone_name,'') IS NOT NULL THEN 'الحجر '||j.stone_name||' '||COALESCE(j.stone_kind,'') END,CASE WHEN j.stone_weight_carats>0 THEN 'وزن الحجر التاريخي '||j.stone_weight_carats||' قيراط' END,{(stoneGrams?"CASE WHEN j.stone_weight_grams>0 THEN 'وزن الحجر '||j.stone_weight_grams||' جم' END,":string.Empty)}NULLIF(j.stone_color,''),NULLIF(j.stone_cut,''),NULLIF(j.stone_clarity,''),NULLIF(j.stone_defects,''),NULLIF(j.stone_certificate,'')),''),'')";
        var item_props=title;
        // Pairs each sale line with its jewelry row by line number, using 0 when m is null.
        // Without the table the join is empty text, and the title does not refer to j either.
        var item_join=jewelry?"LEFT JOIN pritezo.jewelry_sale_lines j ON j.sale_no=d.fs_no AND j.line_no=COALESCE(d.m,0)":string.Empty;
        var lines=new List<ZatcaInvoiceLine>();
        await using var l=cn.CreateCommand();
        // The line discount is made tax-exclusive as discount_line × 100 / (100 + rate). For
        // example, price 100, qty 2, discount_line 23 and rate 15 give a discount of 20, a net of
        // 180 and a tax of 27. A zero rate gives category Z with default exemption text, and any
        // other rate gives S with empty codes.
        l.CommandText=$"SELECT row_number() OVER(ORDER BY COALESCE(d.m,0),d.it_no),d.it_no,\n       {item_props},\n       COALESCE(d.total,0),\n       COALESCE(d.cost_befor,0),\n       round(COALESCE(d.discount_line,0)*100/(100+COALESCE(d.texpercent,0)),2),\n       COALESCE(d.texpercent,0),\n       round((COALESCE(d.cost_befor,0)*COALESCE(d.total,0)-COALESCE(d.discount_line,0)*100/(100+COALESCE(d.texpercent,0)))*COALESCE(d.texpercent,0)/100,2),\n       round(COALESCE(d.cost_befor,0)*COALESCE(d.total,0)-COALESCE(d.discount_line,0)*100/(100+COALESCE(d.texpercent,0)),2),\n       CASE WHEN COALESCE(d.texpercent,0)=0 THEN 'Z' ELSE 'S' END,\n       CASE WHEN COALESCE(d.texpercent,0)=0 THEN COALESCE(NULLIF(i.zatca_exemption_reason_code,''),'VATEX-SA-32') ELSE '' END,\n       CASE WHEN COALESCE(d.texpercent,0)=0 THEN COALESCE(NULLIF(i.zatca_exemption_reason,''),'Export of goods') ELSE '' END\n  FROM pritezo.tafasil_sale d LEFT JOIN pritezo.items i ON i.it_no=d.it_no\n  {item_join}\n WHERE d.fs_no=@invoice ORDER BY COALESCE(d.m,0),d.it_no";
        // This is the same invoice number as in the header, since that row matched fs_no =
        // item.InvoiceNo.
        l.Parameters.AddWithValue("invoice",NpgsqlDbType.Bigint,item.InvoiceNo);
        await using var rl=await l.ExecuteReaderAsync(ct);
        while(await rl.ReadAsync(ct))
        {
            var lineNet=rl.GetDecimal(8);
            var lineTax=rl.GetDecimal(7);
            // LineGross is net plus tax. The category is trimmed and upper-cased, and the
            // exemption code and reason are trimmed.
            lines.Add(new ZatcaInvoiceLine(rl.GetInt32(0),Convert.ToInt64(rl.GetValue(1),System.Globalization.CultureInfo.InvariantCulture),rl.GetString(2),rl.GetDecimal(3),rl.GetDecimal(4),rl.GetDecimal(5),rl.GetDecimal(6),lineTax,lineNet,lineNet+lineTax,rl.GetString(9).Trim().ToUpperInvariant(),rl.GetString(10).Trim(),rl.GetString(11).Trim()));
        }
        if(lines.Count==0)throw new InvalidOperationException("ZATCA_INVOICE_HAS_NO_LINES");
        // Any rounding difference against the header totals is carried by the largest taxable line.
        var anchorIndex=lines.Select((line,index)=>(line,index)).OrderByDescending(x=>x.line.TaxPercent>0).ThenByDescending(x=>x.line.LineNet).First().index;
        var anchor=lines[anchorIndex];
        // For example, a header net of 180.01 against line nets summing to 180.00 moves the anchor
        // net up by 0.01; tax is handled the same way.
        var anchorNet=anchor.LineNet+(net-lines.Sum(x=>x.LineNet));
        var anchorTax=anchor.TaxAmount+(tax-lines.Sum(x=>x.TaxAmount));
        // The unit price is re-derived so that quantity × price − discount equals the new net.
        // With net 180.01, discount 20 and qty 2 it becomes 100.005. A zero quantity keeps the old
        // price so there is no division by zero.
        var anchorPrice=anchor.Quantity==0?anchor.UnitPriceBeforeTax:(anchorNet+anchor.Discount)/anchor.Quantity;
        lines[anchorIndex]=anchor with{LineNet=anchorNet,TaxAmount=anchorTax,LineGross=anchorNet+anchorTax,UnitPriceBeforeTax=anchorPrice};
        // The payable total is net plus tax. previousHash stays null when no earlier signed
        // invoice exists.
        return new ZatcaInvoiceSnapshot(invoiceNo,p,item.InvoiceUuid,type,issue,seller,vat,crn,sellerStreet,sellerCity,sellerDistrict,sellerPostal,sellerBuilding,buyerName,buyerVat,buildingStreet,city,district,postal,buildingNo,header,net,tax,net+tax,originalInvoiceNo,lines,previousHash);
    }
    /// <summary>
    /// Records a live submission that succeeded. The attempt row, the accepted sale and the
    /// completed outbox row are written in one transaction.
    /// </summary>
    public async Task CompleteLiveAsync(ZatcaQueueItem item,ZatcaLiveSubmissionResult result,CancellationToken ct)
    {
        await using var cn=new NpgsqlConnection(_connectionString);await cn.OpenAsync(ct);await using var tx=await cn.BeginTransactionAsync(ct);
        // Cleared XML returned by the service is stored when present; otherwise the locally signed
        // XML is kept. The hash and QR always come from the signed document.
        var stored=result.ClearedXml ?? result.Document.Xml;
        await InsertAttemptAsync(cn,tx,item,result.Document,result.ResultStatus,result.HttpStatus,result.ResponseBody,null,ct);
        // Both statements run in one command. The QR goes into zatca_qr_base64 and qrdecode,
        // earlier error fields are cleared and the outbox lock is released.
        await using var cmd=cn.CreateCommand();cmd.Transaction=tx;cmd.CommandText="UPDATE pritezo.fwatir_sale SET zatca_xml=@xml,zatca_invoice_hash=@hash,zatca_qr_base64=@qr,qrdecode=@qr,\n       zatca_status=@status,zatca_submitted_at=now(),zatca_accepted_at=now(),zatca_error_code=NULL,zatca_error_message=NULL,\n       submitted_flag=1,posted_to_tax=1\n WHERE fs_no=@invoice;\nUPDATE pritezo.zatca_outbox SET status='COMPLETED',completed_at=now(),updated_at=now(),locked_at=NULL,locked_by=NULL,last_error_code=NULL,last_error_message=NULL WHERE id=@id;";
        cmd.Parameters.AddWithValue("xml",NpgsqlDbType.Text,stored);cmd.Parameters.AddWithValue("hash",NpgsqlDbType.Varchar,result.Document.HashBase64);cmd.Parameters.AddWithValue("qr",NpgsqlDbType.Text,result.Document.QrBase64);cmd.Parameters.AddWithValue("status",NpgsqlDbType.Varchar,result.ResultStatus);cmd.Parameters.AddWithValue("invoice",NpgsqlDbType.Bigint,item.InvoiceNo);cmd.Parameters.AddWithValue("id",NpgsqlDbType.Bigint,item.OutboxId);
        await cmd.ExecuteNonQueryAsync(ct);await tx.CommitAsync(ct);
    }
    /// <summary>
    /// Returns the signed document already stored for the invoice, or null unless the XML, hash and
    /// QR are all non-empty.
    /// </summary>
    public async Task<ZatcaGeneratedDocument?> LoadSignedAsync(ZatcaQueueItem item,CancellationToken ct)
    {
        await using var cn=new NpgsqlConnection(_connectionString);await cn.OpenAsync(ct);
        await EnsureSendingCutoffSchemaAsync(cn,ct);
        await using var cmd=cn.CreateCommand();cmd.CommandText="SELECT zatca_xml,zatca_invoice_hash,zatca_qr_base64\n  FROM pritezo.fwatir_sale\n WHERE fs_no=@invoice AND NULLIF(zatca_xml,'') IS NOT NULL\n   AND NULLIF(zatca_invoice_hash,'') IS NOT NULL AND NULLIF(zatca_qr_base64,'') IS NOT NULL";cmd.Parameters.AddWithValue("invoice",NpgsqlDbType.Bigint,item.InvoiceNo);
        await using var r=await cmd.ExecuteReaderAsync(CommandBehavior.SingleRow,ct);if(!await r.ReadAsync(ct))return null;return new ZatcaGeneratedDocument(r.GetString(0),r.GetString(1),r.GetString(2));
    }
    /// <summary>
    /// Stores the signed document as SIGNED and stamps zatca_signed_at, which the previous-hash
    /// lookup orders by. The outbox row is left as it is.
    /// </summary>
    public async Task MarkSignedAsync(ZatcaQueueItem item,ZatcaGeneratedDocument document,CancellationToken ct)
    {
        await using var cn=new NpgsqlConnection(_connectionString);await cn.OpenAsync(ct);await EnsureSendingCutoffSchemaAsync(cn,ct);await using var cmd=cn.CreateCommand();cmd.CommandText="UPDATE pritezo.fwatir_sale\n   SET zatca_xml=@xml,zatca_invoice_hash=@hash,zatca_qr_base64=@qr,qrdecode=@qr,\n       zatca_status='SIGNED',zatca_signed_at=now(),\n       zatca_error_code=NULL,zatca_error_message=NULL\n WHERE fs_no=@invoice";cmd.Parameters.AddWithValue("xml",NpgsqlDbType.Text,document.Xml);cmd.Parameters.AddWithValue("hash",NpgsqlDbType.Varchar,document.HashBase64);cmd.Parameters.AddWithValue("qr",NpgsqlDbType.Text,document.QrBase64);cmd.Parameters.AddWithValue("invoice",NpgsqlDbType.Bigint,item.InvoiceNo);await cmd.ExecuteNonQueryAsync(ct);
    }
    // The update route's channel query (?stable=...): the channel it names, or null when it names none; compared normalized.
    public static string? TryParse(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    /// <summary>
    /// Trims and lower-cases with invariant rules, so values differing only in case or outer spaces
    /// compare equal.
    /// </summary>
    public static string Normalize(string value) => value.Trim().ToLowerInvariant();
    /// <summary>
    /// Stamps every enabled unit, whether or not it had anything to claim.
    /// </summary>
    public async Task HeartbeatAsync(CancellationToken ct)
    {
        await using var cn=new NpgsqlConnection(_connectionString);await cn.OpenAsync(ct);await using var c=cn.CreateCommand();
        c.CommandText="UPDATE pritezo.zatca_egs_units SET last_worker_heartbeat=now(),updated_at=now() WHERE enabled";await c.ExecuteNonQueryAsync(ct);
    }
    /// <summary>
    /// A VAT must be exactly 15 characters that char.IsDigit accepts, which includes other Unicode
    /// decimal digits. Zero totals pass.
    /// </summary>
    private static void ValidateHeader(string seller,string vat,string reference,decimal net,decimal tax)
    {
        if(string.IsNullOrWhiteSpace(seller))throw new InvalidOperationException("ZATCA_SELLER_NAME_REQUIRED");
        if(vat.Length!=15 || !vat.All(char.IsDigit))throw new InvalidOperationException("ZATCA_SELLER_VAT_INVALID");
        if(string.IsNullOrWhiteSpace(reference))throw new InvalidOperationException("ZATCA_INVOICE_REFERENCE_REQUIRED");
        if(net<0 || tax<0)throw new InvalidOperationException("ZATCA_TOTAL_INVALID");
    }
    /// <summary>
    /// With no buyer VAT nothing is checked. With a VAT, it must be 15 digits or this throws;
    /// street, city, district, a 5-digit postal code and a building number are then checked. For
    /// example, a blank city and postal code 1234 list two items in the returned text.
    /// </summary>
    private static string BuyerWarning(string name,string vat,string street,string city,string district,string postal,string building)
    {
        if(string.IsNullOrWhiteSpace(vat))return string.Empty;
        if(vat.Length!=15 || !vat.All(char.IsDigit))throw new InvalidOperationException("ZATCA_BUYER_VAT_INVALID: الرقم الضريبي للعميل يجب أن يتكون من 15 رقماً");
        var missing=new List<string>();
        if(string.IsNullOrWhiteSpace(street))missing.Add("الشارع");if(string.IsNullOrWhiteSpace(city))missing.Add("المدينة");if(string.IsNullOrWhiteSpace(district))missing.Add("الحي");
        if(postal.Length!=5 || !postal.All(char.IsDigit))missing.Add("الرمز البريدي (5 أرقام)");if(string.IsNullOrWhiteSpace(building))missing.Add("رقم المبنى");
        return missing.Count==0?string.Empty:$"تنبيه بيانات العميل: {name} — أكمل {string.Join("، ",missing)}. تم إرسال الفاتورة إلى زاتكا دون إيقافها.";
    }
    /// <summary>
    /// Keeps at most the first 2000 characters. FailAsync uses it for the message columns, while
    /// the attempt row gets the full text.
    /// </summary>
    private static string Safe(string value)=>value.Length<=2000?value:value[..2000];
    /// <summary>
    /// Writes into the caller's transaction, so it commits or rolls back with the status updates.
    /// The error code is the text before the first colon, or the whole message when there is none.
    /// A null document leaves the hash and XML NULL.
    /// </summary>
    private static async Task InsertAttemptAsync(NpgsqlConnection cn,NpgsqlTransaction tx,ZatcaQueueItem item,ZatcaGeneratedDocument? doc,string result,int? http,string? response,string? error,CancellationToken ct)
    {
        await using var c=cn.CreateCommand();c.Transaction=tx;c.CommandText="INSERT INTO pritezo.zatca_submission_attempts(outbox_id,invoice_no,attempt_no,environment,submission_type,request_uuid,request_hash,request_xml,response_status,response_body,result_status,error_code,error_message,finished_at) VALUES(@o,@i,@a,@e,@s,@u,@h,@x,@http,@response,@r,@code,@error,now())";
        c.Parameters.AddWithValue("o",item.OutboxId);c.Parameters.AddWithValue("i",item.InvoiceNo);c.Parameters.AddWithValue("a",item.AttemptNo);c.Parameters.AddWithValue("e",item.Environment);c.Parameters.AddWithValue("s",item.SubmissionType);c.Parameters.AddWithValue("u",item.InvoiceUuid);c.Parameters.AddWithValue("h",doc?.HashBase64 ?? (object)DBNull.Value);c.Parameters.AddWithValue("x",doc?.Xml ?? (object)DBNull.Value);c.Parameters.AddWithValue("http",http ?? (object)DBNull.Value);c.Parameters.AddWithValue("response",response ?? (object)DBNull.Value);c.Parameters.AddWithValue("r",result);c.Parameters.AddWithValue("code",error is null?DBNull.Value:error.Split(':',2)[0]);c.Parameters.AddWithValue("error",error ?? (object)DBNull.Value);await c.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Uses the same unit choice as ClaimAsync, but without the cutoff or certificate checks.
    /// COALESCE gives false when the sale is missing or no unit matches.
    /// </summary>
    public async Task<bool> AutoSendEnabledAsync(ZatcaQueueItem item,CancellationToken ct)
    {
        await using var cn=new NpgsqlConnection(_connectionString);await cn.OpenAsync(ct);
        await using var cmd=cn.CreateCommand();
        cmd.CommandText="SELECT COALESCE((SELECT e.enabled AND e.auto_send\n  FROM pritezo.fwatir_sale f\n  JOIN LATERAL (\n    SELECT x.* FROM pritezo.zatca_egs_units x\n     WHERE COALESCE(x.lifecycle_status,'DRAFT') NOT IN ('RETIRED','TRANSFERRED')\n       AND (x.activity_no=f.act_no OR x.activity_no IS NULL OR x.activity_no=0)\n     ORDER BY CASE WHEN x.activity_no=f.act_no THEN 0 ELSE 1 END,x.updated_at DESC,x.id DESC\n     LIMIT 1\n  ) e ON true\n WHERE f.fs_no=@invoice),false)";
        cmd.Parameters.AddWithValue("invoice",NpgsqlDbType.Bigint,item.InvoiceNo);
        return Convert.ToBoolean(await cmd.ExecuteScalarAsync(ct));
    }

    public async Task MarkWaitingForSendAsync(ZatcaQueueItem item,CancellationToken ct)
    {
        await using var cn=new NpgsqlConnection(_connectionString);await cn.OpenAsync(ct);
        await using var tx=await cn.BeginTransactionAsync(ct);
        await using var cmd=cn.CreateCommand();cmd.Transaction=tx;
        // Releases the claim without touching attempts or next_attempt_at, so the row is due again
        // straight away if it already was.
        cmd.CommandText="UPDATE pritezo.zatca_outbox SET status='READY',locked_at=NULL,locked_by=NULL,updated_at=now() WHERE id=@id;\nUPDATE pritezo.fwatir_sale SET zatca_status='PENDING' WHERE fs_no=@invoice;";
        cmd.Parameters.AddWithValue("id",NpgsqlDbType.Bigint,item.OutboxId);
        cmd.Parameters.AddWithValue("invoice",NpgsqlDbType.Bigint,item.InvoiceNo);
        await cmd.ExecuteNonQueryAsync(ct);await tx.CommitAsync(ct);
    }

    /// <summary>
    /// Transient failures cover the three exception types, including cancellations, and messages
    /// whose prefix carries status 408, 429 or 500 to 599. Range(500,100) spans exactly 500 to 599.
    /// </summary>
    public async Task FailAsync(ZatcaQueueItem item,ZatcaGeneratedDocument? document,Exception error,CancellationToken ct)
    {
        bool transient=error is HttpRequestException or TimeoutException or TaskCanceledException
            || error.Message.StartsWith("ZATCA_REPORTING_REJECTED_408:",StringComparison.Ordinal)
            || error.Message.StartsWith("ZATCA_CLEARANCE_REJECTED_408:",StringComparison.Ordinal)
            || error.Message.StartsWith("ZATCA_REPORTING_REJECTED_429:",StringComparison.Ordinal)
            || error.Message.StartsWith("ZATCA_CLEARANCE_REJECTED_429:",StringComparison.Ordinal)
            || Enumerable.Range(500,100).Any(status=>error.Message.StartsWith($"ZATCA_REPORTING_REJECTED_{status}:",StringComparison.Ordinal) || error.Message.StartsWith($"ZATCA_CLEARANCE_REJECTED_{status}:",StringComparison.Ordinal));
        // For example, "ZATCA_CLEARANCE_REJECTED_429: busy" yields code
        // ZATCA_CLEARANCE_REJECTED_429 and counts as transient.
        var code=error.Message.Split(':',2)[0];await using var cn=new NpgsqlConnection(_connectionString);await cn.OpenAsync(ct);await using var tx=await cn.BeginTransactionAsync(ct);
        // The backoff is min(3600, 2^min(attempts,10)) seconds, using the count already raised by
        // the claim: 1 gives 2 s, 3 gives 8 s, and 10 or more gives 1024 s. Non-transient errors
        // set the outbox row to FAILED and the sale to REJECTED.
        await InsertAttemptAsync(cn,tx,item,document,"FAILED",null,null,error.Message,ct);await using var cmd=cn.CreateCommand();cmd.Transaction=tx;cmd.CommandText="UPDATE pritezo.zatca_outbox SET status=CASE WHEN @retry THEN 'RETRY_SCHEDULED' ELSE 'FAILED' END,\n       next_attempt_at=now()+(LEAST(3600,power(2,LEAST(attempts,10))::int)*interval '1 second'),\n       last_error_code=@code,last_error_message=@message,locked_at=NULL,locked_by=NULL,updated_at=now() WHERE id=@id;\nUPDATE pritezo.fwatir_sale SET zatca_status=CASE WHEN @retry THEN 'RETRY_SCHEDULED' ELSE 'REJECTED' END,\n       zatca_error_code=@code,zatca_error_message=@message WHERE fs_no=@invoice;";cmd.Parameters.AddWithValue("retry",NpgsqlDbType.Boolean,transient);cmd.Parameters.AddWithValue("code",NpgsqlDbType.Varchar,code);cmd.Parameters.AddWithValue("message",NpgsqlDbType.Text,Safe(error.Message));cmd.Parameters.AddWithValue("id",NpgsqlDbType.Bigint,item.OutboxId);cmd.Parameters.AddWithValue("invoice",NpgsqlDbType.Bigint,item.InvoiceNo);await cmd.ExecuteNonQueryAsync(ct);await tx.CommitAsync(ct);
    }

}
