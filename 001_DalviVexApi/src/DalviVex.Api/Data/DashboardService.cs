/*
 * Builds a sales dashboard for one acting user from PostgreSQL and saves monthly sales targets.
 * LoadAsync opens one connection and runs its queries in sequence on it. It reads the actor's row
 * first, because that row decides whether the user and activity filters come from the caller or
 * are forced to the actor's own. Every filtered query then gets the same date range and nullable
 * user and activity through Bind. The private readers add the monthly target, the achieved amount
 * and the customer follow-up lists, and everything is packed into one DashboardResponse.
 * SaveTargetAsync checks permissions and upserts a target inside a transaction.
 */
using Npgsql;
using DalviVex.Api.Contracts;
using System.Data;

namespace DalviVex.Api.Data;

public sealed class DashboardService
{
    /// <summary>
    /// Read once in the constructor; every method opens its own NpgsqlConnection from it, so no
    /// connection is shared between calls.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// Fails at construction when the "PostgreSQL:ConnectionString" key is missing, so a
    /// misconfigured service cannot be created at all.
    /// </summary>
    public DashboardService(Microsoft.Extensions.Configuration.IConfiguration configuration)
        => _connectionString = configuration["PostgreSQL:ConnectionString"] ?? throw new InvalidOperationException("Oracle connection string is not configured.");

    /// <summary>
    /// Needs the actor row to exist and not be deleted, otherwise it throws
    /// UnauthorizedAccessException before any other query runs. A null selectedUserNo or activityNo
    /// means "no filter", but only for managers. The later queries rely on totals, users and the
    /// manager flag set by the earlier steps.
    /// </summary>
    public async Task<DashboardResponse> LoadAsync(long actorUserNo, DateTime from, DateTime to, long? selectedUserNo, long? activityNo, CancellationToken ct)
    {
        await using var cn = new NpgsqlConnection(_connectionString);
        await cn.OpenAsync(ct);

        string actorName;
        long actorActivity;
        bool manager;
        bool canViewAllBranches;
        // Nulls are replaced here: a missing activity becomes 1, a blank name becomes a fixed
        // Arabic default, and null flags become 0, so the conversions below never see DBNull.
        await using (var c = cn.CreateCommand())
        {
            c.CommandText = "SELECT COALESCE(ACT_NO,1),COALESCE(NULLIF(TRIM(U_NAME),''),'المستخدم'),COALESCE(MANAGER,0),COALESCE(STATE_JARD,0) FROM USERS WHERE US_NO=:U AND COALESCE(US_DELETE,0)=0";
            c.Parameters.Add("U", NpgsqlTypes.NpgsqlDbType.Bigint).Value = actorUserNo;
            await using var r = await c.ExecuteReaderAsync(CommandBehavior.SingleRow, ct);
            // SingleRow plus this check means a deleted or unknown user number stops the whole
            // dashboard with "USER_NOT_FOUND".
            if (!await r.ReadAsync(ct)) throw new UnauthorizedAccessException("USER_NOT_FOUND");
            actorActivity = Convert.ToInt64(r.GetValue(0).ToString());
            actorName = r.GetValue(1).ToString();
            manager = Convert.ToInt32(r.GetValue(2).ToString()) == 1;
            canViewAllBranches = Convert.ToInt32(r.GetValue(3).ToString()) == 1;
        }
        // اسم المنشأة من بيانات التقارير (AD_REPORT).
        string establishmentName;
        // Sorting puts an AD_REPORT row of the actor's activity first, with LIMIT 1, so any row is
        // used when none matches. An empty table gives a null scalar, which falls back to the same
        // literal the SQL uses.
        await using (var c = cn.CreateCommand())
        {
            c.CommandText = "SELECT COALESCE(NULLIF(TRIM(RE_ARABIC),''),NULLIF(TRIM(RE_ENGLISH),''),'المنشأة') "
                          + "FROM AD_REPORT ORDER BY CASE WHEN ACT_NO=:A THEN 0 ELSE 1 END LIMIT 1";
            c.Parameters.Add("A", NpgsqlTypes.NpgsqlDbType.Bigint).Value = actorActivity;
            var tax = await c.ExecuteScalarAsync(ct);
            var est = tax?.ToString()?.Trim();
            establishmentName = string.IsNullOrEmpty(est) ? "المنشأة" : est;
        }

        // The all-branches flag also grants manager rights. Non-managers have both filters
        // overwritten with their own user and activity, so anything they pass in is ignored.
        manager = manager || canViewAllBranches;
        if (!manager) { selectedUserNo = actorUserNo; activityNo = actorActivity; }

        var users = new List<DashboardLookup>();
        var activities = new List<DashboardLookup>();
        await using (var c = cn.CreateCommand())
        {
            // Only users that are neither deleted nor locked are listed. The display name lookup
            // near the end depends on this list, so a locked selected user falls back to the
            // actor's name.
            c.CommandText = "SELECT US_NO,COALESCE(U_NAME,US_NAME) FROM USERS WHERE COALESCE(US_DELETE,0)=0 AND COALESCE(US_LOCK,0)=0 ORDER BY 2";
            await using var r = await c.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct)) users.Add(new(Convert.ToInt64(r.GetValue(0).ToString()), r.GetValue(1).ToString()));
        }
        await using (var c = cn.CreateCommand())
        {
            c.CommandText = "SELECT ACT_NO,COALESCE(ACT_NAME,TO_CHAR(ACT_NO)) FROM ACTIVITIES ORDER BY ACT_NO";
            // Any failure while reading activities is swallowed, so the dashboard still returns,
            // just with an empty or partial activity list.
            try
            {
                await using var r = await c.ExecuteReaderAsync(ct);
                while (await r.ReadAsync(ct)) activities.Add(new(Convert.ToInt64(r.GetValue(0).ToString()), r.GetValue(1).ToString()));
            }
            catch { }
        }

        // Slot meanings: 0–3 invoice values for TYPE_OP 1–4, 4 profit, 5 and 6 SANAD totals for
        // S_TYPE 1 and 2, 8 TYPE_OP 9 value, 9 cash paid, 10 network paid. The response
        // constructor picks them by these indexes.
        var totals = new decimal[11];
        int invoiceCount;
        await using (var c = cn.CreateCommand())
        {
            // The inner query totals each invoice's lines. Each line's base and tax are rounded
            // separately: cost 10, quantity 3, tax 15% gives 30.00 + 4.50 = 34.50. Profit is
            // (COST_BEFOR − T_COST) × TOTAL, added for types 1–2 and subtracted for returns 3–4.
            // The invoice count counts distinct FS_NO of types 1–4 only, so type 9 never adds to
            // it.
            c.CommandText = """
SELECT COALESCE(SUM(CASE WHEN F.TYPE_OP=1 THEN X.V ELSE 0 END),0),COALESCE(SUM(CASE WHEN F.TYPE_OP=2 THEN X.V ELSE 0 END),0),
       COALESCE(SUM(CASE WHEN F.TYPE_OP=3 THEN X.V ELSE 0 END),0),COALESCE(SUM(CASE WHEN F.TYPE_OP=4 THEN X.V ELSE 0 END),0),
       COALESCE(SUM(CASE WHEN F.TYPE_OP IN(1,2) THEN X.P WHEN F.TYPE_OP IN(3,4) THEN -X.P ELSE 0 END),0),COUNT(DISTINCT CASE WHEN F.TYPE_OP IN(1,2,3,4) THEN F.FS_NO END),
       COALESCE(SUM(CASE WHEN F.TYPE_OP=9 THEN X.V ELSE 0 END),0)
  FROM FWATIR_SALE F JOIN (
       SELECT FS_NO,SUM(ROUND(COALESCE(COST_BEFOR,0)*COALESCE(TOTAL,0),2)+ROUND(COALESCE(COST_BEFOR,0)*COALESCE(TOTAL,0)*COALESCE(TEXPERCENT,0)/100,2)) V,
              SUM((COALESCE(COST_BEFOR,0)-COALESCE(T_COST,0))*COALESCE(TOTAL,0)) P FROM TAFASIL_SALE GROUP BY FS_NO) X ON X.FS_NO=F.FS_NO
 WHERE COALESCE(F.F_DELETE,1)=1 AND F.TYPE_OP IN(1,2,3,4,9) AND TRUNC(F.FS_DATE) BETWEEN TRUNC(:D1) AND TRUNC(:D2)
   AND (:U IS NULL OR COALESCE(F.US_NO,F.USER_NO)=:U) AND (:A IS NULL OR COALESCE(F.ACT_NO,1)=:A)
""";
            // Adds D1/D2 as dates and U/A as DBNull when null, which makes each ":U IS NULL" test
            // true and turns that filter off.
            Bind(c, from, to, selectedUserNo, activityNo);
            await using var r = await c.ExecuteReaderAsync(CommandBehavior.SingleRow, ct);
            await r.ReadAsync(ct);
            // An aggregate with no GROUP BY always returns one row, so ReadAsync is not checked.
            // The COALESCEs turn empty periods into zeros.
            for (int i = 0; i < 5; i++) totals[i] = D(r, i);
            invoiceCount = Convert.ToInt32(r.GetValue(5).ToString());
            totals[8] = D(r, 6);
        }
        // SANAD rows are filtered on USER_NO alone, unlike invoices, which fall back from US_NO to
        // USER_NO.
        await using (var c = cn.CreateCommand())
        {
            c.CommandText = "SELECT COALESCE(SUM(CASE WHEN S_TYPE=1 THEN COST ELSE 0 END),0),COALESCE(SUM(CASE WHEN S_TYPE=2 THEN COST ELSE 0 END),0) FROM SANAD WHERE COALESCE(S_DELETE,1)=1 AND TRUNC(S_DATE) BETWEEN TRUNC(:D1) AND TRUNC(:D2) AND (:U IS NULL OR USER_NO=:U) AND (:A IS NULL OR COALESCE(ACT_NO,1)=:A)";
            Bind(c, from, to, selectedUserNo, activityNo);
            await using var r = await c.ExecuteReaderAsync(CommandBehavior.SingleRow, ct);
            await r.ReadAsync(ct); totals[5] = D(r, 0); totals[6] = D(r, 1);
        }

        // When PAY_REAL is non-zero it is the cash amount. Otherwise cash is
        // AMOUNT+NETTAX−NETWORK, floored at 0. Network is clamped between 0 and the invoice gross.
        // Example: amount 100, tax 15, network 40, PAY_REAL 0 gives cash 75 and network 40. With
        // network 200 it gives cash 0 and network 115. Only TYPE_OP 1 counts.
        await using (var c = cn.CreateCommand())
        {
            c.CommandText = """
SELECT COALESCE(SUM(CASE WHEN TYPE_OP=1 THEN GREATEST(COALESCE(NULLIF(PAY_REAL,0),COALESCE(AMOUNT,0)+COALESCE(NETTAX,0)-COALESCE(NETWORK,0)),0) ELSE 0 END),0),
       COALESCE(SUM(CASE WHEN TYPE_OP=1 THEN LEAST(GREATEST(COALESCE(NETWORK,0),0),COALESCE(AMOUNT,0)+COALESCE(NETTAX,0)) ELSE 0 END),0)
  FROM FWATIR_SALE
 WHERE COALESCE(F_DELETE,1)=1
   AND TRUNC(FS_DATE) BETWEEN TRUNC(:D1) AND TRUNC(:D2)
   AND (:U IS NULL OR COALESCE(US_NO,USER_NO)=:U)
   AND (:A IS NULL OR COALESCE(ACT_NO,1)=:A)
""";
            Bind(c, from, to, selectedUserNo, activityNo);
            await using var r = await c.ExecuteReaderAsync(CommandBehavior.SingleRow, ct);
            await r.ReadAsync(ct); totals[9] = D(r, 0); totals[10] = D(r, 1);
        }
        // daily series
        var trend = new List<DashboardTrend>();
        // Invoices give sales (types 1–2) and returns (3–4) per day. SANAD type-1 amounts go in a
        // third column through UNION ALL, and the outer GROUP BY merges both sources by date.
        // Values here are not rounded per line, so they can differ by cents from totals[0..3].
        await using (var c = cn.CreateCommand())
        {
            c.CommandText = """
SELECT DT,SUM(S),SUM(R),SUM(Q) FROM (SELECT TRUNC(F.FS_DATE) DT,CASE WHEN F.TYPE_OP IN(1,2) THEN X.V ELSE 0 END S,CASE WHEN F.TYPE_OP IN(3,4) THEN X.V ELSE 0 END R,0 Q FROM FWATIR_SALE F JOIN (SELECT FS_NO,SUM(COALESCE(COST_BEFOR,0)*COALESCE(TOTAL,0)*(1+COALESCE(TEXPERCENT,0)/100)) V FROM TAFASIL_SALE GROUP BY FS_NO) X ON X.FS_NO=F.FS_NO WHERE COALESCE(F.F_DELETE,1)=1 AND F.TYPE_OP IN(1,2,3,4) AND TRUNC(F.FS_DATE) BETWEEN TRUNC(:D1) AND TRUNC(:D2) AND (:U IS NULL OR COALESCE(F.US_NO,F.USER_NO)=:U) AND (:A IS NULL OR COALESCE(F.ACT_NO,1)=:A) UNION ALL SELECT TRUNC(S_DATE),0,0,CASE WHEN S_TYPE=1 THEN COST ELSE 0 END FROM SANAD WHERE COALESCE(S_DELETE,1)=1 AND TRUNC(S_DATE) BETWEEN TRUNC(:D1) AND TRUNC(:D2) AND (:U IS NULL OR USER_NO=:U) AND (:A IS NULL OR COALESCE(ACT_NO,1)=:A)) D GROUP BY DT ORDER BY DT
""";
            Bind(c, from, to, selectedUserNo, activityNo);
            await using var r = await c.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct)) trend.Add(new(r.GetDateTime(0), D(r, 1), D(r, 2), D(r, 3)));
        }

        var items = new List<DashboardItem>();
        await using (var c = cn.CreateCommand())
        {
            // Quantity and value are positive for types 1–2 and negative for returns. Net value
            // gives the top 8, so an item returned more than sold ranks low.
            c.CommandText = """
SELECT T.IT_NO,COALESCE(T.BARCODE,TO_CHAR(T.IT_NO)),COALESCE(T.IT_NAME,''),SUM(CASE WHEN F.TYPE_OP IN(1,2) THEN COALESCE(T.TOTAL,0) ELSE -COALESCE(T.TOTAL,0) END) Q,SUM(CASE WHEN F.TYPE_OP IN(1,2) THEN 1 ELSE -1 END*COALESCE(T.COST_BEFOR,0)*COALESCE(T.TOTAL,0)*(1+COALESCE(T.TEXPERCENT,0)/100)) V FROM FWATIR_SALE F JOIN TAFASIL_SALE T ON T.FS_NO=F.FS_NO WHERE COALESCE(F.F_DELETE,1)=1 AND F.TYPE_OP IN(1,2,3,4) AND T.IT_NO IS NOT NULL AND TRUNC(F.FS_DATE) BETWEEN TRUNC(:D1) AND TRUNC(:D2) AND (:U IS NULL OR COALESCE(F.US_NO,F.USER_NO)=:U) AND (:A IS NULL OR COALESCE(F.ACT_NO,1)=:A) GROUP BY T.IT_NO,T.BARCODE,T.IT_NAME ORDER BY V DESC LIMIT 8
""";
            Bind(c, from, to, selectedUserNo, activityNo);
            await using var r = await c.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                var cfg = L(r, 0);
                // L yields 0 for values it cannot parse, and such rows are dropped, as are
                // non-positive item numbers.
                if (cfg > 0) items.Add(new(cfg, r.GetValue(1).ToString(), r.GetValue(2).ToString(), D(r, 3), D(r, 4)));
            }
        }
        var agents = new List<DashboardAgent>();
        // Runs only for managers. The LEFT JOINs keep users with no invoices, whose null sums
        // become 0 through D. Receipts are a correlated subquery per user within the date range.
        // The activity filter tests the user's ACT_NO, not the invoice's.
        if (manager)
        {
            await using var c = cn.CreateCommand();
            c.CommandText = """
SELECT U.US_NO,COALESCE(U.U_NAME,U.US_NAME),SUM(CASE WHEN F.TYPE_OP IN(1,2) THEN X.V ELSE 0 END),SUM(CASE WHEN F.TYPE_OP IN(3,4) THEN X.V ELSE 0 END),(SELECT COALESCE(SUM(S.COST),0) FROM SANAD S WHERE S.USER_NO=U.US_NO AND S.S_TYPE=1 AND COALESCE(S.S_DELETE,1)=1 AND TRUNC(S.S_DATE) BETWEEN TRUNC(:D1) AND TRUNC(:D2)) FROM USERS U LEFT JOIN FWATIR_SALE F ON COALESCE(F.US_NO,F.USER_NO)=U.US_NO AND COALESCE(F.F_DELETE,1)=1 AND F.TYPE_OP IN(1,2,3,4) AND TRUNC(F.FS_DATE) BETWEEN TRUNC(:D1) AND TRUNC(:D2) LEFT JOIN (SELECT FS_NO,SUM(COALESCE(COST_BEFOR,0)*COALESCE(TOTAL,0)*(1+COALESCE(TEXPERCENT,0)/100)) V FROM TAFASIL_SALE GROUP BY FS_NO) X ON X.FS_NO=F.FS_NO WHERE COALESCE(U.US_DELETE,0)=0 AND (:U IS NULL OR U.US_NO=:U) AND (:A IS NULL OR COALESCE(U.ACT_NO,1)=:A) GROUP BY U.US_NO,U.U_NAME,U.US_NAME ORDER BY 3 DESC LIMIT 8
""";
            Bind(c, from, to, selectedUserNo, activityNo);
            await using var r = await c.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct)) agents.Add(new(Convert.ToInt64(r.GetValue(0).ToString()), r.GetValue(1).ToString(), D(r, 2), D(r, 3), D(r, 4)));
        }
        var recent = new List<DashboardOperation>();
        await using (var c = cn.CreateCommand())
        {
            // Returns the 12 highest FS_NO in range, types 1–4 and 9, labelled by type with Arabic
            // text. The amount shown is AMOUNT+NETTAX, and the customer name falls back to the
            // account name and then a cash label.
            c.CommandText = """
SELECT F.FS_NO,F.FS_DATE,CASE F.TYPE_OP WHEN 1 THEN 'بيع نقدي' WHEN 2 THEN 'بيع آجل' WHEN 3 THEN 'مرتجع نقدي' WHEN 4 THEN 'مرتجع آجل' WHEN 9 THEN 'حجز' ELSE 'عملية' END,COALESCE(F.CUST_NAME,COALESCE(T.T_NAME,'نقدي')),COALESCE(F.AMOUNT,0)+COALESCE(F.NETTAX,0),COALESCE(U.U_NAME,U.US_NAME) FROM FWATIR_SALE F LEFT JOIN TYPE_ACCOUNT T ON T.T_NO=F.T_NO LEFT JOIN USERS U ON U.US_NO=COALESCE(F.US_NO,F.USER_NO) WHERE COALESCE(F.F_DELETE,1)=1 AND F.TYPE_OP IN(1,2,3,4,9) AND TRUNC(F.FS_DATE) BETWEEN TRUNC(:D1) AND TRUNC(:D2) AND (:U IS NULL OR COALESCE(F.US_NO,F.USER_NO)=:U) AND (:A IS NULL OR COALESCE(F.ACT_NO,1)=:A) ORDER BY F.FS_NO DESC LIMIT 12
""";
            Bind(c, from, to, selectedUserNo, activityNo);
            await using var r = await c.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct)) recent.Add(new(Convert.ToInt64(r.GetValue(0).ToString()), r.GetDateTime(1), r.GetValue(2).ToString(), r.GetValue(3).ToString(), D(r, 4), r.GetValue(5).ToString()));
        }
        var alerts = new List<DashboardAlert>();
        // Counts uncommitted invoices of types 5–8 over the whole table. No date, user or activity
        // filter applies, and nothing is added when the count is 0.
        if (manager)
        {
            await using var c = cn.CreateCommand();
            c.CommandText = "SELECT COUNT(*) FROM FWATIR_SALE WHERE TYPE_OP IN(5,6,7,8) AND COALESCE(F_DELETE,1)=1 AND COALESCE(COMMITED_BUY,0)=0";
            var n = Convert.ToInt32(await c.ExecuteScalarAsync(ct));
            if (n > 0) alerts.Add(new("warning", "فواتير مشتريات معلقة", "تحتاج مراجعة واعتماد", n));
        }

        // The target month is the calendar month of `to`. A manager viewing all users (null
        // selection) gets the actor's own target and achievement.
        var targetUser = selectedUserNo ?? actorUserNo;
        var targetYear = to.Year;
        var targetMonth = to.Month;
        var monthlyTarget = await ReadTargetAsync(cn,targetUser,targetYear,targetMonth,ct);
        var monthlyAchieved = await ReadMonthlyAchievedAsync(cn,targetUser,targetYear,targetMonth,ct);
        var (periodCustomers,portfolioCustomers,followUps) = await ReadCustomerPlanAsync(cn,from,to,selectedUserNo,activityNo,ct);
        var lastInteractions = await ReadCustomerLastInteractionsAsync(cn,selectedUserNo,activityNo,ct);
        // Reached only when selectedUserNo is set, because the response uses a fixed "all users"
        // label for null.
        var u = users.FirstOrDefault(x => x.No == selectedUserNo)?.Name ?? actorName;
        // Profit (totals[4]) is zeroed for non-managers. Argument order must match the
        // DashboardResponse constructor exactly.
        return new DashboardResponse(manager,canViewAllBranches,selectedUserNo, selectedUserNo == null ? "جميع المستخدمين" : u, totals[0], totals[1], totals[2], totals[3], totals[5], totals[9], totals[10], totals[6], totals[8], manager ? totals[4] : 0, invoiceCount, users, activities, trend, items, monthlyTarget, monthlyAchieved, targetYear, targetMonth, periodCustomers, portfolioCustomers, agents, recent, alerts,followUps,lastInteractions, actorName, establishmentName);
    }

    /// <summary>
    /// Only an actor whose STATE_JARD is 1 may save. The target user must exist and be neither
    /// deleted nor locked. Saving again for the same user, year and month overwrites the amount.
    /// </summary>
    public async Task SaveTargetAsync(MonthlyTargetRequest x,CancellationToken ct)
    {
        // Rejects months outside 1–12, years before 2020 and negative amounts before any database
        // work.
        if(x.Month<1||x.Month>12||x.Year<2020||x.Amount<0)throw new InvalidOperationException("MONTHLY_TARGET_INVALID");
        await using var cn=new NpgsqlConnection(_connectionString);await cn.OpenAsync(ct);
        await using(var p=cn.CreateCommand()){ p.CommandText="SELECT COALESCE(STATE_JARD,0) FROM USERS WHERE US_NO=:U";
            p.Parameters.Add("U",NpgsqlTypes.NpgsqlDbType.Bigint).Value=x.ActorUserNo;
            // An unknown actor gives a null scalar. Converting a null string gives 0, so this also
            // ends in ALL_BRANCHES_PERMISSION_REQUIRED.
            if(Convert.ToInt32((await p.ExecuteScalarAsync(ct))?.ToString())!=1) throw new UnauthorizedAccessException("ALL_BRANCHES_PERMISSION_REQUIRED"); }
        // Must run before the transaction so the INSERT below always finds the table.
        await EnsureTargetTableAsync(cn,ct);
        await using(var p=cn.CreateCommand()){ p.CommandText="SELECT COUNT(*) FROM USERS WHERE US_NO=:U AND COALESCE(US_DELETE,0)=0 AND COALESCE(US_LOCK,0)=0";
            p.Parameters.Add("U",NpgsqlTypes.NpgsqlDbType.Bigint).Value=x.UserNo;if(Convert.ToInt32(await p.ExecuteScalarAsync(ct))==0)throw new InvalidOperationException("TARGET_USER_NOT_FOUND"); }
        await using var tx=await cn.BeginTransactionAsync(ct);
        try
        {
            await using(var p=cn.CreateCommand()){ p.Transaction=tx;p.CommandText="INSERT INTO SP_MONTHLY_TARGET(USER_NO,TARGET_YEAR,TARGET_MONTH,TARGET_AMOUNT,UPDATED_BY,UPDATED_AT) VALUES(:U,:Y,:M,:V,:A,CURRENT_TIMESTAMP) ON CONFLICT(USER_NO,TARGET_YEAR,TARGET_MONTH) DO UPDATE SET TARGET_AMOUNT=EXCLUDED.TARGET_AMOUNT,UPDATED_BY=EXCLUDED.UPDATED_BY,UPDATED_AT=EXCLUDED.UPDATED_AT";
                p.Parameters.Add("U",NpgsqlTypes.NpgsqlDbType.Bigint).Value=x.UserNo;p.Parameters.Add("Y",NpgsqlTypes.NpgsqlDbType.Integer).Value=x.Year;p.Parameters.Add("M",NpgsqlTypes.NpgsqlDbType.Integer).Value=x.Month;p.Parameters.Add("V",NpgsqlTypes.NpgsqlDbType.Numeric).Value=x.Amount;p.Parameters.Add("A",NpgsqlTypes.NpgsqlDbType.Bigint).Value=x.ActorUserNo;await p.ExecuteNonQueryAsync(ct); }
            // Reads the row back inside the same transaction. A missing row becomes −1, which can
            // never equal a validated non-negative amount, so it throws and the catch rolls back.
            await using(var verify=cn.CreateCommand()){verify.Transaction=tx;verify.CommandText="SELECT TARGET_AMOUNT FROM SP_MONTHLY_TARGET WHERE USER_NO=:U AND TARGET_YEAR=:Y AND TARGET_MONTH=:M";verify.Parameters.Add("U",NpgsqlTypes.NpgsqlDbType.Bigint).Value=x.UserNo;verify.Parameters.Add("Y",NpgsqlTypes.NpgsqlDbType.Integer).Value=x.Year;verify.Parameters.Add("M",NpgsqlTypes.NpgsqlDbType.Integer).Value=x.Month;var saved=Convert.ToDecimal((await verify.ExecuteScalarAsync(ct))?.ToString()??"-1");if(saved!=x.Amount)throw new InvalidOperationException("MONTHLY_TARGET_SAVE_NOT_VERIFIED");}
            await tx.CommitAsync(ct);
        }catch{await tx.RollbackAsync(ct);throw;}
    }

    /// <summary>
    /// Idempotent DDL. The composite primary key is what the ON CONFLICT clause in SaveTargetAsync
    /// targets.
    /// </summary>
    private static async Task EnsureTargetTableAsync(NpgsqlConnection cn,CancellationToken ct){await using var create=cn.CreateCommand();create.CommandText="CREATE TABLE IF NOT EXISTS SP_MONTHLY_TARGET(USER_NO BIGINT NOT NULL,TARGET_YEAR INTEGER NOT NULL,TARGET_MONTH INTEGER NOT NULL,TARGET_AMOUNT NUMERIC(18,2) DEFAULT 0 NOT NULL,UPDATED_BY BIGINT,UPDATED_AT TIMESTAMP,CONSTRAINT PK_SP_MONTHLY_TARGET PRIMARY KEY(USER_NO,TARGET_YEAR,TARGET_MONTH))";await create.ExecuteNonQueryAsync(ct);}
    /// <summary>
    /// Creates the table first so a dashboard load on a database that never saved a target still
    /// works. No row gives 0, and the primary key allows at most one row.
    /// </summary>
    private static async Task<decimal>ReadTargetAsync(NpgsqlConnection cn,long u,int y,int m,CancellationToken ct)
    {
        await EnsureTargetTableAsync(cn,ct);
        await using var c=cn.CreateCommand();
        c.CommandText="SELECT COALESCE(MAX(TARGET_AMOUNT),0) FROM SP_MONTHLY_TARGET WHERE USER_NO=:U AND TARGET_YEAR=:Y AND TARGET_MONTH=:M";
        c.Parameters.Add("U",NpgsqlTypes.NpgsqlDbType.Bigint).Value=u;
        c.Parameters.Add("Y",NpgsqlTypes.NpgsqlDbType.Integer).Value=y;
        c.Parameters.Add("M",NpgsqlTypes.NpgsqlDbType.Integer).Value=m;
        return Convert.ToDecimal((await c.ExecuteScalarAsync(ct))?.ToString()??"0");
    }
    /// <summary>
    /// Adds three parts for user u in calendar month y/m: TYPE_OP 1 invoice values, TYPE_OP 9
    /// invoices whose NOTES contain the same word used as the type-9 label in the recent-operations
    /// query, and type-1 SANAD amounts. No activity filter and no dashboard date range apply here.
    /// </summary>
    private static async Task<decimal>ReadMonthlyAchievedAsync(NpgsqlConnection cn,long u,int y,int m,CancellationToken ct)
    {
        await using var c=cn.CreateCommand();c.CommandText="""
SELECT COALESCE((SELECT SUM(X.V) FROM FWATIR_SALE F JOIN(SELECT FS_NO,SUM(COALESCE(COST_BEFOR,0)*COALESCE(TOTAL,0)*(1+COALESCE(TEXPERCENT,0)/100)) V FROM TAFASIL_SALE GROUP BY FS_NO)X ON X.FS_NO=F.FS_NO WHERE COALESCE(F.F_DELETE,1)=1 AND F.TYPE_OP=1 AND COALESCE(F.US_NO,F.USER_NO)=:U AND EXTRACT(YEAR FROM F.FS_DATE)=:Y AND EXTRACT(MONTH FROM F.FS_DATE)=:M),0)
     + COALESCE((SELECT SUM(X.V) FROM FWATIR_SALE F JOIN(SELECT FS_NO,SUM(COALESCE(COST_BEFOR,0)*COALESCE(TOTAL,0)*(1+COALESCE(TEXPERCENT,0)/100)) V FROM TAFASIL_SALE GROUP BY FS_NO)X ON X.FS_NO=F.FS_NO WHERE COALESCE(F.F_DELETE,1)=1 AND F.TYPE_OP=9 AND COALESCE(F.NOTES,'-') LIKE '%حجز%' AND COALESCE(F.US_NO,F.USER_NO)=:U AND EXTRACT(YEAR FROM F.FS_DATE)=:Y AND EXTRACT(MONTH FROM F.FS_DATE)=:M),0)
     + COALESCE((SELECT SUM(S.COST) FROM SANAD S WHERE COALESCE(S.S_DELETE,1)=1 AND S.S_TYPE=1 AND S.USER_NO=:U AND EXTRACT(YEAR FROM S.S_DATE)=:Y AND EXTRACT(MONTH FROM S.S_DATE)=:M),0)
  FROM DUAL
""";c.Parameters.Add("U",NpgsqlTypes.NpgsqlDbType.Bigint).Value=u;c.Parameters.Add("Y",NpgsqlTypes.NpgsqlDbType.Integer).Value=y;c.Parameters.Add("M",NpgsqlTypes.NpgsqlDbType.Integer).Value=m;return Convert.ToDecimal((await c.ExecuteScalarAsync(ct))?.ToString()??"0");
    }
    /// <summary>
    /// Returns the customer count in range, the all-time count, and up to 12 follow-up rows from
    /// two queries. With a user given, customers count only through a group that rep currently
    /// holds (active and DATE_TO null).
    /// </summary>
    private static async Task<(int,int,List<CustomerFollowUp>)> ReadCustomerPlanAsync(NpgsqlConnection cn,DateTime from,DateTime to,long? user,long? activity,CancellationToken ct)
    {
        int period,portfolio;
        await using(var c=cn.CreateCommand()){
            // Both counts use types 1–2 with a customer set. The first counts customers with a
            // sale in range. The second ignores dates, so it is the whole portfolio.
            c.CommandText="""
SELECT COUNT(DISTINCT CASE WHEN TRUNC(F.FS_DATE) BETWEEN TRUNC(:D1) AND TRUNC(:D2) THEN F.T_NO END),COUNT(DISTINCT F.T_NO) FROM FWATIR_SALE F JOIN TYPE_ACCOUNT T ON T.T_NO=F.T_NO WHERE COALESCE(F.F_DELETE,1)=1 AND F.TYPE_OP IN(1,2) AND F.T_NO IS NOT NULL AND (:U IS NULL OR EXISTS(SELECT 1 FROM SALES_REP_GROUP S WHERE S.US_NO=:U AND S.CG_NO=T.CG_NO AND COALESCE(S.ACTIVE_STATE,0)=1 AND S.DATE_TO IS NULL)) AND (:A IS NULL OR COALESCE(F.ACT_NO,1)=:A)
""";Bind(c,from,to,user,activity);await using var r=await c.ExecuteReaderAsync(CommandBehavior.SingleRow,ct);await r.ReadAsync(ct);period=Convert.ToInt32(r.GetValue(0).ToString());portfolio=Convert.ToInt32(r.GetValue(1).ToString());
        }
        var rows=new List<CustomerFollowUp>();
        await using(var c=cn.CreateCommand()){
            c.CommandText="""
SELECT F.T_NO,COALESCE(MAX(F.CUST_NAME),COALESCE(MAX(T.T_NAME),TO_CHAR(F.T_NO))),COALESCE(MAX(T.JAWAL),COALESCE(MAX(T.PHONE),'')),MAX(F.FS_DATE),CURRENT_DATE-MAX(F.FS_DATE)::date,COUNT(DISTINCT F.FS_NO),SUM(COALESCE(F.AMOUNT,0)+COALESCE(F.NETTAX,0))
FROM FWATIR_SALE F JOIN TYPE_ACCOUNT T ON T.T_NO=F.T_NO WHERE COALESCE(F.F_DELETE,1)=1 AND F.TYPE_OP IN(1,2) AND F.T_NO IS NOT NULL AND F.FS_DATE>=CURRENT_DATE-INTERVAL '365 days' AND (:U IS NULL OR EXISTS(SELECT 1 FROM SALES_REP_GROUP S WHERE S.US_NO=:U AND S.CG_NO=T.CG_NO AND COALESCE(S.ACTIVE_STATE,0)=1 AND S.DATE_TO IS NULL)) AND (:A IS NULL OR COALESCE(F.ACT_NO,1)=:A)
GROUP BY F.T_NO HAVING MAX(F.FS_DATE)<CURRENT_DATE-INTERVAL '30 days' AND COUNT(DISTINCT F.FS_NO)>=2 ORDER BY MAX(F.FS_DATE) LIMIT 8
""";c.Parameters.Add("U",NpgsqlTypes.NpgsqlDbType.Bigint).Value=(object?)user??DBNull.Value;c.Parameters.Add("A",NpgsqlTypes.NpgsqlDbType.Bigint).Value=(object?)activity??DBNull.Value;await using var r=await c.ExecuteReaderAsync(ct);
            // A "stopped" customer has at least 2 invoices in the last 365 days and none in the
            // last 30. From 60 days without a sale the priority is "high", below that "medium";
            // the item fields stay null.
            while(await r.ReadAsync(ct)){int days=Convert.ToInt32(r.GetValue(4).ToString());rows.Add(new(Convert.ToInt64(r.GetValue(0).ToString()),r.GetValue(1).ToString(),r.GetValue(2).ToString(),"customer-stopped",days>=60?"high":"medium",$"كان عميلاً متكرراً وتوقف منذ {days} يوماً","تواصل معه اليوم واعرض عليه إعادة توفير الأصناف المعتادة",r.GetDateTime(3),days,null,null,D(r,6)));}
        }
        await using(var c=cn.CreateCommand()){
            // Works like the customer query but per customer and item, with a 45-day gap. Ties on
            // invoice count go to the oldest last sale. It names its activity parameter ACT and
            // binds it directly, without Bind.
            c.CommandText="""
SELECT F.T_NO,COALESCE(MAX(F.CUST_NAME),COALESCE(MAX(A.T_NAME),TO_CHAR(F.T_NO))),COALESCE(MAX(A.JAWAL),COALESCE(MAX(A.PHONE),'')),D.IT_NO,COALESCE(MAX(D.IT_NAME),TO_CHAR(D.IT_NO)),MAX(F.FS_DATE),CURRENT_DATE-MAX(F.FS_DATE)::date,COUNT(DISTINCT F.FS_NO),SUM(COALESCE(D.TOTAL,0))
FROM FWATIR_SALE F JOIN TAFASIL_SALE D ON D.FS_NO=F.FS_NO JOIN TYPE_ACCOUNT A ON A.T_NO=F.T_NO WHERE COALESCE(F.F_DELETE,1)=1 AND F.TYPE_OP IN(1,2) AND F.T_NO IS NOT NULL AND D.IT_NO IS NOT NULL AND F.FS_DATE>=CURRENT_DATE-INTERVAL '365 days' AND (:U IS NULL OR EXISTS(SELECT 1 FROM SALES_REP_GROUP S WHERE S.US_NO=:U AND S.CG_NO=A.CG_NO AND COALESCE(S.ACTIVE_STATE,0)=1 AND S.DATE_TO IS NULL)) AND (:ACT IS NULL OR COALESCE(F.ACT_NO,1)=:ACT)
GROUP BY F.T_NO,D.IT_NO HAVING MAX(F.FS_DATE)<CURRENT_DATE-INTERVAL '45 days' AND COUNT(DISTINCT F.FS_NO)>=2 ORDER BY COUNT(DISTINCT F.FS_NO) DESC,MAX(F.FS_DATE) LIMIT 8
""";c.Parameters.Add("U",NpgsqlTypes.NpgsqlDbType.Bigint).Value=(object?)user??DBNull.Value;c.Parameters.Add("ACT",NpgsqlTypes.NpgsqlDbType.Bigint).Value=(object?)activity??DBNull.Value;await using var r=await c.ExecuteReaderAsync(ct);
            // A customer or item number of 0, including an unparsable one, is skipped. From 75
            // days the priority is "high".
            while(await r.ReadAsync(ct)){int d=I(r,6);long customerNo=L(r,0);long itemNo=L(r,3);if(customerNo!=0&&itemNo!=0)rows.Add(new(customerNo,r.GetValue(1).ToString(),r.GetValue(2).ToString(),"item-stopped",d>=75?"high":"medium",$"توقف عن طلب {r.GetValue(4)} منذ {d} يوماً","تحقق من حاجته للصنف والسعر والمخزون قبل التواصل",r.GetDateTime(5),d,itemNo,r.GetValue(4).ToString(),D(r,8)));}
        }
        // Up to 16 candidate rows are sorted "high" first, then longest gap, and cut to 12.
        return (period,portfolio,rows.OrderBy(x=>x.Priority=="high"?0:1).ThenByDescending(x=>x.DaysWithoutSale).Take(12).ToList());
    }

    /// <summary>آخر تعامل لكل عميل من المبيعات الفعلية، بمعزل عن نطاق التاريخ.
    /// تخضع هذه الدالة لنطاق المندوب والمنشأة، وتقيس رصيد المديونية بعمر الدين
    /// المفتوح الأقدم لا بأول عملية بيع.</summary>
    private static async Task<List<CustomerLastInteraction>> ReadCustomerLastInteractionsAsync(NpgsqlConnection cn, long? user, long? activity, CancellationToken ct)
    {
        var rows=new List<CustomerLastInteraction>();await using var c=cn.CreateCommand();
        // The scope is accounts with TYPE_NO 3, filtered by rep group and by the account's
        // activity. The balance is ledger debits minus credits, or the opening balance when the
        // ledger has no rows. PAID adds type-1 receipts, keyed by DAIN, to type-4 returns.
        // OPEN_DEBT pays credit invoices oldest first: invoices of 100 and 200 with 150 paid give
        // running totals 100 and 300, so the oldest open date is the second invoice's.
        c.CommandText="""
WITH CUSTOMER_SCOPE AS (
  SELECT T.T_NO,T.T_NAME,COALESCE(T.JAWAL,COALESCE(T.PHONE,'')) MOBILE,COALESCE(T.MAXCREDIT,0) CREDIT_LIMIT,
         COALESCE(T.OPENBALANCE,0) OPENING_BALANCE
    FROM TYPE_ACCOUNT T
   WHERE T.TYPE_NO=3
     AND (:U IS NULL OR EXISTS(SELECT 1 FROM SALES_REP_GROUP S
          WHERE S.US_NO=:U AND S.CG_NO=T.CG_NO AND COALESCE(S.ACTIVE_STATE,0)=1 AND S.DATE_TO IS NULL))
     AND (:A IS NULL OR COALESCE(T.ACT_NO,1)=:A)
),
LEDGER AS (
  SELECT HISAB_NO,SUM(COALESCE(MADIN,0))-SUM(COALESCE(DAIN,0)) BALANCE
    FROM CHILD_KAID GROUP BY HISAB_NO
),
LAST_SALE AS (
  SELECT DISTINCT ON (T_NO) T_NO,
         FS_DATE LAST_DATE,
         TYPE_OP LAST_TYPE,
         COALESCE(AMOUNT,0)+COALESCE(NETTAX,0) LAST_AMOUNT
    FROM FWATIR_SALE
   WHERE TYPE_OP IN(1,2) AND COALESCE(F_DELETE,1)=1 AND T_NO IS NOT NULL
   ORDER BY T_NO,FS_DATE DESC,FS_NO DESC
),
PAID AS (
  SELECT CUSTOMER_NO,SUM(VALUE) VALUE FROM (
    SELECT DAIN CUSTOMER_NO,COALESCE(COST,0) VALUE FROM SANAD
     WHERE COALESCE(S_DELETE,1)=1 AND S_TYPE=1 AND DAIN IS NOT NULL
    UNION ALL
    SELECT T_NO,COALESCE(AMOUNT,0)+COALESCE(NETTAX,0) FROM FWATIR_SALE
     WHERE TYPE_OP=4 AND COALESCE(F_DELETE,1)=1 AND T_NO IS NOT NULL
  ) P GROUP BY CUSTOMER_NO
),
CREDIT_RUNNING AS (
  SELECT F.T_NO,F.FS_DATE,F.FS_NO,
         SUM(COALESCE(F.AMOUNT,0)+COALESCE(F.NETTAX,0)) OVER(
           PARTITION BY F.T_NO ORDER BY F.FS_DATE,F.FS_NO ROWS UNBOUNDED PRECEDING) RUNNING_TOTAL,
         COALESCE(P.VALUE,0) PAID_VALUE
    FROM FWATIR_SALE F LEFT JOIN PAID P ON P.CUSTOMER_NO=F.T_NO
   WHERE F.TYPE_OP=2 AND COALESCE(F.F_DELETE,1)=1 AND F.T_NO IS NOT NULL
),
OPEN_DEBT AS (
  SELECT T_NO,MIN(FS_DATE) OLDEST_DATE
    FROM CREDIT_RUNNING WHERE RUNNING_TOTAL>PAID_VALUE GROUP BY T_NO
)
SELECT C.T_NO,C.T_NAME,C.MOBILE,L.LAST_DATE,COALESCE(CURRENT_DATE-L.LAST_DATE::date,99999),
       COALESCE(L.LAST_TYPE,0),COALESCE(L.LAST_AMOUNT,0),COALESCE(K.BALANCE,C.OPENING_BALANCE),C.CREDIT_LIMIT,
       O.OLDEST_DATE,COALESCE(CURRENT_DATE-O.OLDEST_DATE::date,0)
  FROM CUSTOMER_SCOPE C
  LEFT JOIN LEDGER K ON K.HISAB_NO=C.T_NO
  LEFT JOIN LAST_SALE L ON L.T_NO=C.T_NO
  LEFT JOIN OPEN_DEBT O ON O.T_NO=C.T_NO
 ORDER BY L.LAST_DATE NULLS FIRST,C.T_NAME
""";
        c.Parameters.Add("U",NpgsqlTypes.NpgsqlDbType.Bigint).Value=(object?)user??DBNull.Value;
        c.Parameters.Add("A",NpgsqlTypes.NpgsqlDbType.Bigint).Value=(object?)activity??DBNull.Value;
        await using var r=await c.ExecuteReaderAsync(ct);
        while(await r.ReadAsync(ct))
        {
            var balance=D(r,7);
            var creditLimit=D(r,8);
            var hasOldestDebt=!r.IsDBNull(9);
            var balanceAge=Convert.ToInt32(r.GetValue(10).ToString());
            // A positive balance with no open credit invoice, for example from an opening balance,
            // is given age 91 so it is rated "high".
            if(balance>0&&!hasOldestDebt)balanceAge=91;
            var last=r.IsDBNull(3)?99999:Convert.ToInt32(r.GetValue(4).ToString());
            var type=Convert.ToInt32(r.GetValue(5).ToString());
            // Checks run in order: no positive balance is "none", age over 90 is "high". A limit
            // of 1000 with balance 850 is "medium" because 850 ≥ 800. A zero limit disables both
            // limit tests.
            var status=balance<=0
                ?"none"
                :balanceAge>90
                    ?"high"
                    :(creditLimit>0&&balance>creditLimit)||balanceAge>60||(creditLimit>0&&balance>=creditLimit*0.8m)
                        ?"medium"
                        :"normal";
            // Collection actions come before activity actions. 99999 marks a customer with no
            // sale, and the SQL produces the same value through its COALESCE.
            var action=balance>0&&balanceAge>90?"أولوية تحصيل عاجلة قبل أي بيع آجل جديد"
                :balance>0&&balanceAge>60?"التواصل للتحصيل ووضع موعد سداد واضح"
                :creditLimit>0&&balance>=creditLimit*0.8m?"مراجعة الحد الائتماني وتحصيل جزء من الرصيد"
                :last==99999?"عميل بلا تعامل سابق؛ التواصل والتعريف بالعروض"
                :last>=90?"إعادة تنشيط العميل ومعرفة سبب التوقف"
                :last>=45?"متابعة احتياجه وإرسال عرض مناسب"
                :"متابعة دورية والمحافظة على العميل";
            rows.Add(new(Convert.ToInt64(r.GetValue(0).ToString()),r.GetValue(1).ToString(),r.GetValue(2).ToString(),
                r.IsDBNull(3)?null:r.GetDateTime(3),last,
                type==2?"آجل":type==1?"نقدي":"لا يوجد",
                D(r,6),balance,creditLimit,r.IsDBNull(9)?null:r.GetDateTime(9),balanceAge,status,action));
        }
        return rows;
    }
    /// <summary>
    /// Parses the column's string form. DBNull gives an empty string and so 0, which the callers
    /// rely on for empty sums.
    /// </summary>
    private static decimal D(NpgsqlDataReader r,int i){var o=r.GetValue(i).ToString();return decimal.TryParse(o,out var d)?d:0;}
    private static long L(NpgsqlDataReader r,int i){var o=r.GetValue(i).ToString();return long.TryParse(o,out var d)?d:0;}
    private static int I(NpgsqlDataReader r,int i){var o=r.GetValue(i).ToString();return int.TryParse(o,out var d)?d:0;}
    /// <summary>
    /// D1/D2 are bound as dates, so the time of day in `from` and `to` is dropped. The parameter
    /// names must match the :D1, :D2, :U and :A placeholders in every query passed here.
    /// </summary>
    private static void Bind(NpgsqlCommand c, DateTime f, DateTime t, long? u, long? a) { c.Parameters.Add("D1", NpgsqlTypes.NpgsqlDbType.Date).Value = f.Date; c.Parameters.Add("D2", NpgsqlTypes.NpgsqlDbType.Date).Value = t.Date; c.Parameters.Add("U", NpgsqlTypes.NpgsqlDbType.Bigint).Value = (object?)u ?? DBNull.Value; c.Parameters.Add("A", NpgsqlTypes.NpgsqlDbType.Bigint).Value = (object?)a ?? DBNull.Value; }
}
