/*
 * Reads and writes sales-side data with Npgsql, and each method opens its own connection. Party
 * balances come from one SQL statement that joins account rows to ledger totals, the oldest unpaid
 * credit invoice and active representative names; C# then sorts each balance into an overdue-day
 * bucket. Scale barcode settings are kept as a single SETTINGBALANCE row. Saving replaces that row
 * inside a transaction and reads it back through the getter, and barcode resolution also calls the
 * getter to decide whether a scanned code carries a weight or a price. Simple master lookups take
 * their table and column names from SimpleMaster, and company settings call
 * EnsureCompanySettingsColumnsAsync before reading.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using Npgsql;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway : IOracleSalesGateway
{
    public async Task<IReadOnlyList<Contracts.PartyBalanceRow>> GetPartyBalancesAsync(
        long userNo, int partyType, string query, long? representativeNo, long? regionNo, CancellationToken ct)
    {
        // Only party types 2 and 3 are accepted, and the scope, representative and region filters
        // in the SQL apply only to type 3.
        if (partyType is not (2 or 3)) throw new InvalidOperationException("INVALID_PARTY_TYPE");
        await using var cn = new NpgsqlConnection(_connectionString);
        await cn.OpenAsync(ct);
        var rows = new List<Contracts.PartyBalanceRow>();
        await using var c = cn.CreateCommand();
        // At most eight words are used. Every word must match, and each word may match the name,
        // the account number or JAWAL; for example "al 12" binds Q0="%AL%" and Q1="%12%".
        var words = (query ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Take(8).ToArray();
        var searchSql = new List<string>();
        for (var i = 0; i < words.Length; i++)
        {
            searchSql.Add($"(UPPER(COALESCE(T.T_NAME,'')) LIKE :Q{i} OR TO_CHAR(T.T_NO) LIKE :Q{i} OR UPPER(COALESCE(T.JAWAL,'')) LIKE :Q{i})");
            c.Parameters.Add($"Q{i}", NpgsqlTypes.NpgsqlDbType.Varchar).Value = "%" + words[i].ToUpperInvariant() + "%";
        }
        // PAID adds SANAD type-1 amounts and TYPE_OP 4 sale totals per customer. CREDIT_RUNNING
        // keeps a running total of TYPE_OP 2 invoices per account, ordered by date and then
        // number. OPEN_DEBT takes the earliest invoice whose running total exceeds PAID; with
        // invoices of 100 and 50 and 120 paid, the running totals are 100 and 150, so the second
        // invoice's date is chosen. A positive balance with no such invoice gets 121 overdue days.
        // Rows with a positive balance sort first.
        c.CommandText = $$"""
WITH USER_SCOPE AS (
  SELECT CASE WHEN COALESCE(MANAGER,0)=1 OR COALESCE(STATE_JARD,0)=1 THEN 1 ELSE 0 END CAN_ALL
    FROM USERS WHERE US_NO=:ACTOR
), LEDGER AS (
  SELECT HISAB_NO,SUM(COALESCE(MADIN,0)) MADIN,SUM(COALESCE(DAIN,0)) DAIN FROM CHILD_KAID GROUP BY HISAB_NO
), PAID AS (
  SELECT CUSTOMER_NO,SUM(VALUE) VALUE FROM (
    SELECT DAIN CUSTOMER_NO,COALESCE(COST,0) VALUE FROM SANAD WHERE COALESCE(S_DELETE,1)=1 AND S_TYPE=1 AND DAIN IS NOT NULL
    UNION ALL
    SELECT T_NO,COALESCE(AMOUNT,0)+COALESCE(NETTAX,0) FROM FWATIR_SALE WHERE TYPE_OP=4 AND COALESCE(F_DELETE,1)=1 AND T_NO IS NOT NULL
  ) X GROUP BY CUSTOMER_NO
), CREDIT_RUNNING AS (
  SELECT F.T_NO,F.FS_DATE,F.FS_NO,
         SUM(COALESCE(F.AMOUNT,0)+COALESCE(F.NETTAX,0)) OVER(PARTITION BY F.T_NO ORDER BY F.FS_DATE,F.FS_NO ROWS UNBOUNDED PRECEDING) RUNNING_TOTAL,
         COALESCE(P.VALUE,0) PAID_VALUE
    FROM FWATIR_SALE F LEFT JOIN PAID P ON P.CUSTOMER_NO=F.T_NO
   WHERE F.TYPE_OP=2 AND COALESCE(F.F_DELETE,1)=1 AND F.T_NO IS NOT NULL
), OPEN_DEBT AS (
  SELECT T_NO,MIN(FS_DATE) OLDEST_DATE FROM CREDIT_RUNNING WHERE RUNNING_TOTAL>PAID_VALUE GROUP BY T_NO
), REP_NAMES AS (
  SELECT S.CG_NO,STRING_AGG(COALESCE(U.U_NAME,COALESCE(U.US_NAME,TO_CHAR(U.US_NO))),'، ' ORDER BY COALESCE(U.U_NAME,U.US_NAME)) REP_NAME
    FROM SALES_REP_GROUP S JOIN USERS U ON U.US_NO=S.US_NO
   WHERE COALESCE(S.ACTIVE_STATE,0)=1 AND S.DATE_TO IS NULL GROUP BY S.CG_NO
)
SELECT T.T_NO,COALESCE(T.T_NAME,''),COALESCE(T.JAWAL,COALESCE(T.PHONE,'')),COALESCE(G.CG_NAME,''),
       0 OPENING_BALANCE,COALESCE(K.MADIN,0),COALESCE(K.DAIN,0),COALESCE(K.MADIN,0)-COALESCE(K.DAIN,0),
       COALESCE(RN.REP_NAME,''),OD.OLDEST_DATE,
       CASE WHEN OD.OLDEST_DATE IS NOT NULL THEN GREATEST(CURRENT_DATE-OD.OLDEST_DATE::date,0)
            WHEN COALESCE(K.MADIN,0)-COALESCE(K.DAIN,0)>0 THEN 121 ELSE 0 END OVERDUE_DAYS
  FROM TYPE_ACCOUNT T
  LEFT JOIN CUTOMER_GROUP G ON G.CG_NO=T.CG_NO
  LEFT JOIN LEDGER K ON K.HISAB_NO=T.T_NO
  LEFT JOIN OPEN_DEBT OD ON OD.T_NO=T.T_NO
  LEFT JOIN REP_NAMES RN ON RN.CG_NO=T.CG_NO
 WHERE T.TYPE_NO=:TYPE
   AND (:TYPE<>3 OR (SELECT CAN_ALL FROM USER_SCOPE)=1 OR EXISTS(SELECT 1 FROM SALES_REP_GROUP S WHERE S.US_NO=:ACTOR AND S.CG_NO=T.CG_NO AND COALESCE(S.ACTIVE_STATE,0)=1 AND S.DATE_TO IS NULL))
   AND (:TYPE<>3 OR :REP IS NULL OR EXISTS(SELECT 1 FROM SALES_REP_GROUP S WHERE S.US_NO=:REP AND S.CG_NO=T.CG_NO AND COALESCE(S.ACTIVE_STATE,0)=1 AND S.DATE_TO IS NULL))
   AND (:TYPE<>3 OR :REGION IS NULL OR T.CG_NO=:REGION)
   {{(searchSql.Count > 0 ? "AND " + string.Join(" AND ", searchSql) : "")}}
 ORDER BY CASE WHEN COALESCE(K.MADIN,0)-COALESCE(K.DAIN,0)>0 THEN 0 ELSE 1 END,
          OVERDUE_DAYS DESC,COALESCE(K.MADIN,0)-COALESCE(K.DAIN,0) DESC,T.T_NAME
""";
        c.Parameters.Add("ACTOR", NpgsqlTypes.NpgsqlDbType.Bigint).Value = userNo;
        c.Parameters.Add("TYPE", NpgsqlTypes.NpgsqlDbType.Integer).Value = partyType;
        // A null filter is bound as DBNull, so the ":REP IS NULL" and ":REGION IS NULL" tests pass
        // and the filter is skipped.
        c.Parameters.Add("REP", NpgsqlTypes.NpgsqlDbType.Bigint).Value = representativeNo is { } rep ? rep : DBNull.Value;
        c.Parameters.Add("REGION", NpgsqlTypes.NpgsqlDbType.Bigint).Value = regionNo is { } region ? region : DBNull.Value;
        await using var r = await c.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            var balance = Convert.ToDecimal(r.GetValue(7).ToString());
            var overdue = Convert.ToInt32(r.GetValue(10).ToString());
            // A credit (negative) balance is clamped to zero, so it adds nothing to any aging
            // bucket.
            var debt = Math.Max(balance, 0);
            // Exactly one bucket receives the debt: 0–30, 31–60, 61–90, 91–120 or over 120 days.
            // For example, 45 overdue days with a balance of 300 puts 300 in the 31–60 bucket and
            // 0 in the others.
            rows.Add(new Contracts.PartyBalanceRow(
                Convert.ToInt64(r.GetValue(0).ToString()), r.GetValue(1).ToString(), r.GetValue(2).ToString(), r.GetValue(3).ToString(),
                Convert.ToDecimal(r.GetValue(4).ToString()), Convert.ToDecimal(r.GetValue(5).ToString()),
                Convert.ToDecimal(r.GetValue(6).ToString()), balance, r.GetValue(8).ToString(),
                r.IsDBNull(9) ? null : r.GetDateTime(9), overdue,
                overdue <= 30 ? debt : 0, overdue is >= 31 and <= 60 ? debt : 0,
                overdue is >= 61 and <= 90 ? debt : 0, overdue is >= 91 and <= 120 ? debt : 0,
                overdue > 120 ? debt : 0));
        }
        return rows;
    }

    /// <summary>
    /// Reads only the first SETTINGBALANCE row. An empty table yields no prefix, length 13 and
    /// reading type 0.
    /// </summary>
    public async Task<Contracts.ScaleBarcodeSettings> GetScaleBarcodeSettingsAsync(CancellationToken ct)
    {
        await using var cn = new NpgsqlConnection(_connectionString);
        await cn.OpenAsync(ct);
        await using var c = cn.CreateCommand();
        c.CommandText = "SELECT COALESCE(STARTWITH,0),COALESCE(LENGTHBARCOD,0),COALESCE(TYPEREADING,0) FROM SETTINGBALANCE LIMIT 1";
        await using var r = await c.ExecuteReaderAsync(CommandBehavior.SingleRow, ct);
        if (!await r.ReadAsync(ct))
            return new Contracts.ScaleBarcodeSettings("", 13, 0);
        var type = Convert.ToInt32(r.GetValue(2), CultureInfo.InvariantCulture);
        var prefix = Convert.ToInt32(r.GetValue(0), CultureInfo.InvariantCulture);
        // The stored number becomes a two-digit prefix only for reading types 1 and 2, so 7
        // becomes "07". For type 0 the prefix is empty.
        return new Contracts.ScaleBarcodeSettings(type is 1 or 2 ? prefix.ToString("D2", CultureInfo.InvariantCulture) : "",
            Convert.ToInt32(r.GetValue(1), CultureInfo.InvariantCulture), type);
    }

    public async Task<Contracts.ScaleBarcodeSettings> SaveScaleBarcodeSettingsAsync(Contracts.ScaleBarcodeSettingsSaveRequest x, CancellationToken ct)
    {
        var prefix = (x.Prefix ?? "").Trim();
        // Accepts reading types 0 to 2 and a length of exactly 13 only. Types 1 and 2 also need a
        // prefix of exactly two ASCII digits.
        if (x.ReadingType is < 0 or > 2 || x.BarcodeLength != 13
            || x.ReadingType != 0 && (prefix.Length != 2 || !prefix.All(char.IsAsciiDigit)))
            throw new InvalidOperationException("INVALID_SCALE_SETTING");
        await using var cn = new NpgsqlConnection(_connectionString);
        await cn.OpenAsync(ct);
        // The delete and the insert share one transaction, so the table ends up with exactly the
        // new row, or is left unchanged if either step fails.
        await using var tx = await cn.BeginTransactionAsync(ct);
        await using (var clear = cn.CreateCommand())
        {
            clear.Transaction = tx;
            clear.CommandText = "DELETE FROM SETTINGBALANCE";
            await clear.ExecuteNonQueryAsync(ct);
        }
        await using (var save = cn.CreateCommand())
        {
            save.Transaction = tx;
            save.CommandText = "INSERT INTO SETTINGBALANCE(STARTWITH,LENGTHBARCOD,TYPEREADING) VALUES(:PREFIX,:LENGTH,:TYPE)";
            // The prefix is stored as a number, and anything other than a two-character prefix is
            // stored as 0.
            save.Parameters.Add("PREFIX", NpgsqlTypes.NpgsqlDbType.Numeric).Value = prefix.Length == 2 ? int.Parse(prefix, CultureInfo.InvariantCulture) : 0;
            save.Parameters.Add("LENGTH", NpgsqlTypes.NpgsqlDbType.Numeric).Value = x.BarcodeLength;
            save.Parameters.Add("TYPE", NpgsqlTypes.NpgsqlDbType.Numeric).Value = x.ReadingType;
            await save.ExecuteNonQueryAsync(ct);
        }
        await tx.CommitAsync(ct);
        // Returns the row as the getter reads it back, so the caller sees the normalised two-digit
        // prefix.
        return await GetScaleBarcodeSettingsAsync(ct);
    }

    public async Task<Contracts.BarcodeResolution> ResolveSalesBarcodeAsync(long userNo, string barcode, bool wholesale, CancellationToken ct)
    {
        barcode = (barcode ?? string.Empty).Trim();
        if (barcode.Length == 0)
            return new Contracts.BarcodeResolution(false, false, 0, null, "", 0m, null, "BARCODE_REQUIRED");
        await using var cn = new NpgsqlConnection(_connectionString);
        await cn.OpenAsync(ct);
        // The settings are read over the getter's own connection, separate from the cn opened
        // above.
        var settings = await GetScaleBarcodeSettingsAsync(ct);
        var prefix = settings.Prefix;
        var length = settings.BarcodeLength;
        var type = settings.ReadingType;
        // A code counts as a scale code only when the setting is type 1 or 2 with length 13 and
        // the scan is 13 ASCII digits that start with the configured prefix.
        var isScale = type is 1 or 2 && length == 13 && barcode.Length == length
            && barcode.All(char.IsAsciiDigit) && prefix.Length == 2 && barcode.StartsWith(prefix, StringComparison.Ordinal);
        // For scale codes the item barcode is the five characters after the two-digit prefix. With
        // "2712345015007", the item code is "12345".
        var itemBarcode = isScale && barcode.Length >= 7 ? barcode.Substring(2, 5) : barcode;
        await using var c = cn.CreateCommand();
        // The barcode match ignores case, and only items with STATEADDED 1 or null are found. The
        // item tax percent counts only when DEFAULT_VAT holds a DEF above zero. A missing
        // PRICE_LOW falls back to PRICE_1, and a missing TOTAL becomes 1.
        c.CommandText = """
SELECT B.IT_NO,B.BAR_NO,COALESCE(B.PRICE_1,0),COALESCE(B.PRICE_LOW,COALESCE(B.PRICE_1,0)),COALESCE(B.TOTAL,1),CASE WHEN COALESCE((SELECT MAX(DEF) FROM DEFAULT_VAT),0)>0 THEN COALESCE(I.TEXPERCENT,0) ELSE 0 END FROM BAR_ITEMS B JOIN ITEMS I ON I.IT_NO=B.IT_NO WHERE UPPER(B.BAR_NO)=UPPER(:B) AND COALESCE(I.STATEADDED,1)=1 LIMIT 1
""";
        c.Parameters.Add("B", NpgsqlTypes.NpgsqlDbType.Varchar).Value = itemBarcode;
        await using var data = await c.ExecuteReaderAsync(CommandBehavior.SingleRow, ct);
        if (!await data.ReadAsync(ct))
            return new Contracts.BarcodeResolution(false, isScale, type, null, itemBarcode, 0m, null, "ITEM_NOT_FOUND");
        var it = Convert.ToInt64(data.GetValue(0).ToString());
        var total = Convert.ToDecimal(data.GetValue(4).ToString());
        var tax = Convert.ToDecimal(data.GetValue(5).ToString());
        // Gross is the chosen price times TOTAL times (100 + tax) / 100, rounded to two places. A
        // price of 10 with TOTAL 6 and 15 tax gives 69.00.
        var gross = Math.Round(Convert.ToDecimal(data.GetValue(wholesale ? 3 : 2).ToString())
            * total * (100m + tax) / 100m, 2);
        // Non-scale items resolve as a quantity of 1 at the gross price.
        if (!isScale)
            return new Contracts.BarcodeResolution(true, false, 0, it, itemBarcode, 1m, gross, "OK");
        if (barcode.Length < 12 || type is not (1 or 2))
            return new Contracts.BarcodeResolution(false, true, type, it, itemBarcode, 0m, null, "INVALID_SCALE_SETTING");
        // Characters 8 to 12 hold the value, and the 13th character is not read. NumberStyles.None
        // accepts digits only, so signs, spaces and separators fail the parse.
        var valueText = barcode.Substring(7, 5);
        if (!decimal.TryParse(valueText, NumberStyles.None, CultureInfo.InvariantCulture, out var value))
            return new Contracts.BarcodeResolution(false, true, type, it, itemBarcode, 0m, null, "INVALID_SCALE_VALUE");
        // With value text "01500", type 1 gives quantity 1.5 at the gross unit price, while type 2
        // gives quantity 1 with an amount of 15.00.
        return type == 1
            ? new Contracts.BarcodeResolution(true, true, 1, it, itemBarcode, value / 1000m, gross, "OK")
            : new Contracts.BarcodeResolution(true, true, 2, it, itemBarcode, 1m, value / 100m, "OK");
    }

    public async Task<IReadOnlyList<Contracts.SimpleMasterRow>> GetSimpleMasterAsync(long userNo,string formName,string query,CancellationToken ct)
    {
        // SimpleMaster maps the form name to a table name, a number column, a name column and a
        // flag column, and those names are placed directly into the SQL text.
        var (table,no,name,def)=SimpleMaster(formName);await using var cn=new NpgsqlConnection(_connectionString);await cn.OpenAsync(ct);
        var rows=new List<Contracts.SimpleMasterRow>();await using var c=cn.CreateCommand();
        c.CommandText=$"SELECT {no},{name},{def} FROM {table} WHERE UPPER(COALESCE({name},'')) LIKE :Q OR TO_CHAR({no}) LIKE :Q ORDER BY {no}";
        // A null query becomes "%%", which matches every row.
        c.Parameters.Add("Q",NpgsqlTypes.NpgsqlDbType.Varchar).Value="%"+query?.Trim().ToUpperInvariant()+"%";
        // The third column is read as true only when it equals 1.
        await using var r=await c.ExecuteReaderAsync(ct);while(await r.ReadAsync(ct))rows.Add(new(Convert.ToInt64(r.GetValue(0).ToString()),r.GetValue(1).ToString(),Convert.ToInt32(r.GetValue(2).ToString())==1));
        return rows;
    }
    public async Task DeleteSimpleMasterAsync(string formName,long userNo,long id,CancellationToken ct)
    {
        var (table,no,name,def)=SimpleMaster(formName);await using var cn=new NpgsqlConnection(_connectionString);await cn.OpenAsync(ct);await using var c=cn.CreateCommand();
        // Deletes the single row whose number column equals id, within the table SimpleMaster
        // picks for the form.
        c.CommandText=$"DELETE FROM {table} WHERE {no}=:N";c.Parameters.Add("N",NpgsqlTypes.NpgsqlDbType.Bigint).Value=id;await c.ExecuteNonQueryAsync(ct);
    }
    public async Task<Contracts.CompanySettings> GetCompanySettingsAsync(CancellationToken ct)
    {
        // EnsureCompanySettingsColumnsAsync runs on this connection before the SELECT.
        await using var cn=new NpgsqlConnection(_connectionString);await cn.OpenAsync(ct);await EnsureCompanySettingsColumnsAsync(cn,ct);
        await using var c=cn.CreateCommand();c.CommandText="SELECT COALESCE(RE_ARABIC,''),COALESCE(RE_ENGLISH,''),COALESCE(H_NAME,''),COALESCE(PRANCE,''),COALESCE(ACT_NO,1),COALESCE(H_BILL,''),COALESCE(VAT_NO,''),COALESCE(SEJEL_CO,''),COALESCE(IDNO,''),COALESCE(BLD_NO,''),COALESCE(CITY,''),COALESCE(ZONE,''),COALESCE(STREAT,''),COALESCE(BUILDING,''),COALESCE(POSTAL,''),COALESCE(ANOTHER,''),COALESCE(VATID,''),COALESCE(SHOW_CASHIER_LOGO,0) FROM AD_REPORT LIMIT 1";
        // Every one of the 18 selected columns has a COALESCE default. An empty AD_REPORT returns
        // the same defaults: empty strings, ACT_NO 1 and a false logo flag.
        await using var r=await c.ExecuteReaderAsync(CommandBehavior.SingleRow,ct);return await r.ReadAsync(ct)?ReadCompany(r):new("","","","",1,"","","","","","","","","","","","",false);
    }
}
