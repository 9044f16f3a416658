/*
 * Checks whether a user may look up a sale for WhatsApp sending, and manages salon technicians,
 * the service tasks tied to sale lines, and a technician commission report. Each public method
 * opens its own PostgreSQL connection. The salon methods first call EnsureSalonSchemaAsync so the
 * salon tables and index exist before any read or write. The save and status-update methods write
 * and then re-read through the list queries, so the rows they return use the same mapping as the
 * lists. Rejections surface as exceptions carrying a code string, not as return values.
 */
using System.Collections.Concurrent;
using System.Globalization;
using DalviVex.Api.Contracts;
using Npgsql;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway : IOracleSalesGateway
{
    /// <summary>
    /// Runs two checks in order. The window-permission check throws UnauthorizedAccessException
    /// first, so sale visibility is only queried for a user with view and query rights. After that
    /// the method either returns normally or throws InvalidOperationException.
    /// </summary>
    public async Task EnsureSaleWhatsAppAllowedAsync(long userNo, long saleNo, CancellationToken ct)
    {
        await using var cn = new NpgsqlConnection(_connectionString);
        await cn.OpenAsync(ct);
        await RequireSaleWhatsAppQueryPermissionAsync(cn, userNo, ct);

        await using var sale = cn.CreateCommand();
        // The sale must have TYPE_OP 1 to 4 and F_DELETE null or 1. It is visible when its owner
        // (US_NO, falling back to USER_NO) is the user, or when the user has MANAGER or STATE_JARD
        // set to 1. Both :U placeholders bind to the single U parameter.
        sale.CommandText = """
            SELECT EXISTS(SELECT 1 FROM FWATIR_SALE F
             WHERE F.FS_NO=:F AND F.TYPE_OP IN(1,2,3,4)
               AND COALESCE(F.F_DELETE,1)=1
               AND (COALESCE(F.US_NO,F.USER_NO)=:U OR EXISTS(SELECT 1 FROM USERS X WHERE X.US_NO=:U AND (COALESCE(X.MANAGER,0)=1 OR COALESCE(X.STATE_JARD,0)=1))))
            """;
        sale.Parameters.Add("F", NpgsqlTypes.NpgsqlDbType.Bigint).Value = saleNo;
        sale.Parameters.Add("U", NpgsqlTypes.NpgsqlDbType.Bigint).Value = userNo;
        var visible = await sale.ExecuteScalarAsync(ct);
        // One error code covers both a sale that does not exist and a sale the user may not see.
        if (!Convert.ToBoolean(visible)) throw new InvalidOperationException("SALE_NOT_FOUND_OR_NOT_ALLOWED");
    }

    /// <summary>
    /// Passes only if the user is neither locked nor deleted (null counts as 0) and holds both
    /// W_VIEW and W_QUERY on at least one listed sale window. W_NAMEE is lowercased before the
    /// comparison, so its stored case does not matter.
    /// </summary>
    private static async Task RequireSaleWhatsAppQueryPermissionAsync(NpgsqlConnection cn, long userNo, CancellationToken ct)
    {
        await using var permission = cn.CreateCommand();
        permission.CommandText = "SELECT EXISTS(SELECT 1 FROM PR_USERS P JOIN APP_WINDOW W ON W.WIN_NO=P.WIN_NO AND W.AD_NO=P.AD_NO JOIN USERS U ON U.US_NO=P.US_NO WHERE P.US_NO=:U AND COALESCE(U.US_LOCK,0)=0 AND COALESCE(U.US_DELETE,0)=0 AND COALESCE(P.W_VIEW,0)=1 AND COALESCE(P.W_QUERY,0)=1 AND LOWER(W.W_NAMEE) IN('fwatir_dalvivex','fwatir_sale_point2','fwatir_sale_touch','fwatir_sale_pointtouch','fwatir_sale_salon','fwatir_sale_flexible'))";
        permission.Parameters.Add("U", NpgsqlTypes.NpgsqlDbType.Bigint).Value = userNo;
        var allowed = await permission.ExecuteScalarAsync(ct);
        if (!Convert.ToBoolean(allowed)) throw new UnauthorizedAccessException("SALE_QUERY_PERMISSION_DENIED");
    }

    // مخطط مستقل وآمن: لا يلمس F_SALE/TAFASIL_SALE/WAITER وإنما يربط صفوفها
    // ببطاقة المهمة. كل صف خدمة أصلي له حالة مستقلة عن المنتجات والطباعة.
    private static async Task EnsureSalonSchemaAsync(NpgsqlConnection cn, NpgsqlTransaction? tx, CancellationToken ct)
    {
        // tx may be null. Every caller in this file passes null, so the DDL runs outside any
        // transaction.
        await using var c = cn.CreateCommand(); c.Transaction = tx;
        // IF NOT EXISTS makes the script idempotent, so it can run at the start of every salon
        // call. UNIQUE(SALE_NO,LINE_NO) allows at most one task per sale line. The foreign key
        // means each task needs an existing technician row, which is why technician removal here
        // only clears a flag.
        c.CommandText = """
            CREATE TABLE IF NOT EXISTS SALON_TECHNICIANS(
              TECHNICIAN_NO BIGSERIAL PRIMARY KEY, NAME VARCHAR(160) NOT NULL, MOBILE VARCHAR(40),
              BRANCH_NO BIGINT NOT NULL DEFAULT 1, SPECIALTY VARCHAR(200), COMMISSION_TYPE VARCHAR(12) NOT NULL DEFAULT 'percent',
              COMMISSION_VALUE NUMERIC(14,4) NOT NULL DEFAULT 0, ACTIVE NUMERIC(1) NOT NULL DEFAULT 1,
              CREATED_AT TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP, UPDATED_AT TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP);
            CREATE TABLE IF NOT EXISTS SALON_SERVICE_TASKS(
              TASK_ID BIGSERIAL PRIMARY KEY, SALE_NO BIGINT NOT NULL, INVOICE_NO VARCHAR(80) NOT NULL,
              LINE_NO INTEGER NOT NULL, ITEM_NO BIGINT NOT NULL, SERVICE_NAME VARCHAR(250) NOT NULL,
              QUANTITY NUMERIC(14,4) NOT NULL, LINE_TOTAL NUMERIC(14,4) NOT NULL DEFAULT 0,
              TECHNICIAN_NO BIGINT NOT NULL REFERENCES SALON_TECHNICIANS(TECHNICIAN_NO),
              STATUS VARCHAR(20) NOT NULL DEFAULT 'pending', CREATED_AT TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP,
              STARTED_AT TIMESTAMP, COMPLETED_AT TIMESTAMP, UNIQUE(SALE_NO,LINE_NO));
            CREATE INDEX IF NOT EXISTS IX_SALON_TASK_TECH_STATUS ON SALON_SERVICE_TASKS(TECHNICIAN_NO,STATUS,CREATED_AT);
            """;
        await c.ExecuteNonQueryAsync(ct);
    }

    public async Task<IReadOnlyList<SalonTechnician>> GetSalonTechniciansAsync(long userNo, bool activeOnly, CancellationToken ct)
    {
        await using var cn = new NpgsqlConnection(_connectionString); await cn.OpenAsync(ct); await EnsureSalonSchemaAsync(cn, null, ct);
        await using var c = cn.CreateCommand();
        // When :A is 0 the filter is always true and every technician is returned; when it is 1
        // only active ones are. Active rows sort before inactive ones, then by name.
        c.CommandText = "SELECT TECHNICIAN_NO,NAME,COALESCE(MOBILE,''),BRANCH_NO,COALESCE(SPECIALTY,''),COMMISSION_TYPE,COMMISSION_VALUE,ACTIVE FROM SALON_TECHNICIANS WHERE (:A=0 OR ACTIVE=1) ORDER BY ACTIVE DESC,NAME";
        c.Parameters.Add("A", NpgsqlTypes.NpgsqlDbType.Integer).Value = activeOnly ? 1 : 0;
        // MOBILE and SPECIALTY are coalesced to empty strings in SQL, so the mapping never reads
        // DBNull for them. ACTIVE becomes a bool by comparing it to 1.
        var rows = new List<SalonTechnician>(); await using var r = await c.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) rows.Add(new(Convert.ToInt64(r.GetValue(0)), r.GetString(1), r.GetString(2), Convert.ToInt64(r.GetValue(3)), r.GetString(4), r.GetString(5), Convert.ToDecimal(r.GetValue(6)), Convert.ToInt32(r.GetValue(7))==1));
        return rows;
    }
    public async Task<SalonTechnician> SaveSalonTechnicianAsync(SalonTechnicianSaveRequest x, CancellationToken ct)
    {
        // Whitespace-only names are rejected before any connection is opened.
        if (string.IsNullOrWhiteSpace(x.Name)) throw new ArgumentException("TECHNICIAN_NAME_REQUIRED");
        await using var cn = new NpgsqlConnection(_connectionString); await cn.OpenAsync(ct); await EnsureSalonSchemaAsync(cn, null, ct);
        await using var c = cn.CreateCommand();
        // A null TechnicianNo inserts a new row; otherwise the matching row is updated. If no row
        // matches, RETURNING yields nothing and ExecuteScalarAsync gives null. Convert.ToInt64
        // turns that null into 0, and the closing Single throws unless a technician with id 0
        // exists.
        c.CommandText = x.TechnicianNo is null
            ? "INSERT INTO SALON_TECHNICIANS(NAME,MOBILE,BRANCH_NO,SPECIALTY,COMMISSION_TYPE,COMMISSION_VALUE,ACTIVE) VALUES(:N,:M,:B,:S,:T,:V,:A) RETURNING TECHNICIAN_NO"
            : "UPDATE SALON_TECHNICIANS SET NAME=:N,MOBILE=:M,BRANCH_NO=:B,SPECIALTY=:S,COMMISSION_TYPE=:T,COMMISSION_VALUE=:V,ACTIVE=:A,UPDATED_AT=CURRENT_TIMESTAMP WHERE TECHNICIAN_NO=:I RETURNING TECHNICIAN_NO";
        c.Parameters.Add("N", NpgsqlTypes.NpgsqlDbType.Varchar).Value = x.Name.Trim();
        c.Parameters.Add("M", NpgsqlTypes.NpgsqlDbType.Varchar).Value = (object?)x.Mobile?.Trim() ?? DBNull.Value;
        // A missing branch falls back to 1, the same as the column default.
        c.Parameters.Add("B", NpgsqlTypes.NpgsqlDbType.Bigint).Value = x.BranchNo ?? 1;
        c.Parameters.Add("S", NpgsqlTypes.NpgsqlDbType.Varchar).Value = (object?)x.Specialty?.Trim() ?? DBNull.Value;
        // Any value other than exactly "fixed" (case-sensitive) is stored as "percent".
        c.Parameters.Add("T", NpgsqlTypes.NpgsqlDbType.Varchar).Value = x.CommissionType == "fixed" ? "fixed" : "percent";
        // Negative commission values are clamped, so -5 is stored as 0.
        c.Parameters.Add("V", NpgsqlTypes.NpgsqlDbType.Numeric).Value = Math.Max(0, x.CommissionValue);
        // Only an explicit false stores 0; null or true stores 1.
        c.Parameters.Add("A", NpgsqlTypes.NpgsqlDbType.Integer).Value = x.Active == false ? 0 : 1;
        if (x.TechnicianNo is not null) c.Parameters.Add("I", NpgsqlTypes.NpgsqlDbType.Bigint).Value = x.TechnicianNo.Value;
        var id = Convert.ToInt64(await c.ExecuteScalarAsync(ct));
        // نعيد البطاقة نفسها حتى تعكس الحقول المرحلة ما حفظته الواجهة.
        return (await GetSalonTechniciansAsync(x.UserNo, false, ct)).Single(v => v.TechnicianNo == id);
    }
    public async Task DeleteSalonTechnicianAsync(long userNo, long id, CancellationToken ct)
    {
        await using var cn = new NpgsqlConnection(_connectionString); await cn.OpenAsync(ct); await EnsureSalonSchemaAsync(cn, null, ct);
        // Soft delete: the row stays so that existing tasks still join to it in the task list and
        // the report. An unknown id updates no rows and raises no error.
        await using var c = cn.CreateCommand(); c.CommandText = "UPDATE SALON_TECHNICIANS SET ACTIVE=0,UPDATED_AT=CURRENT_TIMESTAMP WHERE TECHNICIAN_NO=:I"; c.Parameters.Add("I", NpgsqlTypes.NpgsqlDbType.Bigint).Value = id; await c.ExecuteNonQueryAsync(ct);
    }
    public async Task<IReadOnlyList<SalonTaskRow>> GetSalonTasksAsync(long userNo, long? technicianNo, string? status, DateTime? from, DateTime? to, CancellationToken ct)
    {
        await using var cn = new NpgsqlConnection(_connectionString); await cn.OpenAsync(ct); await EnsureSalonSchemaAsync(cn, null, ct);
        await using var c = cn.CreateCommand();
        // Each filter is skipped when its parameter is null. With no end bound, CREATED_AT <
        // CREATED_AT + 1 second is always true, so every row passes.
        c.CommandText = "SELECT S.TASK_ID,S.SALE_NO,S.INVOICE_NO,S.LINE_NO,S.ITEM_NO,S.SERVICE_NAME,S.QUANTITY,S.TECHNICIAN_NO,T.NAME,S.STATUS,S.CREATED_AT,S.STARTED_AT,S.COMPLETED_AT FROM SALON_SERVICE_TASKS S JOIN SALON_TECHNICIANS T ON T.TECHNICIAN_NO=S.TECHNICIAN_NO WHERE (:T IS NULL OR S.TECHNICIAN_NO=:T) AND (:S IS NULL OR S.STATUS=:S) AND S.CREATED_AT>=COALESCE(:F,S.CREATED_AT) AND S.CREATED_AT<COALESCE(:E,S.CREATED_AT+INTERVAL '1 second') ORDER BY S.TASK_ID DESC";
        c.Parameters.Add("T", NpgsqlTypes.NpgsqlDbType.Bigint).Value = (object?)technicianNo ?? DBNull.Value;
        // A blank or whitespace status counts as no filter; any other status is compared exactly.
        c.Parameters.Add("S", NpgsqlTypes.NpgsqlDbType.Varchar).Value = (object?)(string.IsNullOrWhiteSpace(status)?null:status) ?? DBNull.Value;
        c.Parameters.Add("F", NpgsqlTypes.NpgsqlDbType.Timestamp).Value = (object?)from ?? DBNull.Value;
        // The end bound is exclusive and pushed one day past to. A to of midnight on day D gives E
        // of midnight on D+1, so all of day D is included. A to with a time of day moves the
        // cut-off to that time on the next day.
        c.Parameters.Add("E", NpgsqlTypes.NpgsqlDbType.Timestamp).Value = (object?)to?.AddDays(1) ?? DBNull.Value;
        // STARTED_AT and COMPLETED_AT are nullable and map to null when absent.
        var rows=new List<SalonTaskRow>(); await using var r=await c.ExecuteReaderAsync(ct);
        while(await r.ReadAsync(ct)) rows.Add(new(Convert.ToInt64(r.GetValue(0)),Convert.ToInt64(r.GetValue(1)),r.GetString(2),r.GetInt32(3),Convert.ToInt64(r.GetValue(4)),r.GetString(5),Convert.ToDecimal(r.GetValue(6)),Convert.ToInt64(r.GetValue(7)),r.GetString(8),r.GetString(9),r.GetDateTime(10),r.IsDBNull(11)?null:r.GetDateTime(11),r.IsDBNull(12)?null:r.GetDateTime(12)));
        return rows;
    }
    public async Task<SalonTaskRow> UpdateSalonTaskStatusAsync(long userNo, long taskId, string status, CancellationToken ct)
    {
        // Status is checked against the four values case-sensitively before any database work.
        if (!new[]{"pending","started","completed","cancelled"}.Contains(status)) throw new ArgumentException("SALON_TASK_STATUS_INVALID");
        await using var cn = new NpgsqlConnection(_connectionString); await cn.OpenAsync(ct); await EnsureSalonSchemaAsync(cn, null, ct);
        await using var c=cn.CreateCommand();
        // STARTED_AT is set only on the first move to 'started', because COALESCE keeps an earlier
        // time. COMPLETED_AT is overwritten on every move to 'completed'. Moves to 'pending' or
        // 'cancelled' leave both timestamps unchanged.
        c.CommandText="UPDATE SALON_SERVICE_TASKS SET STATUS=:S,STARTED_AT=CASE WHEN :S='started' THEN COALESCE(STARTED_AT,CURRENT_TIMESTAMP) ELSE STARTED_AT END,COMPLETED_AT=CASE WHEN :S='completed' THEN CURRENT_TIMESTAMP ELSE COMPLETED_AT END WHERE TASK_ID=:I";
        c.Parameters.Add("S",NpgsqlTypes.NpgsqlDbType.Varchar).Value=status; c.Parameters.Add("I",NpgsqlTypes.NpgsqlDbType.Bigint).Value=taskId; await c.ExecuteNonQueryAsync(ct);
        // Reloads all tasks without filters and picks this one. For an unknown taskId the update
        // touches no rows and Single throws InvalidOperationException.
        return (await GetSalonTasksAsync(userNo,null,null,null,null,ct)).Single(x=>x.TaskId==taskId);
    }
    // تقرير إعداد الأجر: يعتمد على سطر الخدمة المحفوظ وحساب
    // TAFASIL_SALE الأصلي، ثم يحسب ضريبة السطر وعمولة الفني من نفس القيمة.
    public async Task<IReadOnlyList<SalonTechnicianReportRow>> GetSalonTechnicianReportAsync(long userNo, DateTime from, DateTime to, long? technicianNo, CancellationToken ct)
    {
        await using var cn = new NpgsqlConnection(_connectionString); await cn.OpenAsync(ct); await EnsureSalonSchemaAsync(cn, null, ct);
        await using var c = cn.CreateCommand();
        // LINE_TOTAL is treated as tax-inclusive. With LINE_TOTAL 115 and TEXPERCENT 15, the
        // pre-tax amount is 100.00 and the tax is 15.00; with no matching detail row, the rate is
        // 0 and the tax is 0. Percent commission applies to the tax-inclusive total, so 10% of 115
        // gives 11.50. Fixed commission multiplies by quantity, so 5 × 2 gives 10.00. Tasks with
        // no sale header are kept, because the COALESCE on F_DELETE yields 1. The date column
        // falls back from FS_DATETIME to FS_DATE to the task's creation time.
        c.CommandText = """
SELECT T.TECHNICIAN_NO,T.NAME,COALESCE(F.FS_DATETIME,F.FS_DATE,S.CREATED_AT),S.SALE_NO,S.INVOICE_NO,
       S.LINE_NO,S.ITEM_NO,S.SERVICE_NAME,S.QUANTITY,
       ROUND(S.LINE_TOTAL*100/(100+COALESCE(D.TEXPERCENT,0)),2) AMOUNT_BEFORE_TAX,
       ROUND(S.LINE_TOTAL-(S.LINE_TOTAL*100/(100+COALESCE(D.TEXPERCENT,0))),2) TAX_AMOUNT,
       ROUND(S.LINE_TOTAL,2) AMOUNT_INCLUDING_TAX,
       ROUND(CASE WHEN T.COMMISSION_TYPE='fixed' THEN T.COMMISSION_VALUE*S.QUANTITY
                  ELSE S.LINE_TOTAL*T.COMMISSION_VALUE/100 END,2) COMMISSION
  FROM SALON_SERVICE_TASKS S
  JOIN SALON_TECHNICIANS T ON T.TECHNICIAN_NO=S.TECHNICIAN_NO
  LEFT JOIN FWATIR_SALE F ON F.FS_NO=S.SALE_NO
  LEFT JOIN TAFASIL_SALE D ON D.FS_NO=S.SALE_NO AND COALESCE(D.M,0)=S.LINE_NO
 WHERE S.CREATED_AT>=:F AND S.CREATED_AT<:E
   AND (:T IS NULL OR S.TECHNICIAN_NO=:T)
   AND COALESCE(F.F_DELETE,1)=1
 ORDER BY T.NAME,COALESCE(F.FS_DATETIME,F.FS_DATE,S.CREATED_AT),S.SALE_NO,S.LINE_NO
""";
        // Both bounds are truncated to dates, and the end bound is the day after to, so both whole
        // days are covered.
        c.Parameters.Add("F", NpgsqlTypes.NpgsqlDbType.Timestamp).Value = from.Date;
        c.Parameters.Add("E", NpgsqlTypes.NpgsqlDbType.Timestamp).Value = to.Date.AddDays(1);
        c.Parameters.Add("T", NpgsqlTypes.NpgsqlDbType.Bigint).Value = (object?)technicianNo ?? DBNull.Value;
        // Columns are read by position into the record constructor, so any change to the SELECT
        // order must be mirrored here.
        var rows = new List<SalonTechnicianReportRow>(); await using var r = await c.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) rows.Add(new(
            Convert.ToInt64(r.GetValue(0)), r.GetString(1), r.GetDateTime(2), Convert.ToInt64(r.GetValue(3)),
            r.GetString(4), r.GetInt32(5), Convert.ToInt64(r.GetValue(6)), r.GetString(7),
            Convert.ToDecimal(r.GetValue(8)), Convert.ToDecimal(r.GetValue(9)),
            Convert.ToDecimal(r.GetValue(10)), Convert.ToDecimal(r.GetValue(11)),
            Convert.ToDecimal(r.GetValue(12))));
        return rows;
    }
    /// <summary>
    /// Lowercases kind with the invariant culture and maps it to an operation code, a file type and
    /// a label. "issue" gives 10 and "receipt" gives 11; any other kind throws
    /// InvalidOperationException.
    /// </summary>
    private static (int Oper, string FileType, string Label) StockOrderKind(string kind) => kind.ToLowerInvariant() switch
    {
        "issue" => (10, "stock_issue", "أمر صرف مخزني"), "receipt" => (11, "stock_receipt", "أمر توريد مخزني"), _ => throw new InvalidOperationException("STOCK_ORDER_KIND_INVALID")
    };
}
