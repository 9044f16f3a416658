/*
 * Runs read-only PostgreSQL queries for an auto-parts catalog search, a per-warehouse stock report
 * for one item barcode, and journal-entry lookups: entries linked to an invoice, the activity
 * setup, a leaf-account search with balances, and a filtered entry search. Each public method
 * opens its own connection and runs its access checks on it before the main query. Optional
 * filters travel as nullable parameters, and a DBNull value switches off its SQL condition through
 * the ":X IS NULL OR ..." pattern. Text filters are trimmed, upper-cased and wrapped in %
 * wildcards for LIKE. Two private helpers back out tax from an amount and turn PostgreSQL
 * rejections into messages.
 */
using System.Data;
using Npgsql;
using NpgsqlTypes;
using DalviVex.Api.Contracts;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway : IOracleSalesGateway
{
    /// <summary>
    /// Returns up to 5000 catalog items, newest item number first, filtered by any mix of brand,
    /// model, origin, quality and free text. A null filter matches every item for that field.
    /// </summary>
    public async Task<IReadOnlyList<AutoPartsCatalogRow>> SearchAutoPartsAsync(
        long userNo,
        string? query,
        long? brandNo,
        long? modelNo,
        long? originNo,
        long? qualityNo,
        CancellationToken ct)
    {
        await using var cn = new NpgsqlConnection(_connectionString);
        await cn.OpenAsync(ct);
        // These three awaited calls run on the same open connection before the SELECT, which reads
        // the AUTO_PARTS_* tables and the ITEMS.AUTO_* columns.
        await RequireAutoPartsActivityAsync(cn, ct);
        await RequireAutoPartsReadAsync(cn, userNo, ct);
        await EnsureAutoPartsSchemaAsync(cn, ct);
        await using var c = cn.CreateCommand();
        // The lateral subquery picks one barcode per item: highest DEF_STATE first, then lowest
        // SERIAL_NO. With no barcode row, or a blank one, the item number as text is used. Only
        // items whose STATEADDED is null or 1 are listed.
        c.CommandText = """
            SELECT I.IT_NO,COALESCE(NULLIF(TRIM(P.BAR_NO),''),TO_CHAR(I.IT_NO)),COALESCE(I.IT_NAME,''),COALESCE(B.BRAND_NAME,''),COALESCE(M.MODEL_NAME,''),COALESCE(O.ORIGIN_NAME,''),COALESCE(Q.QUALITY_NAME,''),COALESCE(I.TXT,0)
            FROM ITEMS I LEFT JOIN AUTO_PARTS_BRANDS B ON B.BRAND_NO=I.AUTO_BRAND_NO LEFT JOIN AUTO_PARTS_MODELS M ON M.MODEL_NO=I.AUTO_MODEL_NO
            LEFT JOIN AUTO_PARTS_ORIGINS O ON O.ORIGIN_NO=I.AUTO_ORIGIN_NO LEFT JOIN AUTO_PARTS_QUALITIES Q ON Q.QUALITY_NO=I.AUTO_QUALITY_NO
            LEFT JOIN LATERAL(SELECT BAR_NO FROM BAR_ITEMS WHERE IT_NO=I.IT_NO ORDER BY COALESCE(DEF_STATE,0) DESC,SERIAL_NO LIMIT 1) P ON TRUE
            WHERE COALESCE(I.STATEADDED,1)=1 AND (:B IS NULL OR I.AUTO_BRAND_NO=:B) AND (:M IS NULL OR I.AUTO_MODEL_NO=:M)
              AND (:O IS NULL OR I.AUTO_ORIGIN_NO=:O) AND (:Q IS NULL OR I.AUTO_QUALITY_NO=:Q)
              AND (:S IS NULL OR UPPER(COALESCE(I.IT_NAME,'')) LIKE :S OR UPPER(COALESCE(I.CODE_NO,'')) LIKE :S OR UPPER(COALESCE(B.BRAND_NAME,'')) LIKE :S OR UPPER(COALESCE(M.MODEL_NAME,'')) LIKE :S OR EXISTS(SELECT 1 FROM BAR_ITEMS U WHERE U.IT_NO=I.IT_NO AND UPPER(U.BAR_NO) LIKE :S))
            ORDER BY I.IT_NO DESC LIMIT 5000
            """;
        c.Parameters.Add("B", NpgsqlDbType.Numeric).Value = (object?)brandNo ?? DBNull.Value;
        c.Parameters.Add("M", NpgsqlDbType.Numeric).Value = (object?)modelNo ?? DBNull.Value;
        c.Parameters.Add("O", NpgsqlDbType.Numeric).Value = (object?)originNo ?? DBNull.Value;
        c.Parameters.Add("Q", NpgsqlDbType.Numeric).Value = (object?)qualityNo ?? DBNull.Value;
        // For example, " brk " becomes "%BRK%". It is matched against the upper-cased item name,
        // code, brand name, model name and every barcode of the item. A blank or null query sends
        // DBNull, which disables the text condition.
        c.Parameters.Add("S", NpgsqlDbType.Varchar).Value = string.IsNullOrWhiteSpace(query) ? DBNull.Value : "%" + query.Trim().ToUpperInvariant() + "%";
        var rows = new List<AutoPartsCatalogRow>();
        // The eighth selected column is COALESCE(I.TXT,0). The ninth constructor argument is the
        // constant 0m and is not read from the query.
        await using var r = await c.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) rows.Add(new(r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetString(4), r.GetString(5), r.GetString(6), r.GetDecimal(7), 0m));
        return rows;
    }

    /// <summary>
    /// Removes a percentage tax from a tax-inclusive amount, rounded to 4 decimals. For example,
    /// 115 at tax 15 gives 115*100/115 = 100.0000. A tax of 0 returns the input unchanged.
    /// </summary>
    private static decimal BeforeTax(decimal inclusive, decimal tax) => tax == 0
        ? inclusive : decimal.Round(inclusive * 100m / (100m + tax), 4);

    /// <summary>Returns a concise user-facing explanation for a database rejection.</summary>
    private static string ImportDatabaseReason(PostgresException error)
    {
        // Branches on the standard PostgreSQL SQLSTATE codes: 23505 unique violation, 22001 string
        // too long, 22003 numeric out of range, 23503 foreign key, 23502 not null. A unique
        // violation gets the barcode message only when the constraint name contains "bar",
        // ignoring case. Any other code falls through to a generic message with the code appended,
        // plus "/constraint" when a name is present, e.g. "(23514/ck_price)".
        return error.SqlState switch
        {
            "23505" when error.ConstraintName?.Contains("bar", StringComparison.OrdinalIgnoreCase) == true
                => "تم تجاوز الصنف لأن الباركود مستخدم مسبقاً في قاعدة البيانات",
            "23505" => "تم تجاوز الصنف لأن رقمه مستخدم مسبقاً في قاعدة البيانات",
            "22001" => "تم تجاوز الصنف لأن أحد النصوص أطول من الحد المسموح",
            "22003" => "تم تجاوز الصنف لأن إحدى القيم الرقمية خارج الحد المسموح",
            "23503" => "تم تجاوز الصنف لعدم وجود الوحدة أو المجموعة المرتبطة به",
            "23502" => "تم تجاوز الصنف لوجود قيمة إلزامية فارغة",
            _ => "تم تجاوز الصنف بسبب قيد في قاعدة البيانات (" + error.SqlState +
                 (string.IsNullOrWhiteSpace(error.ConstraintName) ? "" : "/" + error.ConstraintName) + ")"
        };
    }

    /// <summary>
    /// Builds the stock report for one item unit. It checks window rights, reads the user's
    /// warehouse, resolves the barcode's unit and factor, then asks ReadCurrentStockAsync for each
    /// listed warehouse. All steps share one connection.
    /// </summary>
    public async Task<ItemWarehouseStockReport> GetItemWarehouseStocksAsync(long userNo, long itemNo, string barcode, CancellationToken ct)
    {
        await using var cn = new NpgsqlConnection(_connectionString);
        await cn.OpenAsync(ct);
        await using (var permission = cn.CreateCommand())
        {
            // The user needs W_QUERY = 1 on at least one of the three named windows, compared
            // upper-case. A count of 0 throws.
            permission.CommandText = "SELECT COUNT(*) FROM PR_USERS P JOIN APP_WINDOW W ON W.WIN_NO=P.WIN_NO WHERE P.US_NO=:U AND UPPER(W.W_NAMEE) IN('FWATIR_DALVIVEX','FWATIR_SALE_POINT2','CONVERSION') AND COALESCE(P.W_QUERY,0)=1";
            permission.Parameters.Add("U", NpgsqlDbType.Numeric).Value = userNo;
            if (Convert.ToInt32(await permission.ExecuteScalarAsync(ct)) == 0)
                throw new UnauthorizedAccessException("لا توجد صلاحية لعرض مخزون الصنف");
        }
        long userWarehouse;
        await using (var permission = cn.CreateCommand())
        {
            // Only an unlocked, undeleted user row counts. With no such row ExecuteScalar yields
            // null and ACTIVE_USER_NOT_FOUND is thrown. A null F_POX becomes warehouse 0.
            permission.CommandText = "SELECT COALESCE(F_POX,0) FROM USERS WHERE US_NO=:U AND COALESCE(US_LOCK,0)=0 AND COALESCE(US_DELETE,0)=0";
            permission.Parameters.Add("U", NpgsqlDbType.Numeric).Value = userNo;
            userWarehouse = Convert.ToInt64((await permission.ExecuteScalarAsync(ct))?.ToString() ?? throw new InvalidOperationException("ACTIVE_USER_NOT_FOUND"));
        }
        string itemName, foundBarcode, unitName;
        decimal factor;
        await using (var permission = cn.CreateCommand())
        {
            // The barcode must belong to itemNo and is compared case-insensitively. GREATEST
            // floors the unit factor at 1, so the later divisions never divide by zero. When no
            // ALWAHDA row matches the unit text, a default unit name is returned.
            permission.CommandText = """
                SELECT COALESCE(I.IT_NAME,''),COALESCE(B.BAR_NO,TO_CHAR(I.IT_NO)),COALESCE(A.AL_NAME,'الوحدة'),GREATEST(COALESCE(B.TOTAL,1),1)
                  FROM ITEMS I JOIN BAR_ITEMS B ON B.IT_NO=I.IT_NO
                  LEFT JOIN ALWAHDA A ON TO_CHAR(A.AL_NO)=B.UNITS
                 WHERE I.IT_NO=:I AND UPPER(B.BAR_NO)=UPPER(:B) LIMIT 1
                """;
            permission.Parameters.Add("I", NpgsqlDbType.Numeric).Value = itemNo;
            permission.Parameters.Add("B", NpgsqlDbType.Varchar).Value = barcode;
            await using var r = await permission.ExecuteReaderAsync(CommandBehavior.SingleRow, ct);
            if (!await r.ReadAsync(ct)) throw new InvalidOperationException("ITEM_UNIT_NOT_FOUND");
            itemName = r.GetValue(0).ToString()!; foundBarcode = r.GetValue(1).ToString()!; unitName = r.GetValue(2).ToString()!;
            factor = Convert.ToDecimal(r.GetValue(3).ToString()!);
        }
        var warehouseList = new List<(long No, string Name)>();
        await using (var permission = cn.CreateCommand())
        {
            // Lists warehouses whose MASTAR is null or 1. The user's own warehouse sorts first,
            // then the rest by number.
            permission.CommandText = "SELECT P_NO,COALESCE(P_NAME,TO_CHAR(P_NO)) FROM POX WHERE COALESCE(MASTAR,1)=1 ORDER BY CASE WHEN P_NO=:P THEN 0 ELSE 1 END,P_NO";
            permission.Parameters.Add("P", NpgsqlDbType.Numeric).Value = userWarehouse;
            await using var r = await permission.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct)) warehouseList.Add((Convert.ToInt64(r.GetValue(0).ToString()), r.GetValue(1).ToString()!));
        }
        var rows = new List<ItemWarehouseStockRow>();
        foreach (var warehouse in warehouseList)
        {
            // Base stock is rounded to 6 decimals. The unit quantity is base/factor rounded to 2,
            // e.g. 25 pieces at factor 12 gives 2.08. The last field flags the user's own
            // warehouse.
            var baseQuantity = decimal.Round(await ReadCurrentStockAsync(cn, null, itemNo, warehouse.No, ct), 6);
            rows.Add(new(warehouse.No, warehouse.Name, baseQuantity, Math.Round(baseQuantity / factor, 2), warehouse.No == userWarehouse));
        }
        // Totals add the rounded base quantities. The unit total divides that sum by the factor
        // instead of adding the rounded per-warehouse values. For example, two warehouses of 25 at
        // factor 12 give 50/12 = 4.17, not 2.08 + 2.08 = 4.16.
        return new(itemNo, itemName, foundBarcode, unitName, factor, rows.Sum(x => x.BaseQuantity), Math.Round(rows.Sum(x => x.BaseQuantity) / factor, 2), rows);
    }

    /// <summary>
    /// Returns, in ascending order, the numbers of parent journal entries whose REF_KAID_NO is 2
    /// and whose REF_NO equals the invoice. Zero or negative invoice numbers are rejected before
    /// connecting.
    /// </summary>
    public async Task<IReadOnlyList<long>> GetInvoiceJournalEntryNumbersAsync(long userNo, long invoiceNo, CancellationToken ct)
    {
        if (invoiceNo <= 0) throw new InvalidOperationException("INVOICE_NUMBER_INVALID");
        await using var cn = new NpgsqlConnection(_connectionString);
        await cn.OpenAsync(ct);
        await RequireFormPermissionAsync(cn, userNo, "kaid", "query", ct);
        await using var c = cn.CreateCommand();
        c.CommandText = "SELECT P.K_NO FROM PARENT_KAID P WHERE P.REF_KAID_NO=2 AND P.REF_NO=:F ORDER BY P.K_NO";
        c.Parameters.Add("F", NpgsqlDbType.Numeric).Value = invoiceNo;
        var rows = new List<long>();
        await using var r = await c.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) rows.Add(Convert.ToInt64(r.GetValue(0).ToString()));
        return rows;
    }

    /// <summary>
    /// Returns the user's current activity plus every activity as a lookup, ordered by number. A
    /// name falls back to the activity number as text.
    /// </summary>
    public async Task<AccountingVoucherSetup> GetJournalEntrySetupAsync(long userNo, CancellationToken ct)
    {
        await using var cn = new NpgsqlConnection(_connectionString);
        await cn.OpenAsync(ct);
        await RequireFormPermissionAsync(cn, userNo, "kaid", "query", ct);
        long activity;
        await using (var c = cn.CreateCommand())
        {
            c.CommandText = "SELECT COALESCE(ACT_NO,1) FROM USERS WHERE US_NO=:U";
            c.Parameters.Add("U", NpgsqlDbType.Numeric).Value = userNo;
            // A missing user row or a null ACT_NO both yield activity 1.
            activity = Convert.ToInt64((await c.ExecuteScalarAsync(ct))?.ToString() ?? "1");
        }
        var rows = new List<MasterLookup>();
        await using (var c = cn.CreateCommand())
        {
            c.CommandText = "SELECT ACT_NO,COALESCE(ACT_NAME,TO_CHAR(ACT_NO)) FROM ACTIVITIES ORDER BY ACT_NO";
            await using var r = await c.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct)) rows.Add(new(Convert.ToInt64(r.GetValue(0).ToString()), r.GetValue(1).ToString()!, null));
        }
        return new(activity, rows);
    }

    /// <summary>
    /// Returns at most 100 leaf accounts, meaning accounts that no ACC_TREE row names as parent,
    /// ordered by name. Each carries its balance over all CHILD_KAID lines; an account without
    /// lines shows 0.
    /// </summary>
    public async Task<IReadOnlyList<AccountingAccountLookup>> SearchJournalAccountsAsync(long userNo, string? query, CancellationToken ct)
    {
        await using var cn = new NpgsqlConnection(_connectionString);
        await cn.OpenAsync(ct);
        await RequireFormPermissionAsync(cn, userNo, "kaid", "query", ct);
        var rows = new List<AccountingAccountLookup>();
        await using var c = cn.CreateCommand();
        // A voucher target must be a leaf account, not a group/branch line.
        c.CommandText = """
            SELECT A.ACC_NO,COALESCE(A.ACC_NAME,TO_CHAR(A.ACC_NO)),COALESCE((SELECT SUM(COALESCE(K.MADIN,0)-COALESCE(K.DAIN,0)) FROM CHILD_KAID K WHERE K.HISAB_NO=A.ACC_NO),0) BALANCE FROM ACC_TREE A WHERE NOT EXISTS(SELECT 1 FROM ACC_TREE C WHERE C.PARENT_ACC=A.ACC_NO) AND (:Q IS NULL OR TO_CHAR(A.ACC_NO) LIKE :L OR UPPER(COALESCE(A.ACC_NAME,'')) LIKE :L) ORDER BY A.ACC_NAME LIMIT 100
            """;
        c.Parameters.Add("Q", NpgsqlDbType.Varchar).Value = string.IsNullOrWhiteSpace(query) ? DBNull.Value : query.Trim();
        // Q is only a switch: when it is null the whole text condition is true. L does the
        // matching, against the account number as text or the upper-cased name. For example,
        // "cash" becomes "%CASH%". With no query, L becomes "%%" and goes unused.
        c.Parameters.Add("L", NpgsqlDbType.Varchar).Value = "%" + query?.Trim().ToUpperInvariant() + "%";
        await using var r = await c.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            var signed = Convert.ToDecimal(r.GetValue(2).ToString()!);
            // The balance is madin minus dain; it is shown as a positive amount
            // labelled debit (zero or above) or credit (below zero).
            rows.Add(new(Convert.ToInt64(r.GetValue(0).ToString()), r.GetValue(1).ToString()!, Math.Abs(signed), signed >= 0 ? "مدين" : "دائن"));
        }
        return rows;
    }

    /// <summary>
    /// Returns one row per parent entry, newest first, at most 500 rows. Each row holds the debit
    /// (MADIN) and credit (DAIN) sums, its line count, and its account names joined in line order
    /// and cut to 800 characters. The LEFT JOIN keeps entries that have no lines, with zero totals
    /// and an empty list.
    /// </summary>
    public async Task<IReadOnlyList<JournalEntrySearchRow>> SearchJournalEntriesAsync(long userNo, long? entryNo, long? yearNo, long? accountNo, DateTime? from, DateTime? to, string? query, CancellationToken ct)
    {
        await using var cn = new NpgsqlConnection(_connectionString);
        await cn.OpenAsync(ct);
        await RequireFormPermissionAsync(cn, userNo, "kaid", "query", ct);
        await using var c = cn.CreateCommand();
        c.CommandText = """
            SELECT P.K_NO,COALESCE(P.K_NO_YEAR,0),P.DT,COALESCE(P.ACT_NO,1),COALESCE(A.ACT_NAME,TO_CHAR(P.ACT_NO)),COALESCE(P.NOTES,''),COALESCE(P.STATE_TRANFER,0),
            COALESCE(SUM(C.MADIN),0),COALESCE(SUM(C.DAIN),0),COUNT(C.SER_NO),COALESCE(LEFT(STRING_AGG(COALESCE(T.ACC_NAME,TO_CHAR(C.HISAB_NO)),', ' ORDER BY C.SER_NO),800),'')
            FROM PARENT_KAID P LEFT JOIN CHILD_KAID C ON C.K_NO=P.K_NO LEFT JOIN ACC_TREE T ON T.ACC_NO=C.HISAB_NO LEFT JOIN ACTIVITIES A ON A.ACT_NO=P.ACT_NO
            WHERE (:K IS NULL OR P.K_NO=:K) AND (:Y IS NULL OR P.K_NO_YEAR=:Y) AND (:D1 IS NULL OR TRUNC(P.DT)>=TRUNC(:D1)) AND (:D2 IS NULL OR TRUNC(P.DT)<=TRUNC(:D2))
            AND (:H IS NULL OR EXISTS(SELECT 1 FROM CHILD_KAID X WHERE X.K_NO=P.K_NO AND X.HISAB_NO=:H))
            AND (:Q IS NULL OR TO_CHAR(P.K_NO) LIKE :L OR TO_CHAR(P.K_NO_YEAR) LIKE :L OR UPPER(COALESCE(P.NOTES,'')) LIKE :L OR EXISTS(SELECT 1 FROM CHILD_KAID X LEFT JOIN ACC_TREE Z ON Z.ACC_NO=X.HISAB_NO WHERE X.K_NO=P.K_NO AND (TO_CHAR(X.HISAB_NO) LIKE :L OR UPPER(COALESCE(Z.ACC_NAME,'')) LIKE :L OR UPPER(COALESCE(X.NOTES,'')) LIKE :L)))
            GROUP BY P.K_NO,P.K_NO_YEAR,P.DT,P.ACT_NO,A.ACT_NAME,P.NOTES,P.STATE_TRANFER ORDER BY P.K_NO DESC LIMIT 500
            """;
        c.Parameters.Add("K", NpgsqlDbType.Numeric).Value = entryNo.HasValue ? entryNo.Value : DBNull.Value;
        c.Parameters.Add("Y", NpgsqlDbType.Numeric).Value = yearNo.HasValue ? yearNo.Value : DBNull.Value;
        // Only the date part is sent, and the SQL truncates both sides. Both bounds are therefore
        // inclusive whole days.
        c.Parameters.Add("D1", NpgsqlDbType.Timestamp).Value = from.HasValue ? from.Value.Date : DBNull.Value;
        c.Parameters.Add("D2", NpgsqlDbType.Timestamp).Value = to.HasValue ? to.Value.Date : DBNull.Value;
        // The account filter runs through EXISTS rather than the join. A matching entry still
        // reports totals and names over all of its lines, not just the lines on that account.
        c.Parameters.Add("H", NpgsqlDbType.Numeric).Value = accountNo.HasValue ? accountNo.Value : DBNull.Value;
        c.Parameters.Add("Q", NpgsqlDbType.Varchar).Value = string.IsNullOrWhiteSpace(query) ? DBNull.Value : query.Trim();
        // As with the accounts search, Q switches the condition on and L matches. L is tested
        // against the entry number, the yearly number, the header notes, or any line's account
        // number, account name or line notes.
        c.Parameters.Add("L", NpgsqlDbType.Varchar).Value = "%" + query?.Trim().ToUpperInvariant() + "%";
        var rows = new List<JournalEntrySearchRow>();
        // Numeric columns go through ToString and Convert, so any numeric type the driver returns
        // is accepted. The date is read directly with GetDateTime.
        await using var r = await c.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) rows.Add(new(Convert.ToInt64(r.GetValue(0).ToString()), Convert.ToInt64(r.GetValue(1).ToString()), r.GetDateTime(2), Convert.ToInt64(r.GetValue(3).ToString()), r.GetValue(4).ToString()!, r.GetValue(5).ToString()!, Convert.ToInt32(r.GetValue(6).ToString()), Convert.ToDecimal(r.GetValue(7).ToString()!), Convert.ToDecimal(r.GetValue(8).ToString()!), Convert.ToInt32(r.GetValue(9).ToString()), r.GetValue(10).ToString()!));
        return rows;
    }
}
