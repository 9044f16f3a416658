/*
 * Hosted service that, once per host start, runs one PostgreSQL batch in a single transaction. The
 * batch resets the EGS lifecycle status constraint and replaces the invoice-enqueue function. It
 * also backfills outbox and invoice rows for sellers without a valid VAT number and adds a ZATCA
 * link settings window whose permissions are copied from the checksend window. A failure is only
 * logged, and nothing retries it.
 */
using Microsoft.Extensions.Logging;
using Npgsql;

namespace DalviVex.Api.Data;

public sealed class ZatcaNavigationBootstrap(
    Microsoft.Extensions.Configuration.IConfiguration configuration,
    Microsoft.Extensions.Logging.ILogger<ZatcaNavigationBootstrap> logger) : Microsoft.Extensions.Hosting.BackgroundService
{
    /// <summary>
    /// A missing connection string throws during construction, outside the catch in ExecuteAsync,
    /// so it stops service creation rather than being logged.
    /// </summary>
    private readonly string _connectionString = configuration["PostgreSQL:ConnectionString"] ?? throw new InvalidOperationException("PostgreSQL connection string is not configured.");

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Yielding first returns control to the host immediately, so opening the connection and
        // running the batch never hold up startup of other services.
        await Task.Yield();
        try
        {
            await using var cn = new NpgsqlConnection(_connectionString);
            await cn.OpenAsync(ct);
            // All statements share this transaction, so the batch applies fully or not at all;
            // disposing it uncommitted after an error rolls it back. The table lock taken by the
            // batch is held until commit, so concurrent runs serialize their MAX(win_no)+1
            // numbering.
            await using var tx = await cn.BeginTransactionAsync(ct);
            await using var c = cn.CreateCommand();
            c.Transaction = tx;
            // The enqueue function returns NULL for a missing invoice or a type_op outside 1 to 4.
            // It also returns NULL when no ad_report row matching the activity, or with a null or
            // 0 act_no, has a 15-digit VAT number. It does the same when the best EGS unit
            // (activity match first, then newest) has no sending start or starts after the
            // invoice. Otherwise types 1 and 2 become INVOICE and others CREDIT_NOTE. A trimmed
            // customer VAT of length 15 selects STANDARD and CLEARANCE, else SIMPLIFIED and
            // REPORTING. The outbox upsert keeps COMPLETED and PROCESSING rows unchanged.
            c.CommandText = """
LOCK TABLE ad_form, app_window IN EXCLUSIVE MODE;
ALTER TABLE pritezo.zatca_egs_units DROP CONSTRAINT IF EXISTS ck_zatca_egs_lifecycle_status;
ALTER TABLE pritezo.zatca_egs_units ADD CONSTRAINT ck_zatca_egs_lifecycle_status
  CHECK (lifecycle_status IN ('DRAFT','READY','ACTIVE','PAUSED','REVOCATION_REQUIRED','RETIRED','TRANSFERRED'));
CREATE OR REPLACE FUNCTION pritezo.enqueue_zatca_invoice(p_invoice_no numeric) RETURNS bigint
LANGUAGE plpgsql AS $$
DECLARE v_id bigint; v_uuid uuid; v_type_op integer; v_customer_vat text; v_seller_eligible boolean;
        v_issued_at timestamptz; v_sending_started_at timestamptz;
BEGIN
  SELECT COALESCE(zatca_uuid,gen_random_uuid()),type_op,NULLIF(trim(vatid),''),
         fs_datetime AT TIME ZONE 'Asia/Riyadh'
    INTO v_uuid,v_type_op,v_customer_vat,v_issued_at
    FROM pritezo.fwatir_sale WHERE fs_no=p_invoice_no FOR UPDATE;
  IF NOT FOUND OR v_type_op NOT IN (1,2,3,4) THEN RETURN NULL; END IF;
  SELECT EXISTS(
    SELECT 1 FROM pritezo.fwatir_sale f
    JOIN pritezo.ad_report r ON (r.act_no=f.act_no OR r.act_no IS NULL OR r.act_no=0)
    WHERE f.fs_no=p_invoice_no
      AND length(regexp_replace(COALESCE(NULLIF(trim(r.vat_no),''),NULLIF(trim(r.vatid),''),''),'[^0-9]','','g'))=15
  ) INTO v_seller_eligible;
  IF NOT v_seller_eligible THEN
    UPDATE pritezo.fwatir_sale SET zatca_status='NOT_APPLICABLE',posted_to_tax=0,
      zatca_error_code=NULL,zatca_error_message=NULL WHERE fs_no=p_invoice_no;
    UPDATE pritezo.zatca_outbox SET status='CANCELLED',updated_at=now(),
      last_error_code='SELLER_NOT_VAT_REGISTERED',
      last_error_message='ZATCA is not applicable because the seller has no valid VAT number.'
      WHERE invoice_no=p_invoice_no AND status IN ('READY','RETRY_SCHEDULED','PROCESSING');
    RETURN NULL;
  END IF;
  SELECT e.sending_started_at INTO v_sending_started_at
    FROM pritezo.fwatir_sale f
    JOIN LATERAL (
      SELECT x.sending_started_at FROM pritezo.zatca_egs_units x
       WHERE COALESCE(x.lifecycle_status,'DRAFT') NOT IN ('RETIRED','TRANSFERRED')
         AND (x.activity_no=f.act_no OR x.activity_no IS NULL OR x.activity_no=0)
       ORDER BY CASE WHEN x.activity_no=f.act_no THEN 0 ELSE 1 END,x.updated_at DESC,x.id DESC
       LIMIT 1
    ) e ON true WHERE f.fs_no=p_invoice_no;
  IF v_sending_started_at IS NULL OR v_issued_at IS NULL OR v_issued_at<v_sending_started_at THEN
    UPDATE pritezo.fwatir_sale SET zatca_status='DRAFT',posted_to_tax=0
      WHERE fs_no=p_invoice_no AND zatca_status NOT IN ('CLEARED','REPORTED','WARNING');
    UPDATE pritezo.zatca_outbox SET status='CANCELLED',updated_at=now(),
      last_error_code='BEFORE_ZATCA_ACTIVATION',
      last_error_message='Invoice was issued before ZATCA sending was activated.'
      WHERE invoice_no=p_invoice_no AND status IN ('READY','RETRY_SCHEDULED');
    RETURN NULL;
  END IF;
  UPDATE pritezo.fwatir_sale SET zatca_uuid=v_uuid,
    zatca_document_type=CASE WHEN v_type_op IN(1,2) THEN 'INVOICE' ELSE 'CREDIT_NOTE' END,
    zatca_profile=CASE WHEN length(COALESCE(v_customer_vat,''))=15 THEN 'STANDARD' ELSE 'SIMPLIFIED' END,
    zatca_status=CASE WHEN zatca_status IN ('CLEARED','REPORTED','WARNING') THEN zatca_status ELSE 'READY' END,
    zatca_issue_at=COALESCE(zatca_issue_at,fs_datetime AT TIME ZONE 'Asia/Riyadh'),
    zatca_environment=COALESCE(zatca_environment,'SIMULATION'),zatca_frozen_at=COALESCE(zatca_frozen_at,now())
    WHERE fs_no=p_invoice_no;
  INSERT INTO pritezo.zatca_outbox(invoice_no,invoice_uuid,document_type,submission_type,status)
  VALUES(p_invoice_no,v_uuid,CASE WHEN v_type_op IN(1,2) THEN 'INVOICE' ELSE 'CREDIT_NOTE' END,
    CASE WHEN length(COALESCE(v_customer_vat,''))=15 THEN 'CLEARANCE' ELSE 'REPORTING' END,'READY')
  ON CONFLICT(invoice_uuid,document_type) DO UPDATE SET
    status=CASE WHEN zatca_outbox.status IN ('COMPLETED','PROCESSING') THEN zatca_outbox.status ELSE 'READY' END,
    next_attempt_at=CASE WHEN zatca_outbox.status IN ('COMPLETED','PROCESSING') THEN zatca_outbox.next_attempt_at ELSE now() END,
    updated_at=now() RETURNING id INTO v_id;
  RETURN v_id;
END $$;
UPDATE pritezo.zatca_outbox o SET status='CANCELLED',updated_at=now(),
  last_error_code='SELLER_NOT_VAT_REGISTERED',
  last_error_message='ZATCA is not applicable because the seller has no valid VAT number.'
WHERE o.status IN ('READY','RETRY_SCHEDULED') AND EXISTS(
  SELECT 1 FROM pritezo.fwatir_sale f WHERE f.fs_no=o.invoice_no AND NOT EXISTS(
    SELECT 1 FROM pritezo.ad_report r
    WHERE (r.act_no=f.act_no OR r.act_no IS NULL OR r.act_no=0)
      AND length(regexp_replace(COALESCE(NULLIF(trim(r.vat_no),''),NULLIF(trim(r.vatid),''),''),'[^0-9]','','g'))=15));
UPDATE pritezo.fwatir_sale f SET zatca_status='NOT_APPLICABLE',posted_to_tax=0,
  zatca_error_code=NULL,zatca_error_message=NULL
WHERE f.type_op IN (1,2,3,4) AND NOT EXISTS(
  SELECT 1 FROM pritezo.ad_report r
  WHERE (r.act_no=f.act_no OR r.act_no IS NULL OR r.act_no=0)
    AND length(regexp_replace(COALESCE(NULLIF(trim(r.vat_no),''),NULLIF(trim(r.vatid),''),''),'[^0-9]','','g'))=15)
  AND COALESCE(f.zatca_status,'NOT_APPLICABLE') NOT IN ('CLEARED','REPORTED');
WITH source AS (SELECT ad_no FROM app_window WHERE lower(w_namee)='checksend' ORDER BY win_no LIMIT 1),
next_id AS (SELECT COALESCE(MAX(win_no),0)+1 id FROM app_window),
inserted AS (
  INSERT INTO app_window(win_no,ad_no,w_no,w_namea,w_namee)
  SELECT next_id.id,source.ad_no,COALESCE((SELECT MAX(w_no)+1 FROM app_window WHERE ad_no=source.ad_no),1),
         'إعدادات الربط مع الزكاة','zatca_link_settings' FROM source,next_id
  WHERE NOT EXISTS(SELECT 1 FROM app_window WHERE lower(w_namee)='zatca_link_settings') RETURNING win_no,ad_no)
INSERT INTO pr_users(us_no,ad_no,win_no,w_view,w_query,w_insert,w_update,w_delete)
SELECT p.us_no,i.ad_no,i.win_no,1,1,0,p.w_update,0 FROM inserted i
JOIN pr_users p ON p.ad_no=i.ad_no AND p.win_no=(SELECT win_no FROM app_window WHERE lower(w_namee)='checksend' ORDER BY win_no LIMIT 1)
ON CONFLICT DO NOTHING;
""";
            // Running the batch also cancels READY and RETRY_SCHEDULED outbox rows whose seller
            // lacks a 15-digit VAT number. It marks such sales NOT_APPLICABLE unless already
            // CLEARED or REPORTED. The settings window is inserted only if no window has that name
            // yet, numbered after the highest win_no and w_no. Each user with rights on checksend
            // gets view and query on it, keeps their update flag, and has insert and delete set to
            // 0.
            await c.ExecuteNonQueryAsync(ct);
            await tx.CommitAsync(ct);
        }
        catch (Exception ex)
        {
            // Errors are swallowed after logging, so the host keeps running and the schema stays
            // as it was before the batch.
            logger.LogWarning(ex, "ZATCA navigation bootstrap was deferred");
        }
    }
}
