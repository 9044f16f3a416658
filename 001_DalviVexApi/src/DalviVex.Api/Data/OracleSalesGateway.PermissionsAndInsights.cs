/*
 * Reads price and customer-credit summaries from the sales tables, checks per-user window
 * permissions, and saves rows in three inventory lookup tables. Each public method opens its own
 * Npgsql connection. The permission helpers instead take an open connection and an optional
 * transaction, so callers can run them inside their own unit of work. The price and customer
 * methods aggregate sale headers (FWATIR_SALE) and their detail lines, and the customer method
 * also ages the open balance across invoices. Saving a reference checks permission, allocates a
 * number under a table lock, writes, commits, then re-reads the stored row through
 * GetInventoryReferencesAsync.
 */
using System.Data;
using Npgsql;
using NpgsqlTypes;
using DalviVex.Api.Contracts;
using DalviVex.Api.Services;
using DalviVex.Api.Zatca;
using System.Text.Json;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway : IOracleSalesGateway
{
    /// <summary>
    /// Returns the lowest, highest and latest price of one item and barcode across non-deleted
    /// headers of types 1 and 2, then the same figures limited to one customer; userNo takes no
    /// part in the query.
    /// </summary>
    public async Task<ProductPriceInsight> GetProductPriceInsightAsync(
        long userNo,
        long itemNo,
        string barcode,
        long? customerNo,
        CancellationToken cancellationToken)
    {
        // Barcode matching ignores case and turns null into '-', so a null barcode matches only
        // lines whose barcode is null or '-'. When :CUST is null every customer comparison is
        // unknown, so columns 5 to 8 come back null. The latest price is the first element of an
        // array ordered by date, then by invoice number, both descending.
        const string sql = """
SELECT MIN(D.TXT),MAX(D.TXT),
       (ARRAY_AGG(D.TXT ORDER BY F.FS_DATE DESC,F.FS_NO DESC))[1],
       MAX(F.FS_DATE),COUNT(*),
       MIN(CASE WHEN F.T_NO=:CUST THEN D.TXT END),
       MAX(CASE WHEN F.T_NO=:CUST THEN D.TXT END),
       (ARRAY_AGG(D.TXT ORDER BY F.FS_DATE DESC,F.FS_NO DESC) FILTER (WHERE F.T_NO=:CUST))[1],
       MAX(CASE WHEN F.T_NO=:CUST THEN F.FS_DATE END),
       SUM(CASE WHEN F.T_NO=:CUST THEN 1 ELSE 0 END)
FROM FWATIR_SALE F JOIN TAFASIL_SALE D ON D.FS_NO=F.FS_NO
WHERE F.TYPE_OP IN(1,2) AND COALESCE(F.F_DELETE,1)=1 AND D.IT_NO=:ITEM
  AND UPPER(COALESCE(D.BARCODE,'-'))=UPPER(COALESCE(:BAR,'-'))
""";

        await using var connection = new NpgsqlConnection(_connectionString);
        await connection.OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.Parameters.Add("CUST", NpgsqlDbType.Bigint).Value = customerNo is null ? DBNull.Value : customerNo.Value;
        command.Parameters.Add("ITEM", NpgsqlDbType.Bigint).Value = itemNo;
        command.Parameters.Add("BAR", NpgsqlDbType.Varchar).Value = barcode;
        // An aggregate without GROUP BY always yields exactly one row, so ReadAsync needs no
        // check; with no matching lines COUNT(*) is 0 and the other columns are null.
        await using var reader = await command.ExecuteReaderAsync(
            CommandBehavior.SingleRow,
            cancellationToken);
        await reader.ReadAsync(cancellationToken);
        // Each value is converted through its string form with invariant culture, so any numeric
        // column type is handled the same way; null columns become null.
        static decimal? D(NpgsqlDataReader r, int i) => r.IsDBNull(i) ? null : Convert.ToDecimal(r.GetValue(i).ToString(), System.Globalization.CultureInfo.InvariantCulture);
        static DateTime? Dt(NpgsqlDataReader r, int i) => r.IsDBNull(i) ? null : Convert.ToDateTime(r.GetValue(i), System.Globalization.CultureInfo.InvariantCulture);
        // Argument order differs from column order: the overall count (column 4) and the customer
        // count (column 9) are passed last, and a null count becomes 0.
        return new ProductPriceInsight(
            itemNo,
            barcode,
            D(reader, 0),
            D(reader, 1),
            D(reader, 2),
            Dt(reader, 3),
            D(reader, 5),
            D(reader, 6),
            D(reader, 7),
            Dt(reader, 8),
            reader.IsDBNull(4) ? 0 : Convert.ToInt32(reader.GetValue(4).ToString()),
            reader.IsDBNull(9) ? 0 : Convert.ToInt32(reader.GetValue(9).ToString()));
    }

    /// <summary>
    /// Builds a credit profile for one customer: balance, limit, aging buckets, last sale and
    /// receipt, averages, a rating and alert texts. All three queries share one connection, and
    /// userNo is not used.
    /// </summary>
    public async Task<CustomerSalesInsight> GetCustomerSalesInsightAsync(
        long userNo,
        long customerNo,
        CancellationToken cancellationToken)
    {
        await using var connection = new NpgsqlConnection(_connectionString);
        await connection.OpenAsync(cancellationToken);
        decimal currentBalance = 0, creditLimit = 0;
        await using (var account = connection.CreateCommand())
        {
            // Balance is debit minus credit over the customer's CHILD_KAID rows. Because SUM over
            // no rows is null, the outer COALESCE falls back to OPENBALANCE only when no ledger
            // rows exist. Only TYPE_ACCOUNT rows with TYPE_NO 3 count, and account numbers are
            // compared as text.
            account.CommandText = "SELECT COALESCE((SELECT SUM(COALESCE(C.MADIN,0))-SUM(COALESCE(C.DAIN,0)) FROM CHILD_KAID C WHERE TO_CHAR(C.HISAB_NO)=TO_CHAR(T.T_NO)),COALESCE(T.OPENBALANCE,0)),COALESCE(T.MAXCREDIT,0) FROM TYPE_ACCOUNT T WHERE TO_CHAR(T.T_NO)=TO_CHAR(:C) AND T.TYPE_NO=3";
            account.Parameters.Add("C", NpgsqlDbType.Bigint).Value = customerNo;
            await using var ar = await account.ExecuteReaderAsync(CommandBehavior.SingleRow, cancellationToken);
            // With no matching account the method stops with CUSTOMER_NOT_FOUND before any other
            // query runs.
            if (!await ar.ReadAsync(cancellationToken)) throw new InvalidOperationException("CUSTOMER_NOT_FOUND");
            currentBalance = ToDecimalOrZero(ar.GetValue(0));
            creditLimit = ToDecimalOrZero(ar.GetValue(1));
        }
        decimal b0 = 0, b30 = 0, b60 = 0, b90 = 0, lastAmount = 0, average = 0;
        var oldest = 0; var sales = 0; var returns = 0; DateTime? lastSale = null, lastReceipt = null;
        var movements = new List<(DateTime Date, long No, int Type, decimal Amount)>();
        await using (var account = connection.CreateCommand())
        {
            // Types 1 and 2 are counted as sales and types 3 and 4 as returns below; each amount
            // includes its net tax.
            account.CommandText = "SELECT FS_DATE,FS_NO,TYPE_OP,COALESCE(AMOUNT,0)+COALESCE(NETTAX,0) FROM FWATIR_SALE WHERE TO_CHAR(T_NO)=TO_CHAR(:C) AND TYPE_OP IN(1,2,3,4) AND COALESCE(F_DELETE,1)=1 ORDER BY FS_DATE,FS_NO";
            account.Parameters.Add("C", NpgsqlDbType.Bigint).Value = customerNo;
            await using var ar = await account.ExecuteReaderAsync(cancellationToken);
            // A null date is replaced by today, which places that row in the 0–30 day bucket.
            while (await ar.ReadAsync(cancellationToken))
                movements.Add((ar.IsDBNull(0)?DateTime.Today:Convert.ToDateTime(ar.GetValue(0),System.Globalization.CultureInfo.InvariantCulture), Convert.ToInt64(ar.GetValue(1).ToString(), System.Globalization.CultureInfo.InvariantCulture), Convert.ToInt32(ar.GetValue(2).ToString(), System.Globalization.CultureInfo.InvariantCulture), ToDecimalOrZero(ar.GetValue(3))));
        }
        var sales_rows = movements.Where(m => m.Type is 1 or 2).ToList();
        var return_rows = movements.Where(m => m.Type is 3 or 4).ToList();
        sales = sales_rows.Count; returns = return_rows.Count;
        if (sales_rows.Count > 0)
        {
            // The last sale is the latest by date, then by number; its amount and the mean over
            // all sales are rounded only when the result is built.
            var last = sales_rows.OrderBy(m=>m.Date).ThenBy(m=>m.No).Last();
            lastSale = last.Date; lastAmount = last.Amount;
            average = sales_rows.Average(m=>m.Amount);
        }
        // Aging spreads the positive balance over type-2 invoices, newest first, each taking up to
        // its own amount. Example: balance 700 with a 500 invoice 10 days old and a 400 invoice 45
        // days old puts 500 in b0 and 200 in b30. A zero or negative balance leaves every bucket
        // at 0.
        var remaining = Math.Max(0, currentBalance);
        foreach (var invoice in movements.Where(m=>m.Type==2).OrderByDescending(m=>m.Date).ThenByDescending(m=>m.No))
        {
            if (remaining <= 0) break;
            var open = Math.Min(Math.Max(0, invoice.Amount), remaining); remaining -= open;
            if (open <= 0) continue;
            // Invoices dated in the future count as 0 days old.
            var days = Math.Max(0, (DateTime.Today - invoice.Date.Date).Days);
            oldest = Math.Max(oldest, days);
            if (days <= 30) b0 += open; else if (days <= 60) b30 += open; else if (days <= 90) b60 += open; else b90 += open;
        }
        // Balance still left after every type-2 invoice is consumed has no invoice to date it, so
        // it goes to the over-90 bucket and oldest becomes at least 91.
        if (remaining > 0) { b90 += remaining; oldest = Math.Max(oldest,91); }
        // A database error from the receipt query is swallowed and lastReceipt stays null, which
        // then raises the no-receipt alert whenever the balance is positive.
        try
        {
            await using var account = connection.CreateCommand();
            // The last receipt is the latest non-deleted SANAD of S_TYPE 1 whose DAIN matches the
            // customer number as text.
            account.CommandText = "SELECT MAX(S_DATE) FROM SANAD WHERE COALESCE(S_DELETE,1)=1 AND S_TYPE=1 AND TO_CHAR(DAIN)=TO_CHAR(:C)";
            account.Parameters.Add("C", NpgsqlDbType.Bigint).Value = customerNo;
            if (await account.ExecuteScalarAsync(cancellationToken) is { } value && value is not DBNull)
                lastReceipt = Convert.ToDateTime(value, System.Globalization.CultureInfo.InvariantCulture);
        }
        catch (PostgresException) { lastReceipt = null; }
        // Utilization is the balance as a percentage of the limit, to one decimal: 4,500 against
        // 5,000 gives 90.0. Without a positive limit it stays 0, so limit-based alerts and ratings
        // never fire.
        var utilization = creditLimit <= 0 ? 0 : Math.Round(currentBalance * 100 / creditLimit, 1);
        var alerts = new List<string>();
        // The over-limit and near-limit alerts exclude each other; the near-limit alert needs
        // utilization of at least 80.
        if (creditLimit > 0 && currentBalance > creditLimit) alerts.Add("تجاوز الحد الائتماني");
        else if (utilization >= 80) alerts.Add("قريب من الحد الائتماني");
        if (b90 > 0) alerts.Add("مديونية أقدم من 90 يومًا");
        if (lastReceipt is null && currentBalance > 0) alerts.Add("لا توجد سندات قبض مسجلة");
        // Fires when returns reach 20% of sales by count, for example 2 returns against 10 sales.
        if (returns > 0 && sales > 0 && (decimal)returns * 100 / sales >= 20) alerts.Add("نسبة المرتجعات مرتفعة");
        // Three ratings in falling severity: the first for any over-90 debt or utilization above
        // 100, the second for utilization of 80 or more or any 61–90 day debt, the third
        // otherwise.
        var rating = b90 > 0 || utilization > 100 ? "يحتاج متابعة" : utilization >= 80 || b60 > 0 ? "متوسط" : "جيد";
        return new CustomerSalesInsight(customerNo,currentBalance,creditLimit,utilization,b0,b30,b60,b90,oldest,lastSale,lastReceipt,Math.Round(lastAmount,2),Math.Round(average,2),sales,returns,rating,alerts);
    }

    /// <summary>
    /// Throws UnauthorizedAccessException unless the user has a PR_USERS row for the window named
    /// ITEM (case-insensitive) with both view and the requested right set to 1. The permission name
    /// maps through a fixed switch before it is spliced into the SQL, so only four column names can
    /// appear; any other name throws ArgumentOutOfRangeException.
    /// </summary>
    private static async Task RequireItemPermissionAsync(
        NpgsqlConnection cn,
        long userNo,
        string permission,
        CancellationToken ct,
        NpgsqlTransaction? tx = null)
    {
        var column = permission switch
        {
            "query" => "W_QUERY",
            "insert" => "W_INSERT",
            "update" => "W_UPDATE",
            "delete" => "W_DELETE",
            _ => throw new ArgumentOutOfRangeException(nameof(permission))
        };

        await using var command = cn.CreateCommand();
        // Attaching tx lets the check run inside the caller's open transaction; null runs it
        // outside any transaction.
        command.Transaction = tx;
        command.CommandText = $"""
SELECT COUNT(*)
FROM PR_USERS P
JOIN APP_WINDOW W ON W.WIN_NO=P.WIN_NO AND W.AD_NO=P.AD_NO
WHERE P.US_NO=:U AND UPPER(W.W_NAMEE)='ITEM'
  AND COALESCE(P.W_VIEW,0)=1 AND COALESCE(P.{column},0)=1
""";
        command.Parameters.Add("U", NpgsqlDbType.Bigint).Value = userNo;
        var allowed = Convert.ToInt32(await command.ExecuteScalarAsync(ct));
        if (allowed == 0)
            throw new UnauthorizedAccessException("ITEM_PERMISSION_DENIED");
    }

    /// <summary>
    /// Works like the item check, but the window name is a parameter compared case-insensitively;
    /// SaveInventoryReferenceAsync passes its form name here.
    /// </summary>
    internal static async Task RequireFormPermissionAsync(
        NpgsqlConnection cn,
        long userNo,
        string form,
        string permission,
        CancellationToken ct,
        NpgsqlTransaction? tx = null)
    {
        var column = permission switch
        {
            "query" => "W_QUERY",
            "insert" => "W_INSERT",
            "update" => "W_UPDATE",
            "delete" => "W_DELETE",
            _ => throw new ArgumentOutOfRangeException(nameof(permission))
        };

        await using var command = cn.CreateCommand();
        command.Transaction = tx;
        command.CommandText = $"""
SELECT COUNT(*)
FROM PR_USERS P
JOIN APP_WINDOW W ON W.WIN_NO=P.WIN_NO AND W.AD_NO=P.AD_NO
WHERE P.US_NO=:U AND UPPER(W.W_NAMEE)=UPPER(:F)
  AND COALESCE(P.W_VIEW,0)=1 AND COALESCE(P.{column},0)=1
""";
        command.Parameters.Add("U", NpgsqlDbType.Bigint).Value = userNo;
        command.Parameters.Add("F", NpgsqlDbType.Varchar).Value = form;
        var allowed = Convert.ToInt32(await command.ExecuteScalarAsync(ct));
        if (allowed == 0)
            throw new UnauthorizedAccessException("FORM_PERMISSION_DENIED");
    }

    /// <summary>
    /// Read access is granted when the user can both view and query either of the two reservation
    /// windows; a null window name becomes '-' and never matches.
    /// </summary>
    private static async Task RequireReservationReadPermissionAsync(
        NpgsqlConnection cn,
        long userNo,
        CancellationToken ct,
        NpgsqlTransaction? tx = null)
    {
        await using var command = cn.CreateCommand();
        command.Transaction = tx;
        command.CommandText = """
SELECT COUNT(*)
  FROM PR_USERS P
  JOIN APP_WINDOW W ON W.WIN_NO=P.WIN_NO AND W.AD_NO=P.AD_NO
 WHERE P.US_NO=:U
   AND LOWER(COALESCE(W.W_NAMEE,'-')) IN ('conversion_hajz','reservation_management')
   AND COALESCE(P.W_VIEW,0)=1 AND COALESCE(P.W_QUERY,0)=1
""";
        command.Parameters.Add("U", NpgsqlDbType.Bigint).Value = userNo;
        if (Convert.ToInt32(await command.ExecuteScalarAsync(ct)) == 0)
            throw new UnauthorizedAccessException("FORM_PERMISSION_DENIED");
    }

    /// <summary>
    /// Inserts when x.No is null and updates otherwise, with formName choosing the table and key
    /// column. All steps up to the commit share one transaction, and any exception rolls back and
    /// rethrows.
    /// </summary>
    public async Task<InventoryReferenceRow> SaveInventoryReferenceAsync(string formName,InventoryReferenceSaveRequest x,CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(x.Name))throw new InvalidOperationException("NAME_REQUIRED");
        // The later comparisons and the tuple switch use lowercase literals, so the name is
        // lowercased first.
        formName = formName.ToLowerInvariant();
        var map=formName switch{"tasnif"=>("TASNIF","TA_NO"),"pox"=>("POX","P_NO"),"units"=>("ALWAHDA","AL_NO"),_=>throw new InvalidOperationException("UNSUPPORTED_INVENTORY_FORM")};
        await using var cn=new NpgsqlConnection(_connectionString);await cn.OpenAsync(ct);await using var tx=cn.BeginTransaction();
        try
        {
            await RequireFormPermissionAsync(cn, x.UserNo, formName, x.No is null ? "insert" : "update", ct, tx);
            long defaultActivity = 1;
            // New tasnif rows take the user's ACT_NO, which becomes 1 when the column is null.
            if(formName=="tasnif" && x.No is null){await using var owner=cn.CreateCommand();owner.Transaction=tx;owner.CommandText="SELECT COALESCE(ACT_NO,1) FROM USERS WHERE US_NO=:U";owner.Parameters.Add("U",NpgsqlDbType.Bigint).Value=x.UserNo;defaultActivity=Convert.ToInt64((await owner.ExecuteScalarAsync(ct))?.ToString());}
            var no=x.No??0;
            // The exclusive lock lasts until commit, so concurrent saves to the same table wait in
            // turn and cannot read the same MAX+1; an empty table yields 1. Table and column names
            // come from the fixed map.
            if(no==0){await using(var lockCommand=cn.CreateCommand()){lockCommand.Transaction=tx;lockCommand.CommandText="LOCK TABLE "+map.Item1+" IN EXCLUSIVE MODE";await lockCommand.ExecuteNonQueryAsync(ct);}await using var next=cn.CreateCommand();next.Transaction=tx;next.CommandText="SELECT COALESCE(MAX("+map.Item2+"),0)+1 FROM "+map.Item1;no=Convert.ToInt64((await next.ExecuteScalarAsync(ct))?.ToString());}
            await using var cmd=cn.CreateCommand();cmd.Transaction=tx;
            // The last default arm covers unit updates, because unsupported forms have already
            // thrown.
            cmd.CommandText=(formName,x.No is null)switch{("tasnif",true)=>"INSERT INTO TASNIF(TA_NO,TA_NAME,T_TYPE,ACT_NO) VALUES(:N,:NAME,:TYPE,:ACT)",("tasnif",false)=>"UPDATE TASNIF SET TA_NAME=:NAME,T_TYPE=:TYPE WHERE TA_NO=:N",("pox",true)=>"INSERT INTO POX(P_NO,P_NAME,NOTE,SHOW_STATE,SALE_NO_SUPPLY,GRANT_KAID) VALUES(:N,:NAME,:NOTE,:SHOW,:NEG,:POST)",("pox",false)=>"UPDATE POX SET P_NAME=:NAME,NOTE=:NOTE,SHOW_STATE=:SHOW,SALE_NO_SUPPLY=:NEG,GRANT_KAID=:POST WHERE P_NO=:N",("units",true)=>"INSERT INTO ALWAHDA(AL_NO,AL_NAME,TOTALS) VALUES(:N,:NAME,:FACTOR)",_=>"UPDATE ALWAHDA SET AL_NAME=:NAME,TOTALS=:FACTOR WHERE AL_NO=:N"};
            cmd.Parameters.Add("N",NpgsqlDbType.Bigint).Value=no;cmd.Parameters.Add("NAME",NpgsqlDbType.Varchar).Value=x.Name.Trim();
            // For pox, a null flag counts as true and only an explicit false stores 0; for units,
            // a factor of zero or less is stored as 1.
            if(formName=="tasnif"){cmd.Parameters.Add("TYPE",NpgsqlDbType.Integer).Value=x.Type;cmd.Parameters.Add("ACT",NpgsqlDbType.Bigint).Value=defaultActivity;}
            else if(formName=="pox"){cmd.Parameters.Add("NOTE",NpgsqlDbType.Varchar).Value=string.IsNullOrWhiteSpace(x.Note)?DBNull.Value:x.Note!;cmd.Parameters.Add("SHOW",NpgsqlDbType.Integer).Value=x.Visible!=false?1:0;cmd.Parameters.Add("NEG",NpgsqlDbType.Integer).Value=x.AllowNegativeStock!=false?1:0;cmd.Parameters.Add("POST",NpgsqlDbType.Integer).Value=x.PostAccountingEntries!=false?1:0;}
            else cmd.Parameters.Add("FACTOR",NpgsqlDbType.Numeric).Value=x.Factor<=0?1:x.Factor;
            // The row is re-read after commit with its number as the filter; First throws if that
            // lookup does not return it.
            await cmd.ExecuteNonQueryAsync(ct);await tx.CommitAsync(ct);
            var rows=await GetInventoryReferencesAsync(x.UserNo,formName,no.ToString(),ct);return rows.First(r=>r.No==no);
        }
        catch { await tx.RollbackAsync(ct); throw; }
    }
}
