/*
 * Item administration against a PostgreSQL database through Npgsql: creating or updating an item
 * with its unit barcodes, storing and removing an item image, and deleting an item once nothing
 * references it. Every method opens its own connection from `_connectionString` and calls schema
 * and permission helpers from elsewhere in the class before it touches data. Saving and deleting
 * run inside one read-committed transaction that is rolled back and rethrown on any failure.
 * Validation failures surface as `InvalidOperationException` whose message is a fixed code,
 * sometimes followed by colon-separated details.
 */
using Npgsql;
using NpgsqlTypes;
using DalviVex.Api.Contracts;
using System.Data;
using System.Globalization;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway : IOracleSalesGateway
{
    /// <summary>
    /// Validates the request, resolves or allocates the item number, rewrites the ITEMS row and all
    /// its BAR_ITEMS rows in one transaction, then returns the item as reloaded through the admin
    /// search.
    /// </summary>
    public async Task<ItemAdminRow> SaveAdminItemAsync(ItemAdminSaveRequest x, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(x.Name) || x.Units.Count == 0)
        {
            throw new InvalidOperationException("ITEM_FIELDS_REQUIRED");
        }

        if (!x.CategoryNo.HasValue || x.CategoryNo.Value <= 0)
        {
            throw new InvalidOperationException("ITEM_CATEGORY_REQUIRED");
        }

        // The tobacco fee must be non-negative and carry at most four decimal places; for example,
        // 1.23456 rounds to 1.2346, differs from itself, and is rejected.
        if (x.TobaccoFee < 0m || decimal.Round(x.TobaccoFee, 4) != x.TobaccoFee)
        {
            throw new InvalidOperationException("TOBACCO_FEE_INVALID");
        }

        // The name may not contain any control character, such as a tab or newline.
        if (x.Name.Any(char.IsControl)) throw new InvalidOperationException("ITEM_NAME_INVALID");
        await using var cn = new NpgsqlConnection(_connectionString);
        await cn.OpenAsync(ct);
        await EnsureItemImageSchemaAsync(cn, ct);
        await using (var businessCommand = cn.CreateCommand())
        {
            // The business activity comes from the first TYPE_REPORT row, and a NULL column counts
            // as retail. If the table has no rows, the scalar is null, so the activity is treated
            // as non-shisha.
            businessCommand.CommandText = "SELECT COALESCE(BUSINESS_ACTIVITY,'retail') FROM TYPE_REPORT LIMIT 1";
            var businessObject = await businessCommand.ExecuteScalarAsync(ct);
            var shishaActivity = string.Equals(businessObject?.ToString(), "shisha", StringComparison.OrdinalIgnoreCase);
            if (!shishaActivity && x.TobaccoFee != 0m) throw new InvalidOperationException("TOBACCO_FEE_ACTIVITY_REQUIRED");
            // Setting any one of the auto-parts fields is enough to switch the save onto the
            // auto-parts path, which demands that activity and the extra schema.
            var autoParts = x.AutoBrandNo is not null || x.AutoModelNo is not null || x.AutoOriginNo is not null || x.AutoQualityNo is not null || x.AutoAlternateItemNos is not null;
            if (autoParts)
            {
                await RequireAutoPartsActivityAsync(cn, ct);
                await EnsureAutoPartsSchemaAsync(cn, ct);
            }
        // The transaction is opened only after the activity and schema checks, so those checks run
        // outside it.
        await using var tx = cn.BeginTransaction(IsolationLevel.ReadCommitted);
            try
            {
                // The permission checked depends on `ItemNo`: a null `ItemNo` is checked as an
                // insert, and any other value as an update.
                await RequireItemPermissionAsync(cn, x.UserNo, x.ItemNo is null ? "insert" : "update", ct, tx);
                await using (var category = cn.CreateCommand())
                {
                    category.Transaction = tx;
                    // Only confirms that the category number exists in TASNIF; a count of zero
                    // rejects the save.
                    category.CommandText = "SELECT COUNT(*) FROM TASNIF WHERE TA_NO=:CATEGORY";
                    category.Parameters.Add("CATEGORY", NpgsqlDbType.Bigint).Value = x.CategoryNo.Value;
                    category.Parameters.Add("ACTIVITY", NpgsqlDbType.Bigint).Value = x.ActivityNo;
                    var categoryObject = await category.ExecuteScalarAsync(ct);
                    if (Convert.ToInt64(categoryObject) == 0L)
                        throw new InvalidOperationException("ITEM_CATEGORY_INVALID");
                }
                var id = x.ItemNo ?? 0L;
                if (id != 0L)
                {
                    await using var category = cn.CreateCommand();
                    category.Transaction = tx;
                    // Locks the existing row for the rest of the transaction and reads its stored
                    // activity. A missing item yields a null scalar, which is reported as an
                    // activity mismatch.
                    category.CommandText = "SELECT COALESCE(BUSINESS_ACTIVITY,'') FROM ITEMS WHERE IT_NO=:I FOR UPDATE";
                    category.Parameters.Add("I", NpgsqlDbType.Bigint).Value = id;
                    var itemActivityObject = await category.ExecuteScalarAsync(ct);
                    var itemActivity = itemActivityObject?.ToString();
                    // The expression parses as (itemActivity == "shisha") != shishaActivity. A
                    // shisha item can therefore be edited only while the business is shisha, and
                    // any other item only while it is not.
                    if (itemActivity is null || itemActivity == "shisha" != shishaActivity)
                        throw new InvalidOperationException("ITEM_ACTIVITY_MISMATCH");
                }
                if (id == 0L)
                {
                    await using var itemLock = cn.CreateCommand();
                    itemLock.Transaction = tx;
                    // Both table locks are held until commit, so concurrent creations cannot pick
                    // the same free number below or reuse it as a barcode. EXCLUSIVE mode still
                    // lets plain reads of ITEMS run.
                    itemLock.CommandText = "LOCK TABLE ITEMS IN EXCLUSIVE MODE";
                    await itemLock.ExecuteNonQueryAsync(ct);
                    await using var barcodeLock = cn.CreateCommand();
                    barcodeLock.Transaction = tx;
                    barcodeLock.CommandText = "LOCK TABLE BAR_ITEMS IN SHARE ROW EXCLUSIVE MODE";
                    await barcodeLock.ExecuteNonQueryAsync(ct);
                    await using var find = cn.CreateCommand();
                    find.Transaction = tx;
                    // Picks the lowest number from MAX(IT_NO)+1, or 10001 on an empty table, that
                    // is neither an item number nor a trimmed barcode, scanning 1,000,001
                    // candidates. For example, with a maximum of 10050 and a barcode "10051", the
                    // result is 10052.
                    find.CommandText = """
WITH START_NO AS (
  SELECT COALESCE(MAX(IT_NO),10000)+1 AS N FROM ITEMS
)
SELECT G.N
FROM START_NO S
CROSS JOIN LATERAL GENERATE_SERIES(S.N,S.N+1000000) AS G(N)
WHERE NOT EXISTS (SELECT 1 FROM ITEMS I WHERE I.IT_NO=G.N)
  AND NOT EXISTS (
    SELECT 1 FROM BAR_ITEMS B
    WHERE TRIM(COALESCE(B.BAR_NO,''))=CAST(G.N AS text)
  )
ORDER BY G.N
LIMIT 1
""";
                    var next = await find.ExecuteScalarAsync(ct);
                    if (next is null || next == DBNull.Value)
                        throw new InvalidOperationException("ITEM_NUMBER_RANGE_EXHAUSTED");
                    // The scalar is converted through its invariant-culture string form into a
                    // long.
                    id = Convert.ToInt64(next.ToString(), CultureInfo.InvariantCulture);
                }
                // A blank code defaults to the item number; otherwise the trimmed code is used.
                var code = string.IsNullOrWhiteSpace(x.Code) ? id.ToString(CultureInfo.InvariantCulture) : x.Code.Trim();
                if (autoParts)
                {
                    // For auto parts, the code is taken from the default unit's barcode, or from
                    // the first unit's barcode when no unit is marked default. A blank barcode or
                    // "AUTO" falls back to the item number.
                    var representative = x.Units.FirstOrDefault(u => u.IsDefault) ?? x.Units[0];
                    code = string.IsNullOrWhiteSpace(representative.Barcode) || representative.Barcode == "AUTO"
                        ? id.ToString(CultureInfo.InvariantCulture)
                        : representative.Barcode.Trim();
                }
                // Prices are rounded to four places with midpoints away from zero before being
                // stored.
                var itemCost = Math.Round(x.Cost, 4, MidpointRounding.AwayFromZero);
                var retailInclusive = Math.Round(x.RetailInclusive, 4, MidpointRounding.AwayFromZero);
                var wholesaleBefore = Math.Round(x.WholesaleBeforeTax, 4, MidpointRounding.AwayFromZero);
                // Derives the pre-tax retail price from the tax-inclusive one; for example, 115 at
                // 15% gives 115*100/115 = 100.0000. A zero rate keeps the inclusive price.
                var before = x.TaxPercent == 0m ? retailInclusive : Math.Round(retailInclusive * 100m / (100m + x.TaxPercent), 4, MidpointRounding.AwayFromZero);
                // For shisha items, the tobacco fee may not exceed that pre-tax retail price.
                if (shishaActivity && x.TobaccoFee > before) throw new InvalidOperationException("TOBACCO_FEE_EXCEEDS_ITEM_PRICE");
                await using (var barcodeLock = cn.CreateCommand())
                {
                    barcodeLock.Transaction = tx;
                    // SHARE ROW EXCLUSIVE conflicts with itself, so two saves cannot check and
                    // insert barcodes, or draw SERIAL_NO values, at the same time.
                    barcodeLock.CommandText = "LOCK TABLE BAR_ITEMS IN SHARE ROW EXCLUSIVE MODE";
                    await barcodeLock.ExecuteNonQueryAsync(ct);
                }
                // Duplicates are compared case-insensitively after trimming, matching the
                // UPPER(TRIM()) comparison in the query below. Two units left blank or set to
                // "AUTO" both resolve to the item number and collide here.
                var requestedBarcodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var unitForBarcode in x.Units)
                {
                    var barcode = string.IsNullOrWhiteSpace(unitForBarcode.Barcode) || unitForBarcode.Barcode == "AUTO"
                        ? id.ToString(CultureInfo.InvariantCulture) : unitForBarcode.Barcode.Trim();
                    if (!requestedBarcodes.Add(barcode)) throw new InvalidOperationException("BARCODE_DUPLICATED_IN_ITEM:"+barcode);
                    await using var conflictCommand = cn.CreateCommand();
                    conflictCommand.Transaction = tx;
                    // Barcodes already owned by this same item are excluded, because those rows
                    // are deleted and reinserted further down. A clash reports the barcode plus
                    // the owning item's number and name.
                    conflictCommand.CommandText = "SELECT B.IT_NO,COALESCE(I.IT_NAME,'') FROM BAR_ITEMS B JOIN ITEMS I ON I.IT_NO=B.IT_NO WHERE UPPER(TRIM(B.BAR_NO))=UPPER(TRIM(:B)) AND B.IT_NO<>:I ORDER BY B.IT_NO LIMIT 1";
                    conflictCommand.Parameters.Add("B", NpgsqlDbType.Varchar).Value = barcode;
                    conflictCommand.Parameters.Add("I", NpgsqlDbType.Bigint).Value = id;
                    await using var conflictReader = await conflictCommand.ExecuteReaderAsync(CommandBehavior.SingleRow, ct);
                    if (await conflictReader.ReadAsync(ct))
                    {
                        throw new InvalidOperationException("BARCODE_ALREADY_USED:"+barcode+":"+conflictReader.GetInt64(0)+":"+conflictReader.GetString(1));
                    }
                }
                await using (var c = cn.CreateCommand())
                {
                    c.Transaction = tx;
                    // The INSERT alone sets BUSINESS_ACTIVITY, so an item's activity is fixed at
                    // creation and checked on later updates. Cost goes into both T_COST and
                    // T_COST1; HIEGH gets wholesale before tax, LOW retail before tax, and TXT
                    // retail including tax.
                    c.CommandText = x.ItemNo is null
                        ? "INSERT INTO ITEMS(IT_NO,IT_NAME,IT_NAME_EN,CODE_NO,ACT_NO,TA_NO,SAMPLE,T_COST,T_COST1,HIEGH,LOW,TXT,TEXPERCENT,STATEADDED,DISABLE_EDIT,BUSINESS_ACTIVITY,TOBACCO_FEE) VALUES(:I,:N,:EN,:C,:A,:T,:U,:CO,:CO,:H,:L,:TXT,:TX,:S,:D,:BA,:TF)"
                        : "UPDATE ITEMS SET IT_NAME=:N,IT_NAME_EN=:EN,CODE_NO=:C,ACT_NO=:A,TA_NO=:T,SAMPLE=:U,T_COST=:CO,T_COST1=:CO,HIEGH=:H,LOW=:L,TXT=:TXT,TEXPERCENT=:TX,STATEADDED=:S,DISABLE_EDIT=:D,TOBACCO_FEE=:TF WHERE IT_NO=:I";
                    c.Parameters.Add("I", NpgsqlDbType.Bigint).Value = id;
                    c.Parameters.Add("N", NpgsqlDbType.Varchar).Value = x.Name.Trim();
                    c.Parameters.Add("EN", NpgsqlDbType.Varchar).Value = string.IsNullOrWhiteSpace(x.EnglishName) ? DBNull.Value : x.EnglishName;
                    c.Parameters.Add("C", NpgsqlDbType.Varchar).Value = code;
                    c.Parameters.Add("A", NpgsqlDbType.Bigint).Value = x.ActivityNo;
                    c.Parameters.Add("T", NpgsqlDbType.Bigint).Value = x.CategoryNo is null ? DBNull.Value : x.CategoryNo;
                    c.Parameters.Add("U", NpgsqlDbType.Varchar).Value = x.UnitNo.ToString();
                    c.Parameters.Add("CO", NpgsqlDbType.Numeric).Value = itemCost;
                    c.Parameters.Add("H", NpgsqlDbType.Numeric).Value = wholesaleBefore;
                    c.Parameters.Add("L", NpgsqlDbType.Numeric).Value = before;
                    c.Parameters.Add("TXT", NpgsqlDbType.Numeric).Value = retailInclusive;
                    c.Parameters.Add("TX", NpgsqlDbType.Numeric).Value = x.TaxPercent;
                    // Only an explicit false stores 0 in STATEADDED and DISABLE_EDIT; every other
                    // value stores 1.
                    c.Parameters.Add("S", NpgsqlDbType.Integer).Value = x.Active == false ? 0 : 1;
                    c.Parameters.Add("D", NpgsqlDbType.Integer).Value = x.DisableWholesalePriceEdit == false ? 0 : 1;
                    c.Parameters.Add("BA", NpgsqlDbType.Varchar).Value = shishaActivity ? "shisha" : DBNull.Value;
                    // Non-shisha items always store a zero tobacco fee, which the activity check
                    // earlier already requires of the request.
                    c.Parameters.Add("TF", NpgsqlDbType.Numeric).Value = shishaActivity ? x.TobaccoFee : 0m;
                    await c.ExecuteNonQueryAsync(ct);
                }
                if (x.ItemNo is not null)
                {
                    await using (var sync = cn.CreateCommand())
                    {
                        sync.Transaction = tx;
                        // Copies the new name onto existing sale detail rows, touching only rows
                        // whose name differs; COALESCE lets rows with a NULL name be updated too.
                        sync.CommandText = "UPDATE TAFASIL_SALE SET IT_NAME=:N WHERE IT_NO=:I AND COALESCE(IT_NAME,'-')<>:N";
                        sync.Parameters.Add("N", NpgsqlDbType.Varchar).Value = x.Name.Trim();
                        sync.Parameters.Add("I", NpgsqlDbType.Bigint).Value = id;
                        await sync.ExecuteNonQueryAsync(ct);
                    }
                    await using (var barCleanup = cn.CreateCommand())
                    {
                        barCleanup.Transaction = tx;
                        // An update replaces the item's whole barcode set: every existing row is
                        // deleted, and the loop below inserts the request's units anew.
                        barCleanup.CommandText = "DELETE FROM BAR_ITEMS WHERE IT_NO=:I";
                        barCleanup.Parameters.Add("I", NpgsqlDbType.Bigint).Value = id;
                        await barCleanup.ExecuteNonQueryAsync(ct);
                    }
                }
                foreach (var u in x.Units)
                {
                    var retailBefore = Math.Round(u.RetailBeforeTax, 4, MidpointRounding.AwayFromZero);
                    var lowBefore = Math.Round(u.WholesaleBeforeTax, 4, MidpointRounding.AwayFromZero);
                    await using var b = cn.CreateCommand();
                    b.Transaction = tx;
                    // SERIAL_NO is taken as the current maximum plus one, which stays unique only
                    // because of the table lock taken above. The retail price fills TOTAL_PRICE
                    // and PRICE_1, and the wholesale price fills PRICE_LOW and TOTAL_PRICE_LOW.
                    b.CommandText = "INSERT INTO BAR_ITEMS(IT_NO,BAR_NO,UNITS,TOTAL,TOTAL_PRICE,PRICE_1,SERIAL_NO,DEF_STATE,PRICE_LOW,TOTAL_PRICE_LOW) VALUES(:I,:B,:U,:F,:RP,:RP,(SELECT COALESCE(MAX(SERIAL_NO),0)+1 FROM BAR_ITEMS),:DS,:WP,:WP)";
                    b.Parameters.Add("I", NpgsqlDbType.Bigint).Value = id;
                    b.Parameters.Add("B", NpgsqlDbType.Varchar).Value = string.IsNullOrWhiteSpace(u.Barcode) || u.Barcode == "AUTO" ? id.ToString() : u.Barcode.Trim();
                    b.Parameters.Add("U", NpgsqlDbType.Varchar).Value = u.UnitNo.ToString();
                    b.Parameters.Add("F", NpgsqlDbType.Numeric).Value = u.Factor;
                    b.Parameters.Add("RP", NpgsqlDbType.Numeric).Value = retailBefore;
                    b.Parameters.Add("DS", NpgsqlDbType.Integer).Value = u.IsDefault == false ? 0 : 1;
                    b.Parameters.Add("WP", NpgsqlDbType.Numeric).Value = lowBefore;
                    await b.ExecuteNonQueryAsync(ct);
                }
                await using (var state = cn.CreateCommand())
                {
                    state.Transaction = tx;
                    // Writes the active state again after the barcode inserts and requires exactly
                    // one affected row; any other count aborts the transaction.
                    state.CommandText = "UPDATE ITEMS SET STATEADDED=:S WHERE IT_NO=:I";
                    state.Parameters.Add("S", NpgsqlDbType.Integer).Value = x.Active == false ? 0 : 1;
                    state.Parameters.Add("I", NpgsqlDbType.Bigint).Value = id;
                    var changed = await state.ExecuteNonQueryAsync(ct);
                    if (changed != 1) throw new InvalidOperationException("ITEM_STATE_NOT_SAVED");
                }
                await using (var verify = cn.CreateCommand())
                {
                    verify.Transaction = tx;
                    // Reads the state back, treating NULL as 1, and aborts if it differs from the
                    // requested value.
                    verify.CommandText = "SELECT COALESCE(STATEADDED,1) FROM ITEMS WHERE IT_NO=:I";
                    verify.Parameters.Add("I", NpgsqlDbType.Bigint).Value = id;
                    var stateObject = await verify.ExecuteScalarAsync(ct);
                    var state = Convert.ToInt32(stateObject?.ToString(), CultureInfo.InvariantCulture);
                    if (state != (x.Active == false ? 0 : 1)) throw new InvalidOperationException("ITEM_STATE_NOT_SAVED");
                }
                if (autoParts)
                {
                    // Auto-parts fields are saved in the same transaction; a null alternate list
                    // is passed as an empty array.
                    await SaveAutoPartsFieldsAsync(cn, tx, id, x.AutoBrandNo, x.AutoModelNo, x.AutoOriginNo,
                        x.AutoQualityNo, x.AutoAlternateItemNos ?? Array.Empty<long>(), ct);
                }
                await tx.CommitAsync(ct);
                // The returned row is reloaded after commit by searching for the item number as
                // text and taking the exact match. If that lookup fails, the exception is thrown
                // after the data has already been committed.
                var rows = await SearchAdminItemsAsync(x.UserNo, id.ToString(), ct);
                return rows.First(a => a.ItemNo == id);
            }
            catch
            {
                // Any failure before the commit undoes every statement of the save, including the
                // table locks, and is then rethrown.
                await tx.RollbackAsync(ct);
                throw;
            }
        }
    }

    /// <summary>
    /// Returns null when the item does not exist or has no image. A stored image without a content
    /// type is reported as image/jpeg.
    /// </summary>
    public async Task<(byte[] Bytes,string ContentType)?> GetItemImageAsync(long itemNo,CancellationToken ct)
    {await using var cn=new NpgsqlConnection(_connectionString);await cn.OpenAsync(ct);await EnsureItemImageSchemaAsync(cn,ct);await using var c=cn.CreateCommand();c.CommandText="SELECT ITEM_IMAGE,ITEM_IMAGE_TYPE FROM ITEMS WHERE IT_NO=:I";c.Parameters.Add("I",NpgsqlDbType.Bigint).Value=itemNo;await using var r=await c.ExecuteReaderAsync(ct);if(!await r.ReadAsync(ct)||r.IsDBNull(0))return null;var type=r.IsDBNull(1)?"image/jpeg":r.GetString(1);return((byte[])r[0],type);}

    /// <summary>
    /// Accepts only non-empty PNG or JPEG data of at most 3 MiB (3 × 1024 × 1024 bytes). It
    /// requires update permission and reports ITEM_NOT_FOUND unless exactly one row changed.
    /// </summary>
    public async Task SaveItemImageAsync(long userNo,long itemNo,byte[] bytes,string contentType,CancellationToken ct)
    {if(bytes.Length==0||bytes.Length>3145728||contentType is not("image/png"or"image/jpeg"))throw new InvalidOperationException("ITEM_IMAGE_INVALID");await using var cn=new NpgsqlConnection(_connectionString);await cn.OpenAsync(ct);await EnsureItemImageSchemaAsync(cn,ct);await RequireItemPermissionAsync(cn,userNo,"update",ct,null);await using var c=cn.CreateCommand();c.CommandText="UPDATE ITEMS SET ITEM_IMAGE=:B,ITEM_IMAGE_TYPE=:T WHERE IT_NO=:I";c.Parameters.Add("B",NpgsqlDbType.Bytea).Value=bytes;c.Parameters.Add("T",NpgsqlDbType.Varchar).Value=contentType;c.Parameters.Add("I",NpgsqlDbType.Bigint).Value=itemNo;if(await c.ExecuteNonQueryAsync(ct)!=1)throw new InvalidOperationException("ITEM_NOT_FOUND");}

    /// <summary>
    /// Clears both image columns after an update-permission check. The affected row count is not
    /// checked, so an unknown item number completes without error.
    /// </summary>
    public async Task DeleteItemImageAsync(long userNo,long itemNo,CancellationToken ct)
    {await using var cn=new NpgsqlConnection(_connectionString);await cn.OpenAsync(ct);await EnsureItemImageSchemaAsync(cn,ct);await RequireItemPermissionAsync(cn,userNo,"update",ct,null);await using var c=cn.CreateCommand();c.CommandText="UPDATE ITEMS SET ITEM_IMAGE=NULL,ITEM_IMAGE_TYPE=NULL WHERE IT_NO=:I";c.Parameters.Add("I",NpgsqlDbType.Bigint).Value=itemNo;await c.ExecuteNonQueryAsync(ct);}

    /// <summary>
    /// Deletes an item only when no sales, purchase or personnel sale detail references it,
    /// removing its dependent rows within the same transaction.
    /// </summary>
    public async Task DeleteAdminItemAsync(long userNo, long itemNo, CancellationToken ct)
    {
        if (itemNo <= 0L) throw new InvalidOperationException("ITEM_NO_REQUIRED");
        await using var cn = new NpgsqlConnection(_connectionString);
        await cn.OpenAsync(ct);
        await using var tx = cn.BeginTransaction(IsolationLevel.ReadCommitted);
        try
        {
            await RequireItemPermissionAsync(cn, userNo, "delete", ct, tx);
            await using (var item = cn.CreateCommand())
            {
                item.Transaction = tx;
                // PostgreSQL does not allow FOR UPDATE together with an aggregate, so the row is
                // locked inside a subquery and counted outside it. The lock holds the item until
                // commit.
                item.CommandText = "SELECT COUNT(*) FROM (SELECT 1 FROM ITEMS WHERE IT_NO=:I FOR UPDATE) X";
                item.Parameters.Add("I", NpgsqlDbType.Bigint).Value = itemNo;
                var exists = await item.ExecuteScalarAsync(ct);
                if (Convert.ToInt64(exists) == 0L) throw new InvalidOperationException("ITEM_NOT_FOUND");
            }
            await using (var reference = cn.CreateCommand())
            {
                reference.Transaction = tx;
                // Sale and purchase detail rows count only when their TOTAL is non-zero, while any
                // personnel sale row blocks the delete. A missing result row is treated as
                // referenced too.
                reference.CommandText = "SELECT (SELECT COUNT(*) FROM TAFASIL_SALE WHERE IT_NO=:I AND COALESCE(TOTAL,0)<>0) S,(SELECT COUNT(*) FROM TAFASIL_BUY WHERE IT_NO=:I AND COALESCE(TOTAL,0)<>0) B,(SELECT COUNT(*) FROM TAFASIL_SALE_PERSONNEL WHERE IT_NO=:I) P";
                reference.Parameters.Add("I", NpgsqlDbType.Bigint).Value = itemNo;
                await using var reader = await reference.ExecuteReaderAsync(ct);
                if (!await reader.ReadAsync(ct) || reader.GetInt64(0) != 0L || reader.GetInt64(1) != 0L || reader.GetInt64(2) != 0L)
                    throw new InvalidOperationException("ITEM_HAS_REFERENCES");
            }
            // Clears the image, then deletes barcodes and both auto-parts tables before the ITEMS
            // row itself, so dependent rows are removed first. Statements that match no rows
            // simply affect nothing.
            foreach (var sql in new[] { "UPDATE ITEMS SET ITEM_IMAGE=NULL,ITEM_IMAGE_TYPE=NULL WHERE IT_NO=:I", "DELETE FROM BAR_ITEMS WHERE IT_NO=:I", "DELETE FROM ITEMS_AUTO_ORIGINAL_PARTS WHERE IT_NO=:I", "DELETE FROM ITEMS_AUTO_SUBSTITUTES WHERE IT_NO=:I", "DELETE FROM ITEMS WHERE IT_NO=:I" })
            {
                await using var cleanup = cn.CreateCommand();
                cleanup.Transaction = tx;
                cleanup.CommandText = sql;
                cleanup.Parameters.Add("I", NpgsqlDbType.Bigint).Value = itemNo;
                await cleanup.ExecuteNonQueryAsync(ct);
            }
            await tx.CommitAsync(ct);
        }
        catch { await tx.RollbackAsync(ct); throw; }
    }
}
