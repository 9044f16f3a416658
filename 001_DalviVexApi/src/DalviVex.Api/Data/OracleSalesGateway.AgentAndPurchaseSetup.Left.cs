/*
 * Reads per-agent sales figures, agent closing records and the lookup data a purchase screen
 * starts from. Each method opens its own Npgsql connection, which is disposed on return. The two
 * agent reports first call RequireFormPermissionAsync on that connection, then bind a day-based
 * window in which `to` is pushed one day forward so the whole last day counts.
 * GetPurchaseSetupAsync runs a chain of small queries on one connection, disposing each reader
 * before the next command starts, and packs the results plus a fixed branch list into a
 * PurchaseSetup.
 */
using System.Data.Common;
using System.Globalization;
using System.Buffers.Text;
using Npgsql;
using DalviVex.Api.Contracts;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway : IOracleSalesGateway
{
    public async Task<IReadOnlyList<AgentMovementRow>> GetAgentMovementAsync(
        long userNo, DateTime from, DateTime to, long? selectedUserNo, long? activityNo, CancellationToken ct)
    {
        await using var cn = new NpgsqlConnection(_connectionString);
        await cn.OpenAsync(ct);
        await RequireFormPermissionAsync(cn, userNo, "USER_SALE_MOVEMENT", "query", ct);
        await using var c = cn.CreateCommand();
        // One row per USER_NO holds five SUM/COUNT pairs, each over a pair of TYPE_OP codes
        // ((1,2), (7,8), (3,4), (11,12), (9,10)), followed by the latest FS_DATE. Only rows with
        // F_DELETE null or 1 and TAX_TYPE 1 are counted. A SUM with no matching row yields NULL
        // rather than zero, because its CASE has no ELSE.
        c.CommandText = @"SELECT H.USER_NO,COALESCE(U.US_NAME,U.U_NAME,''),SUM(CASE WHEN H.TYPE_OP IN(1,2) THEN H.BILL_TOTAL END),COUNT(CASE WHEN H.TYPE_OP IN(1,2) THEN 1 END),SUM(CASE WHEN H.TYPE_OP IN(7,8) THEN H.BILL_TOTAL END),COUNT(CASE WHEN H.TYPE_OP IN(7,8) THEN 1 END),SUM(CASE WHEN H.TYPE_OP IN(3,4) THEN H.BILL_TOTAL END),COUNT(CASE WHEN H.TYPE_OP IN(3,4) THEN 1 END),SUM(CASE WHEN H.TYPE_OP IN(11,12) THEN H.BILL_TOTAL END),COUNT(CASE WHEN H.TYPE_OP IN(11,12) THEN 1 END),SUM(CASE WHEN H.TYPE_OP IN(9,10) THEN H.BILL_TOTAL END),COUNT(CASE WHEN H.TYPE_OP IN(9,10) THEN 1 END),MAX(H.FS_DATE)
FROM FWATIR_SALE H LEFT JOIN USERS U ON U.USER_NO=H.USER_NO WHERE COALESCE(H.F_DELETE,1)=1 AND H.TAX_TYPE=1 AND H.TYPE_OP IN(1,2,3,4,7,8,9,10,11,12) AND H.FS_DATE>=DATE_TRUNC('day',:F) AND H.FS_DATE<DATE_TRUNC('day',:T) AND (:U IS NULL OR H.USER_NO=:U) AND (:A IS NULL OR H.ACT_NO=:A)
GROUP BY H.USER_NO,U.US_NAME,U.U_NAME ORDER BY H.USER_NO";
        // F is the start of from's day and T the start of the day after to, so FS_DATE >= F AND
        // FS_DATE < T keeps every time on the last day. A from and to on the same day give a
        // one-day window.
        c.Parameters.Add("F", NpgsqlTypes.NpgsqlDbType.Date).Value = from.Date;
        c.Parameters.Add("T", NpgsqlTypes.NpgsqlDbType.Date).Value = to.Date.AddDays(1);
        // A null selectedUserNo or activityNo binds DBNull, which makes the matching ':U IS NULL'
        // or ':A IS NULL' test true and drops that filter.
        c.Parameters.Add("U", NpgsqlTypes.NpgsqlDbType.Bigint).Value = selectedUserNo.HasValue ? selectedUserNo.Value : DBNull.Value;
        c.Parameters.Add("A", NpgsqlTypes.NpgsqlDbType.Bigint).Value = activityNo.HasValue ? activityNo.Value : DBNull.Value;
        var rows = new List<AgentMovementRow>();
        await using var r = await c.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) rows.Add(new(Convert.ToInt64(r.GetValue(0).ToString()), r.GetValue(1).ToString(), Money(r,2), Int(r,3), Money(r,4), Int(r,5), Money(r,6), Int(r,7), Money(r,8), Int(r,9), Money(r,10), Int(r,11), Money(r,12), Int(r,13), r.IsDBNull(14)?null:r.GetDateTime(14)));
        return rows;
    }

    public async Task<IReadOnlyList<AgentClosingPeriodRow>> GetAgentClosingsPeriodAsync(
        long userNo, DateTime from, DateTime to, long? selectedUserNo, CancellationToken ct)
    {
        await using var cn = new NpgsqlConnection(_connectionString);
        await cn.OpenAsync(ct);
        await RequireFormPermissionAsync(cn, userNo, "cash_closes_users", "query", ct);
        await using var c = cn.CreateCommand();
        // Every money column is COALESCEd to 0, so a missing figure reads as zero. The inner JOIN
        // to USERS leaves out closings whose USER_NO has no user row. Rows are ordered by
        // C_TRUE_DATE, then U_SALE_NO.
        c.CommandText = "SELECT U.USER_NO,COALESCE(U.US_NAME,U.U_NAME,''),C.U_SALE_NO,C.USER_NO,C.C_DATE,C.C_TRUE_DATE,C.TIME_START,C.TIMUE_END,COALESCE(C.CASH_SALE,0),COALESCE(C.CASH_SALE_PACK,0),COALESCE(C.CASH_BACK,0),COALESCE(C.CASH_BACK_PACK,0),COALESCE(C.DEBIT_SALE,0),COALESCE(C.MADIA,0),COALESCE(C.KHSARA,0),COALESCE(C.FARK_ADD,0),COALESCE(C.FARK_LESS,0) FROM CASH_CLOSES_USERS C JOIN USERS U ON U.USER_NO=C.USER_NO WHERE (:F IS NULL OR C.C_TRUE_DATE>=:F) AND (:T IS NULL OR C.C_TRUE_DATE<:T) AND (:U IS NULL OR C.USER_NO=:U) ORDER BY C.C_TRUE_DATE,C.U_SALE_NO";
        // This is the same half-open day window as the movement report, here applied to
        // C_TRUE_DATE.
        c.Parameters.Add("F", NpgsqlTypes.NpgsqlDbType.Date).Value = from.Date;
        c.Parameters.Add("T", NpgsqlTypes.NpgsqlDbType.Date).Value = to.Date.AddDays(1);
        c.Parameters.Add("U", NpgsqlTypes.NpgsqlDbType.Bigint).Value = selectedUserNo.HasValue ? selectedUserNo.Value : DBNull.Value;
        var rows = new List<AgentClosingPeriodRow>();
        await using var r = await c.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) rows.Add(new(Convert.ToInt64(r.GetValue(0).ToString()), r.GetValue(1).ToString(), Convert.ToInt64(r.GetValue(2).ToString()), Convert.ToInt64(r.GetValue(3).ToString()), r.GetDateTime(4), r.GetDateTime(5), text(r,6), text(r,7), Money(r,8), Money(r,9), Money(r,10), Money(r,11), Money(r,12), Money(r,13), Money(r,14), Money(r,15), Money(r,16)));
        return rows;
    }

    public async Task<PurchaseSetup> GetPurchaseSetupAsync(long userNo, CancellationToken ct)
    {
        await using var cn = new NpgsqlConnection(_connectionString);
        await cn.OpenAsync(ct);
        var warehouses = new List<StorageInfo>();
        // Each command's reader is disposed at the end of its block before the next command runs,
        // because one Npgsql connection serves only one open reader at a time.
        await using (var c = cn.CreateCommand())
        {
            // Only rows whose delete flag equals 1 are listed, sorted by name. The ACTIVITY and
            // KSM queries below follow the same rule.
            c.CommandText = "SELECT F_POX,P_NAME FROM PUTHAT WHERE P_DELETE=1 ORDER BY P_NAME";
            await using var r = await c.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct)) warehouses.Add(new(Convert.ToInt64(r.GetValue(0).ToString()), r.GetValue(1).ToString()!));
        }
        // The branch list is fixed in code and is not read from the database.
        var branches = new[]
        {
            new BranchInfo(1, "Riyadh", "P", 1),
            new BranchInfo(2, "Jeddah", "P", 1),
            new BranchInfo(3, "Abha", "P", 1)
        };
        var activities = new List<ActivityInfo>();
        await using (var c = cn.CreateCommand())
        {
            c.CommandText = "SELECT ACT_NO,ACT_NAME FROM ACTIVITY WHERE ACT_DELETE=1 ORDER BY ACT_NAME";
            await using var r = await c.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct)) activities.Add(new(Convert.ToInt64(r.GetValue(0).ToString()), r.GetValue(1).ToString()!));
        }
        var ksm = new List<KsmInfo>();
        await using (var c = cn.CreateCommand())
        {
            c.CommandText = "SELECT KSM_NO,KSM_NAME FROM KSM WHERE KSM_DELETE=1 ORDER BY KSM_NAME";
            await using var r = await c.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct)) ksm.Add(new(Convert.ToInt64(r.GetValue(0).ToString()), r.GetValue(1).ToString()!));
        }
        var fixedValues = new List<FixedValueRow>();
        await using (var c = cn.CreateCommand())
        {
            // An aggregate with no GROUP BY always returns exactly one row, so fixedValues ends
            // with a single entry. For each CODE from 1 to 7 it holds the stored NAME among
            // TYPE_NO 1 or 4, or the hard-coded fallback label when no such row exists.
            c.CommandText = "SELECT COALESCE(MAX(CASE WHEN CODE=1 THEN NAME END),'كاش'),COALESCE(MAX(CASE WHEN CODE=2 THEN NAME END),'تحويل بنكي'),COALESCE(MAX(CASE WHEN CODE=3 THEN NAME END),'مدين'),COALESCE(MAX(CASE WHEN CODE=4 THEN NAME END),'دائن'),COALESCE(MAX(CASE WHEN CODE=5 THEN NAME END),'غير محدد'),COALESCE(MAX(CASE WHEN CODE=6 THEN NAME END),'بطاقة شبكة'),COALESCE(MAX(CASE WHEN CODE=7 THEN NAME END),'شيك') FROM PRITEZO_FIXED_VALUES WHERE TYPE_NO IN (1,4)";
            await using var r = await c.ExecuteReaderAsync(ct);
            if (await r.ReadAsync(ct)) fixedValues.Add(new(r.GetValue(0).ToString()!, r.GetValue(1).ToString()!, r.GetValue(2).ToString()!, r.GetValue(3).ToString()!, r.GetValue(4).ToString()!, r.GetValue(5).ToString()!, r.GetValue(6).ToString()!));
        }
        // These defaults survive when the user row is missing: no default warehouse and a tax of
        // 15.
        long? defaultWarehouse = null;
        decimal tax = 15;
        await using (var c = cn.CreateCommand())
        {
            // Returns the user's PUT_NO and the TAR_VAL of the highest-numbered SOTAR row with
            // DELETED = 1 dated today or earlier, falling back to 15. An unknown USER_NO returns
            // no row at all.
            c.CommandText = "SELECT U.PUT_NO,COALESCE((SELECT TAR_VAL FROM SOTAR WHERE DELETED=1 AND TAR_DATE<=CURRENT_DATE ORDER BY TAR_NO DESC LIMIT 1),15) FROM USERS U WHERE U.USER_NO=:U";
            c.Parameters.Add("U", NpgsqlTypes.NpgsqlDbType.Bigint).Value = userNo;
            await using var r = await c.ExecuteReaderAsync(ct);
            if (await r.ReadAsync(ct))
            {
                defaultWarehouse = r.IsDBNull(0) ? null : Convert.ToInt64(r.GetValue(0).ToString());
                tax = Convert.ToDecimal(r.GetValue(1).ToString());
            }
        }
        await using (var c = cn.CreateCommand())
        {
            // Takes the latest HE_TARIH value dated on or before today with DELETED = 1, or,
            // through the UNION ALL, the SOLD_PRICE of ITM_NO 1, rounded to two decimals.
            c.CommandText = "SELECT ROUND(VALUE,2) FROM ( SELECT VALUE FROM ( SELECT HE_VAL VALUE FROM HE_TARIH WHERE HE_TARIH::date <= CURRENT_DATE AND DELETED = 1 ORDER BY HE_TARIH DESC LIMIT 1 ) SUB WHERE VALUE = VALUE UNION ALL SELECT SOLD_PRICE VALUE FROM ITETM WHERE ITM_NO = 1 ) SUB LIMIT 1";
            await using var r = await c.ExecuteReaderAsync(ct);
            // The earlier tax is replaced only when a row comes back and its value is above zero.
            // A zero or negative value keeps the SOTAR figure or 15.
            if (await r.ReadAsync(ct) && Convert.ToDecimal(r.GetValue(0).ToString()) is > 0)
                tax = Convert.ToDecimal(r.GetValue(0).ToString());
        }
        var provider = new List<ProviderInfo>(); var statuses = new List<ApprovalStatusInfo>(); var farks = new List<FarkInfo>();
        // Lists suppliers with SU_DELETE null or 1, with null tax numbers and phones returned as
        // empty strings. The supplier number is kept as text.
        await using (var c = cn.CreateCommand()) { c.CommandText = "SELECT SU_NO,SU_NAME,COALESCE(SU_TAX_NO,''),COALESCE(SU_PHONE1,'') FROM SOSUPPLIER WHERE COALESCE(SU_DELETE,1) = 1 ORDER BY SU_NAME"; await using var r = await c.ExecuteReaderAsync(ct); while (await r.ReadAsync(ct)) provider.Add(new(r.GetValue(0).ToString()!, r.GetValue(1).ToString()!, r.GetValue(2).ToString()!, r.GetValue(3).ToString()!)); }
        // Each status row is read as four columns: a number, a name and two integers.
        await using (var c = cn.CreateCommand()) { c.CommandText = Sql(Is("email_invoice_setup_status","allow_status")); await using var r = await c.ExecuteReaderAsync(ct); while (await r.ReadAsync(ct)) statuses.Add(new(Convert.ToInt64(r.GetValue(0).ToString()),r.GetValue(1).ToString()!,Convert.ToInt32(r.GetValue(2).ToString()),Convert.ToInt32(r.GetValue(3).ToString()))); }
        await using (var c = cn.CreateCommand()) { c.CommandText = "SELECT FARK_NO,FARK_NAME FROM FARK WHERE COALESCE(FARK_DELETE,1) = 1 ORDER BY FARK_NAME"; await using var r = await c.ExecuteReaderAsync(ct); while (await r.ReadAsync(ct)) farks.Add(new(Convert.ToInt64(r.GetValue(0).ToString()), r.GetValue(1).ToString()!)); }
        return new PurchaseSetup(warehouses,branches,activities,ksm,fixedValues,defaultWarehouse,tax,provider,statuses,farks);
    }
}
