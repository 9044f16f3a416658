/*
 * Brings a PostgreSQL schema up to date by running a fixed list of SQL migrations in ascending
 * sequence order, each in its own transaction together with a ledger row that records its SHA-256
 * checksum. MigrateAsync takes a session-level advisory lock on one connection, creates the ledger
 * and failure tables if needed, and reads which sequences are already recorded. It then skips,
 * verifies or applies each migration in turn. A recorded checksum that no longer matches the SQL
 * text stops the run, and so does any failing migration, which is rolled back and logged to the
 * failure table before the exception reaches the caller. Progress is published through a status
 * record that is replaced whole at each step, so other threads can read the current migration, the
 * applied count and any error.
 */
using System.Data.Common;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace DalviVex.Api.Data;

/// <summary>Applies ordered, checksum-protected idempotent schema updates.
/// Failure keeps the API closed instead of running on a mixed schema.</summary>
public sealed class DatabaseMigrationService
{
    /// <summary>
    /// Used both for the per-migration progress message and for the critical message when the gate
    /// fails.
    /// </summary>
    private readonly ILogger<DatabaseMigrationService> _logger;
    /// <summary>
    /// Read once at construction, and opened as a fresh connection on every MigrateAsync call.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// Written into the application_version column of both ledger rows and failure rows, so each
    /// row shows which build applied or failed it.
    /// </summary>
    private readonly string _applicationVersion;
    /// <summary>
    /// Volatile, and only ever replaced with a new record rather than changed in place, so a thread
    /// reading Status sees one consistent snapshot of the running flag, success flag, current
    /// migration, count and error.
    /// </summary>
    private volatile MigrationStatus _status;

    /// <summary>
    /// Builds the service from configuration; construction itself fails when no connection string
    /// is configured, so a missing setting surfaces before any migration is tried.
    /// </summary>
    public DatabaseMigrationService(
        IConfiguration configuration,
        ILogger<DatabaseMigrationService> logger)
    {
        _logger = logger;
        _connectionString = configuration["PostgreSQL:ConnectionString"]
            ?? throw new InvalidOperationException(
                "PostgreSQL connection string is not configured.");
        // A missing version is stored as the literal "unknown" rather than null, because the
        // ledger columns that receive it are NOT NULL.
        _applicationVersion = configuration["Updates:CurrentVersion"] ?? "unknown";
        // Starting snapshot: not running, not succeeded, no current migration, zero applied and no
        // error, which is what Status reports until MigrateAsync is called.
        _status = new MigrationStatus(false, false, null, null, 0, null);
    }

    /// <summary>
    /// Returns whichever snapshot was most recently assigned, so a caller polling during startup
    /// can see which migration is in progress.
    /// </summary>
    public MigrationStatus Status => _status;

    /// <summary>Ordered idempotent migrations. Keep each migration non-destructive and
    /// call it repeatedly without losing or duplicating data. Never retire these SQL
    /// strings; their checksums protect historical databases.</summary>
    private static readonly Migration[] Migrations =
    [
        new(130125, "cumulative-jump-migration-foundation", """
COMMENT ON TABLE public.pritezo_schema_migrations IS
  'PRITEZO cumulative migrations baseline starts at application 130.125.';
"""),
        new(130148, "user-discount-policy-and-approval-audit", """
ALTER TABLE pritezo.users ADD COLUMN IF NOT EXISTS allow_discount integer NOT NULL DEFAULT 1;
ALTER TABLE pritezo.users ADD COLUMN IF NOT EXISTS max_discount_percent numeric(7,4) NOT NULL DEFAULT 100;
ALTER TABLE pritezo.users ADD COLUMN IF NOT EXISTS discount_valid_from timestamptz;
ALTER TABLE pritezo.users ADD COLUMN IF NOT EXISTS discount_valid_to timestamptz;
UPDATE pritezo.users SET allow_discount=1 WHERE allow_discount IS NULL;
UPDATE pritezo.users SET max_discount_percent=100 WHERE max_discount_percent IS NULL;
CREATE TABLE IF NOT EXISTS public.pritezo_discount_approval_audit(
  id bigint GENERATED ALWAYS AS IDENTITY PRIMARY KEY,
  request_id varchar(128) NOT NULL,
  sale_no bigint,
  cashier_user_no bigint NOT NULL,
  approved_by_user_no bigint NOT NULL,
  invoice_subtotal numeric(18,4) NOT NULL,
  discount_amount numeric(18,4) NOT NULL,
  allowed_percent numeric(7,4) NOT NULL,
  requested_percent numeric(7,4) NOT NULL,
  created_at timestamptz NOT NULL DEFAULT now()
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_pritezo_discount_approval_request
  ON public.pritezo_discount_approval_audit(request_id);
"""),
        new(130190, "jewelry-sale-disclosures", """
CREATE TABLE IF NOT EXISTS pritezo.jewelry_sale_lines (
  sale_no bigint NOT NULL, line_no integer NOT NULL, karat integer NOT NULL,
  pieces integer NOT NULL, weight_grams numeric(14,3) NOT NULL,
  inclusive_total numeric(18,2) NOT NULL, PRIMARY KEY(sale_no,line_no)
);
ALTER TABLE pritezo.jewelry_sale_lines
  ADD COLUMN IF NOT EXISTS metal_type varchar(30),
  ADD COLUMN IF NOT EXISTS item_condition varchar(30),
  ADD COLUMN IF NOT EXISTS maker_mark varchar(100),
  ADD COLUMN IF NOT EXISTS other_weight_grams numeric(14,3),
  ADD COLUMN IF NOT EXISTS stone_name varchar(100),
  ADD COLUMN IF NOT EXISTS stone_kind varchar(30),
  ADD COLUMN IF NOT EXISTS stone_weight_carats numeric(14,3),
  ADD COLUMN IF NOT EXISTS stone_color varchar(100),
  ADD COLUMN IF NOT EXISTS stone_cut varchar(100),
  ADD COLUMN IF NOT EXISTS stone_clarity varchar(100),
  ADD COLUMN IF NOT EXISTS stone_defects varchar(100),
  ADD COLUMN IF NOT EXISTS stone_certificate varchar(100);
"""),
        new(130191, "jewelry-sale-catalog-and-consumer", """
CREATE TABLE IF NOT EXISTS pritezo.jewelry_sale_options (
  category varchar(30) NOT NULL,
  option_name varchar(60) NOT NULL,
  sort_order integer NOT NULL DEFAULT 0,
  is_default boolean NOT NULL DEFAULT false,
  PRIMARY KEY(category, option_name),
  CONSTRAINT jewelry_sale_options_category_check CHECK (category IN ('metal','condition','stone'))
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_jewelry_sale_options_default
  ON pritezo.jewelry_sale_options(category) WHERE is_default;
INSERT INTO pritezo.jewelry_sale_options(category,option_name,sort_order,is_default) VALUES
  ('metal','ذهب',1,false),('metal','فضة',2,false),('metal','بلاتين',3,false),
  ('condition','جديد',1,false),('condition','مستعمل',2,false),
  ('stone','طبيعي',1,false),('stone','صناعي',2,false),('stone','مقلد',3,false)
  ON CONFLICT (category,option_name) DO NOTHING;
CREATE TABLE IF NOT EXISTS pritezo.jewelry_sale_consumers (
  sale_no bigint PRIMARY KEY,
  consumer_name varchar(150),
  nationality varchar(80),
  identity_type varchar(80),
  identity_number varchar(80),
  address varchar(300)
);
"""),
        new(130192, "jewelry-stone-weight-grams", """
ALTER TABLE pritezo.jewelry_sale_lines
  ADD COLUMN IF NOT EXISTS stone_weight_grams numeric(14,3);
"""),
        new(130198, "jewelry-invoice-layout-choice", """
CREATE TABLE IF NOT EXISTS pritezo.jewelry_invoice_layout (
  id integer PRIMARY KEY CHECK (id = 1),
  layout varchar(20) NOT NULL DEFAULT 'classic'
    CHECK (layout IN ('classic', 'weight_columns'))
);
INSERT INTO pritezo.jewelry_invoice_layout(id, layout)
  VALUES (1, 'classic') ON CONFLICT (id) DO NOTHING;
"""),
        new(130199, "jewelry-invoice-extra-details-choice", """
CREATE TABLE IF NOT EXISTS pritezo.jewelry_sale_invoice_options (
  sale_no bigint PRIMARY KEY,
  show_extra_details boolean NOT NULL DEFAULT true
);
"""),
        new(130203, "tailoring-customer-people-and-sale-snapshots", """
CREATE TABLE IF NOT EXISTS pritezo.tailoring_people (
  person_no bigint GENERATED ALWAYS AS IDENTITY PRIMARY KEY,
  customer_no bigint NOT NULL,
  person_name varchar(150) NOT NULL,
  relation_name varchar(60),
  measurement_unit varchar(10) NOT NULL DEFAULT 'cm',
  measurements jsonb NOT NULL DEFAULT '{}'::jsonb,
  updated_at timestamptz NOT NULL DEFAULT now(),
  CONSTRAINT tailoring_person_unit_check CHECK (measurement_unit IN ('cm','inch'))
);
CREATE INDEX IF NOT EXISTS ix_tailoring_people_customer
  ON pritezo.tailoring_people(customer_no);
CREATE TABLE IF NOT EXISTS pritezo.tailoring_sale_lines (
  sale_no bigint NOT NULL,
  line_no integer NOT NULL,
  person_no bigint,
  person_name varchar(150),
  measurement_unit varchar(10) NOT NULL DEFAULT 'cm',
  measurements jsonb NOT NULL DEFAULT '{}'::jsonb,
  specifications jsonb NOT NULL DEFAULT '{}'::jsonb,
  PRIMARY KEY(sale_no,line_no),
  CONSTRAINT tailoring_sale_unit_check CHECK (measurement_unit IN ('cm','inch'))
);
"""),
        new(130204, "tailoring-configurable-measurement-fields", """
CREATE TABLE IF NOT EXISTS pritezo.tailoring_fields (
  field_key varchar(64) PRIMARY KEY,
  label_ar varchar(100) NOT NULL,
  label_en varchar(100) NOT NULL,
  section varchar(20) NOT NULL CHECK (section IN ('measurement','specification')),
  value_type varchar(20) NOT NULL CHECK (value_type IN ('number','text','select')),
  unit_label varchar(20),
  options jsonb NOT NULL DEFAULT '[]'::jsonb,
  sort_order integer NOT NULL DEFAULT 0,
  active boolean NOT NULL DEFAULT true,
  CONSTRAINT tailoring_field_kind_check CHECK (
    (section='measurement' AND value_type='number') OR section='specification')
);
ALTER TABLE pritezo.tailoring_people
  ADD COLUMN IF NOT EXISTS specifications jsonb NOT NULL DEFAULT '{}'::jsonb;
ALTER TABLE pritezo.tailoring_sale_lines
  ADD COLUMN IF NOT EXISTS field_definitions jsonb NOT NULL DEFAULT '[]'::jsonb;
INSERT INTO pritezo.tailoring_fields(field_key,label_ar,label_en,section,value_type,unit_label,sort_order)
VALUES
  ('thobeLength','الطول','Length','measurement','number','سم',10),
  ('shoulder','الكتف','Shoulder','measurement','number','سم',20),
  ('sleeveLength','طول الكم','Sleeve length','measurement','number','سم',30),
  ('chest','الصدر','Chest','measurement','number','سم',40),
  ('chestWidth','وسع الصدر','Chest width','measurement','number','سم',45),
  ('neck','الرقبة','Neck','measurement','number','سم',50),
  ('wrist','الرسغ','Wrist','measurement','number','سم',60),
  ('handWidth','وسع اليد','Hand width','measurement','number','سم',65),
  ('palmLength','طول الكف','Palm length','measurement','number','سم',70),
  ('placketLength','طول المرد','Placket length','measurement','number','سم',75),
  ('waist','الخصر','Waist','measurement','number','سم',80),
  ('hip','الورك','Hip','measurement','number','سم',90),
  ('armhole','حردة الإبط','Armhole','measurement','number','سم',100)
ON CONFLICT(field_key) DO NOTHING;
INSERT INTO pritezo.tailoring_fields(field_key,label_ar,label_en,section,value_type,options,sort_order)
VALUES ('tailoringStyle','التفصيل','Tailoring style','specification','select',
        '["سعودي","قطري","كويتي","إماراتي","أخرى"]'::jsonb,110),
       ('detailed','مفصل','Custom detail','specification','text','[]'::jsonb,115),
       ('fabric','القماش ولونه','Fabric and color','specification','text','[]'::jsonb,120),
       ('fit','القصة','Fit','specification','text','[]'::jsonb,130),
       ('collar','الياقة','Collar','specification','text','[]'::jsonb,140),
       ('cuffs','الأكمام','Cuffs','specification','text','[]'::jsonb,150),
       ('pockets','الجيوب','Pockets','specification','text','[]'::jsonb,160),
       ('notes','ملاحظات الخياط','Tailor notes','specification','text','[]'::jsonb,170)
ON CONFLICT(field_key) DO NOTHING;
"""),
        new(130205, "tailoring-sale-delivery-date", """
CREATE TABLE IF NOT EXISTS pritezo.tailoring_sale_orders (
  sale_no bigint PRIMARY KEY,
  delivery_date date,
  deposit_amount numeric(18,2) NOT NULL DEFAULT 0 CHECK (deposit_amount >= 0),
  created_at timestamptz NOT NULL DEFAULT now()
);
"""),
        new(130207, "tailoring-thobe-measurement-order-and-sleeve-widths", """
-- Apply the requested sequence only to unchanged starter fields;
-- customer-configured labels and positions remain untouched.
UPDATE pritezo.tailoring_fields SET label_ar='طول الكتف', label_en='Shoulder length'
  WHERE field_key='shoulder' AND label_ar='الكتف';
UPDATE pritezo.tailoring_fields SET sort_order=110
  WHERE field_key='chest' AND sort_order=40;
UPDATE pritezo.tailoring_fields SET sort_order=40
  WHERE field_key='chestWidth' AND sort_order=45;
UPDATE pritezo.tailoring_fields SET sort_order=120
  WHERE field_key='wrist' AND sort_order=60;
UPDATE pritezo.tailoring_fields SET sort_order=60
  WHERE field_key='handWidth' AND sort_order=65;
UPDATE pritezo.tailoring_fields SET sort_order=130
  WHERE field_key='palmLength' AND sort_order=70;
UPDATE pritezo.tailoring_fields SET sort_order=140
  WHERE field_key='placketLength' AND sort_order=75;
UPDATE pritezo.tailoring_fields SET sort_order=150
  WHERE field_key='waist' AND sort_order=80;
UPDATE pritezo.tailoring_fields SET sort_order=160
  WHERE field_key='hip' AND sort_order=90;
UPDATE pritezo.tailoring_fields SET sort_order=170
  WHERE field_key='armhole' AND sort_order=100;
INSERT INTO pritezo.tailoring_fields
  (field_key,label_ar,label_en,section,value_type,unit_label,sort_order)
VALUES
  ('sleeveWidthUpper','وسع الكم قرب الصدر','Upper sleeve width','measurement','number','سم',35),
  ('sleeveWidthMiddle','وسع الكم وسط اليد','Middle sleeve width','measurement','number','سم',36),
  ('sleeveWidthWrist','وسع الكم عند بداية اليد','Lower sleeve width','measurement','number','سم',37),
  ('cuffLength','طول الكبك','Cuff length','measurement','number','سم',70)
ON CONFLICT(field_key) DO NOTHING;
UPDATE pritezo.tailoring_fields
   SET label_ar='نوع الكبك', label_en='Cuff type', value_type='select',
       options='["بدون كبك","كبك قماش","كبك كرتون"]'::jsonb
 WHERE field_key='cuffs' AND label_ar='الأكمام' AND value_type='text'
   AND options='[]'::jsonb;
UPDATE pritezo.tailoring_fields
   SET label_ar='شكل الرقبة', label_en='Neck style', value_type='select',
       options='["رقبة صغيرة","رقبة كبيرة","قلاب صغير","قلاب كبير"]'::jsonb
 WHERE field_key='collar' AND label_ar='الياقة' AND value_type='text'
   AND options='[]'::jsonb;
UPDATE pritezo.tailoring_fields
   SET label_ar='وسع الثوب', label_en='Garment fit', value_type='select',
       options='["عادي","واسع"]'::jsonb
 WHERE field_key='fit' AND label_ar='القصة' AND value_type='text'
   AND options='[]'::jsonb;
"""),
        new(130208, "tailoring-exact-thobe-card-and-hand-widths", """
-- Reorder only the shipped starter fields. Never rewrite saved
-- customer measurements or earlier invoice field snapshots.
UPDATE pritezo.tailoring_fields SET label_ar='طول اليد', label_en='Arm length', sort_order=30
  WHERE field_key='sleeveLength' AND label_ar='طول الكم' AND sort_order=30;
UPDATE pritezo.tailoring_fields SET label_ar='عرض الصدر أو البطن', label_en='Chest or belly width', sort_order=40
  WHERE field_key='chestWidth' AND label_ar='وسع الصدر' AND sort_order=40;
UPDATE pritezo.tailoring_fields SET label_ar='عرض الرقبة', label_en='Neck width', sort_order=50
  WHERE field_key='neck' AND label_ar='الرقبة' AND sort_order=50;
INSERT INTO pritezo.tailoring_fields
  (field_key,label_ar,label_en,section,value_type,unit_label,sort_order)
VALUES ('thobeHemWidth','عرض أسفل الثوب','Thobe hem width','measurement','number','سم',60)
ON CONFLICT(field_key) DO NOTHING;
UPDATE pritezo.tailoring_fields
   SET label_ar='عرض اليد (أ) — بداية اليد', label_en='Hand width A - wrist', sort_order=70
 WHERE field_key='handWidth' AND label_ar='وسع اليد' AND sort_order=60;
UPDATE pritezo.tailoring_fields
   SET label_ar='عرض اليد (ب) — وسط اليد', label_en='Hand width B - middle', sort_order=71
 WHERE field_key='sleeveWidthMiddle' AND label_ar='وسع الكم وسط اليد' AND sort_order=36;
UPDATE pritezo.tailoring_fields
   SET label_ar='عرض اليد (ج) — بجانب الصدر', label_en='Hand width C - chest', sort_order=72
 WHERE field_key='sleeveWidthUpper' AND label_ar='وسع الكم قرب الصدر' AND sort_order=35;
-- Keep legacy values in cards and historical invoices; managers
-- can re-enable a field from tailoring setup when needed.
UPDATE pritezo.tailoring_fields SET active=false
 WHERE active AND (field_key,label_ar) IN (
   ('chest','الصدر'),('wrist','الرسغ'),('palmLength','طول الكف'),
   ('placketLength','طول المرد'),('waist','الخصر'),('hip','الورك'),
   ('armhole','حردة الإبط'),('cuffLength','طول الكبك'),
   ('sleeveWidthWrist','وسع الكم عند بداية اليد'));
UPDATE pritezo.tailoring_fields
   SET options='["قلاب صغير","قلاب كبير","عادي بدون قلاب"]'::jsonb
 WHERE field_key='collar' AND label_ar='شكل الرقبة' AND value_type='select'
   AND options='["رقبة صغيرة","رقبة كبيرة","قلاب صغير","قلاب كبير"]'::jsonb;
"""),
        new(130212, "tailoring-cuff-length-with-visual-style", """
-- The cuff sketch uses a length measurement. Restore only the
-- shipped starter field; leave customized fields untouched.
UPDATE pritezo.tailoring_fields SET active=true
 WHERE field_key='cuffLength' AND label_ar='طول الكبك'
   AND section='measurement' AND value_type='number' AND active=false;
"""),
        new(130226, "pharmacy-rsd-local-trace-foundation", """
CREATE TABLE IF NOT EXISTS pritezo.pharmacy_items (
  item_no bigint PRIMARY KEY,
  drug_name varchar(200) NOT NULL,
  strength varchar(100), dosage_form varchar(100), manufacturer varchar(200),
  registration_no varchar(100), trace_mode varchar(20) NOT NULL DEFAULT 'SERIAL',
  active boolean NOT NULL DEFAULT true, updated_at timestamptz NOT NULL DEFAULT now(),
  CONSTRAINT ck_pharmacy_trace_mode CHECK (trace_mode IN ('SERIAL','BATCH','NONE'))
);
CREATE TABLE IF NOT EXISTS pritezo.pharmacy_gtins (
  gtin varchar(14) PRIMARY KEY,
  item_no bigint NOT NULL REFERENCES pritezo.pharmacy_items(item_no),
  barcode varchar(150), active boolean NOT NULL DEFAULT true,
  created_at timestamptz NOT NULL DEFAULT now(),
  CONSTRAINT ck_pharmacy_gtin_format CHECK (gtin ~ '^[0-9]{14}$')
);
CREATE INDEX IF NOT EXISTS ix_pharmacy_gtins_item ON pritezo.pharmacy_gtins(item_no);
CREATE TABLE IF NOT EXISTS pritezo.pharmacy_packages (
  gtin varchar(14) NOT NULL REFERENCES pritezo.pharmacy_gtins(gtin),
  serial_no varchar(100) NOT NULL, item_no bigint NOT NULL,
  batch_no varchar(100) NOT NULL, expiry_date date NOT NULL,
  warehouse_no bigint NOT NULL, status varchar(20) NOT NULL DEFAULT 'AVAILABLE',
  purchase_no bigint, sale_no bigint, return_no bigint,
  received_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  PRIMARY KEY (gtin,serial_no),
  CONSTRAINT ck_pharmacy_package_status CHECK
    (status IN ('AVAILABLE','SOLD','RETURNED','TRANSFERRED','DEACTIVATED'))
);
CREATE INDEX IF NOT EXISTS ix_pharmacy_packages_stock
  ON pritezo.pharmacy_packages(item_no,warehouse_no,status,expiry_date);
CREATE TABLE IF NOT EXISTS pritezo.pharmacy_rsd_settings (
  warehouse_no bigint PRIMARY KEY, gln varchar(13), username varchar(200),
  protected_password text, environment varchar(20) NOT NULL DEFAULT 'TEST',
  send_enabled boolean NOT NULL DEFAULT false,
  last_success_at timestamptz, updated_at timestamptz NOT NULL DEFAULT now(),
  CONSTRAINT ck_pharmacy_rsd_environment CHECK (environment IN ('TEST','PRODUCTION'))
);
CREATE TABLE IF NOT EXISTS pritezo.pharmacy_rsd_outbox (
  id bigint GENERATED ALWAYS AS IDENTITY PRIMARY KEY,
  operation_key varchar(200) NOT NULL UNIQUE,
  operation_type varchar(40) NOT NULL,
  warehouse_no bigint NOT NULL,
  gtin varchar(14) NOT NULL, serial_no varchar(100),
  batch_no varchar(100), expiry_date date, document_no bigint,
  status varchar(30) NOT NULL DEFAULT 'AWAITING_SPEC',
  attempts integer NOT NULL DEFAULT 0, last_error text,
  created_at timestamptz NOT NULL DEFAULT now(), sent_at timestamptz,
  CONSTRAINT ck_pharmacy_outbox_status CHECK
    (status IN ('AWAITING_SPEC','READY','SENDING','ACCEPTED','REJECTED','RETRY'))
);
CREATE INDEX IF NOT EXISTS ix_pharmacy_rsd_outbox_status
  ON pritezo.pharmacy_rsd_outbox(status,created_at);
"""),
        new(130231, "shisha-activity-and-tobacco-fee", """
ALTER TABLE pritezo.fwatir_sale ADD COLUMN IF NOT EXISTS business_activity varchar(20);
ALTER TABLE pritezo.items ADD COLUMN IF NOT EXISTS business_activity varchar(20);
ALTER TABLE pritezo.items ADD COLUMN IF NOT EXISTS tobacco_fee numeric(18,4) NOT NULL DEFAULT 0;
ALTER TABLE pritezo.items ADD CONSTRAINT items_tobacco_fee_nonnegative CHECK (tobacco_fee >= 0);
ALTER TABLE pritezo.tafasil_sale ADD COLUMN IF NOT EXISTS tobacco_fee numeric(18,4) NOT NULL DEFAULT 0;
ALTER TABLE pritezo.tafasil_sale ADD CONSTRAINT sale_tobacco_fee_nonnegative CHECK (tobacco_fee >= 0);
"""),
    ];

    /// <summary>
    /// Runs the whole gate on a single connection; it returns normally only when every listed
    /// migration is either already recorded with a matching checksum or newly applied and
    /// committed, and otherwise rethrows after updating Status.
    /// </summary>
    public async Task MigrateAsync(CancellationToken ct = default)
    {
        // Marks the run as started before the connection opens, so a failure to connect is still
        // reported through the catch below with the running flag cleared.
        _status = new MigrationStatus(true, false, null, null, 0, null);
        // One connection carries the lock, every migration and the unlock; session advisory locks
        // belong to the connection that took them, so the unlock must go out on this same cn.
        await using var cn = new NpgsqlConnection(_connectionString);
        await cn.OpenAsync(ct);
        // Scoped in its own block so the lock command is disposed before the try starts, while the
        // lock itself stays held until the finally releases it.
        await using (var takeLock = cn.CreateCommand())
        {
            // pg_advisory_lock waits until no other session holds the same key; hashtext turns the
            // fixed name into that key, so two API instances starting together apply migrations
            // one after the other instead of both at once.
            takeLock.CommandText =
                "SELECT pg_advisory_lock(hashtext('PRITEZO_SCHEMA_MIGRATIONS'))";
            await takeLock.ExecuteNonQueryAsync(ct);
        }
        try
        {
            // The ledger tables must exist before ReadAppliedAsync queries them; on a new database
            // this call is what creates them.
            await EnsureLedgerAsync(cn, ct);
            // The reader is fully disposed when this returns, which matters because the connection
            // can carry only one open reader while the loop below issues further commands.
            var applied = await ReadAppliedAsync(cn, ct);
            // Counts only migrations applied during this run; if the ledger already lists every
            // migration except the last two, this ends at 2.
            var completed = 0;
            // Sorting by Sequence means the array order does not decide the run order; a migration
            // added with a lower number than one already applied would still run, just later in
            // time.
            foreach (var migration in Migrations.OrderBy(x => x.Sequence))
            {
                // Hashes the exact SQL text, so changing a single character or a whitespace in a
                // listed migration produces a different checksum from the one stored.
                var checksum = Checksum(migration.Sql);
                // Ledger rows whose sequence no longer appears in the list are never looked at;
                // only listed migrations are checked.
                if (applied.TryGetValue(migration.Sequence, out var existing))
                {
                    // Convert.ToHexString returns uppercase hex, and the comparison ignores case
                    // so a stored value written in lowercase still matches the same hash.
                    if (!string.Equals(existing, checksum, StringComparison.OrdinalIgnoreCase))
                    {
                        // Stops the whole run at the first mismatch, so every later migration
                        // stays unapplied and the caller sees the failing sequence in the message.
                        throw new InvalidOperationException(
                            $"DATABASE_MIGRATION_CHECKSUM_MISMATCH:{migration.Sequence}");
                    }
                    // An already-applied migration with a matching checksum is skipped, never
                    // re-run, and does not add to completed.
                    continue;
                }
                // Published before execution starts, so if this migration fails the catch below
                // can still report its sequence and name from the current snapshot.
                _status = new MigrationStatus(
                    true, false, migration.Sequence, migration.Name, completed, null);
                // The migration SQL and its ledger row share this transaction, so either both are
                // committed or neither is, and a failed migration is retried on the next start.
                await using var tx = await cn.BeginTransactionAsync(ct);
                try
                {
                    // The whole multi-statement script goes out as one command; PostgreSQL runs
                    // every statement in it inside the enclosing transaction.
                    await using var command = cn.CreateCommand();
                    // Without this assignment the command would not join tx, and its changes could
                    // not be rolled back together with the ledger insert.
                    command.Transaction = tx;
                    command.CommandText = migration.Sql;
                    // Allows 300 seconds per migration script, since a statement such as a table
                    // rewrite can outlast the default command timeout.
                    command.CommandTimeout = 300;
                    await command.ExecuteNonQueryAsync(ct);

                    // Records the sequence, name, checksum and version inside the same
                    // transaction, so the ledger row exists exactly when the schema change does.
                    await using var insert = cn.CreateCommand();
                    insert.Transaction = tx;
                    insert.CommandText = """
INSERT INTO public.pritezo_schema_migrations
  (sequence,name,checksum,application_version,applied_at)
VALUES (@sequence,@name,@checksum,@version,now())
""";
                    // Typed parameters match the ledger's integer and varchar columns; the
                    // sequence column is the primary key, so a second row for the same sequence
                    // would make this insert fail.
                    insert.Parameters.Add("sequence", NpgsqlTypes.NpgsqlDbType.Integer).Value =
                        migration.Sequence;
                    insert.Parameters.Add("name", NpgsqlTypes.NpgsqlDbType.Varchar).Value =
                        migration.Name;
                    insert.Parameters.Add("checksum", NpgsqlTypes.NpgsqlDbType.Varchar).Value =
                        checksum;
                    insert.Parameters.Add("version", NpgsqlTypes.NpgsqlDbType.Varchar).Value =
                        _applicationVersion;
                    // A failure here, for example a name longer than the column allows, rolls back
                    // the migration SQL as well through the catch below.
                    await insert.ExecuteNonQueryAsync(ct);
                    // Once this commit succeeds, later failures in the run leave this migration
                    // applied and recorded.
                    await tx.CommitAsync(ct);
                    // Incremented only after the commit, so AppliedCount in a failure snapshot
                    // counts committed migrations alone.
                    completed++;
                    _logger.LogInformation(
                        "Applied database migration {Sequence} {Name}",
                        migration.Sequence,
                        migration.Name);
                }
                catch (Exception ex)
                {
                    // Uses CancellationToken.None so a cancelled ct cannot stop the rollback that
                    // keeps the connection usable for the failure insert and unlock.
                    await tx.RollbackAsync(CancellationToken.None);
                    // Written after the rollback and outside any transaction, so the failure row
                    // persists even though the migration's own changes were undone.
                    await RecordFailureAsync(cn, migration, ex, CancellationToken.None);
                    // The outer catch turns this into the failed status, logs it and rethrows to
                    // the caller.
                    throw;
                }
            }
            // Reached only when the loop ends without an exception: the running flag is cleared,
            // the success flag is set and completed is reported.
            _status = new MigrationStatus(false, true, null, null, completed, null);
        }
        catch (Exception ex)
        {
            // Keeps the sequence, name and count from the last snapshot, so the status names the
            // migration that was running when the error happened, or none when the failure came
            // from the lock, ledger or checksum check.
            _status = new MigrationStatus(
                false, false, _status.Sequence, _status.Name, _status.AppliedCount, ex.Message);
            // Logged at critical level because the exception is rethrown and stops startup.
            _logger.LogCritical(ex,
                "Database migration gate failed. The API will not start.");
            // Rethrowing keeps the API from starting on a partly migrated schema.
            throw;
        }
        finally
        {
            // Runs on success and failure alike, and uses CancellationToken.None so a cancelled
            // startup still releases the lock for other instances.
            await using var unlock = cn.CreateCommand();
            unlock.CommandText =
                "SELECT pg_advisory_unlock(hashtext('PRITEZO_SCHEMA_MIGRATIONS'))";
            await unlock.ExecuteNonQueryAsync(CancellationToken.None);
        }
    }

    /// <summary>
    /// Creates the ledger and failure tables when missing; CREATE TABLE IF NOT EXISTS makes this a
    /// no-op on every later start.
    /// </summary>
    private static async Task EnsureLedgerAsync(NpgsqlConnection cn, CancellationToken ct)
    {
        await using var command = cn.CreateCommand();
        // checksum is varchar(64) because a SHA-256 hash is 32 bytes, which is 64 hex characters.
        command.CommandText = """
CREATE TABLE IF NOT EXISTS public.pritezo_schema_migrations(
  sequence integer PRIMARY KEY,
  name varchar(160) NOT NULL,
  checksum varchar(64) NOT NULL,
  application_version varchar(40) NOT NULL,
  applied_at timestamptz NOT NULL DEFAULT now()
);
CREATE TABLE IF NOT EXISTS public.pritezo_schema_migration_failures(
  id bigserial PRIMARY KEY,
  sequence integer NOT NULL,
  name varchar(160) NOT NULL,
  application_version varchar(40) NOT NULL,
  failed_at timestamptz NOT NULL DEFAULT now(),
  error text NOT NULL
);
""";
        // Runs outside any transaction, so the tables exist even if the first migration later
        // fails.
        await command.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Returns a map from sequence to stored checksum; an empty ledger gives an empty map, and
    /// every listed migration is then applied.
    /// </summary>
    private static async Task<Dictionary<int, string>> ReadAppliedAsync(
        NpgsqlConnection cn,
        CancellationToken ct)
    {
        var result = new Dictionary<int, string>();
        await using var command = cn.CreateCommand();
        command.CommandText =
            "SELECT sequence,checksum FROM public.pritezo_schema_migrations ORDER BY sequence";
        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            // sequence is the ledger's primary key, so each key is written once; the indexer is
            // used instead of Add all the same.
            result[reader.GetInt32(0)] = reader.GetString(1);
        }
        // Reader and command are disposed as the method returns, freeing the connection for the
        // migration commands.
        return result;
    }

    /// <summary>
    /// Logs one failure row per failed migration attempt, with the full exception text, so the
    /// reason survives the rollback.
    /// </summary>
    private async Task RecordFailureAsync(
        NpgsqlConnection cn,
        Migration migration,
        Exception ex,
        CancellationToken ct)
    {
        // No transaction is attached; the insert commits on its own after the migration
        // transaction has already been rolled back.
        await using var command = cn.CreateCommand();
        command.CommandText = """
INSERT INTO public.pritezo_schema_migration_failures
  (sequence,name,application_version,error)
VALUES (@sequence,@name,@version,@error)
""";
        command.Parameters.Add("sequence", NpgsqlTypes.NpgsqlDbType.Integer).Value =
            migration.Sequence;
        command.Parameters.Add("name", NpgsqlTypes.NpgsqlDbType.Varchar).Value =
            migration.Name;
        command.Parameters.Add("version", NpgsqlTypes.NpgsqlDbType.Varchar).Value =
            _applicationVersion;
        // ex.ToString() stores the exception type, message, inner exceptions and stack trace,
        // which the text column can hold at any length.
        command.Parameters.Add("error", NpgsqlTypes.NpgsqlDbType.Text).Value =
            ex.ToString();
        // Called with CancellationToken.None from MigrateAsync, so cancellation does not skip the
        // failure record.
        await command.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Encodes the SQL as UTF-8, hashes it with SHA-256 and returns 64 uppercase hex characters,
    /// the value stored in and compared against the ledger.
    /// </summary>
    private static string Checksum(string sql) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sql)));

    /// <summary>
    /// Sequence is the ledger key and the run order, Name is stored in ledger and failure rows, and
    /// Sql is both executed and hashed for the checksum.
    /// </summary>
    private sealed record Migration(int Sequence, string Name, string Sql);
}
