using System.Data;
using Npgsql;
using NpgsqlTypes;
using DalviVex.Api.Contracts;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway
{
    public Task<QuotePostResponse> SaveQuoteAsync(QuoteDraftRequest request, CancellationToken ct) => PostQuoteLockedAsync(request, ct);

    public Task<PurchaseResponse> UpdatePurchaseReturnAsync(long returnNo, PurchaseReturnRequest request, CancellationToken ct) => UpdateIndependentPurchaseReturnAsync(returnNo, request, ct);

    /// <summary>
    /// Only TYPE_OP 7 and 8 are listed; a null F_DELETE counts as live and 0 as deleted. A
    /// non-manager sees only documents of their own activity, and a document with no activity
    /// counts as theirs. A null COMMITED_BUY counts as 1. The item text searches line names,
    /// barcodes and item numbers.
    /// </summary>
    public async Task<IReadOnlyList<PurchaseSearchRow>> SearchPurchaseReturnsAsync(long userNo, long? supplierNo, DateTime? from, DateTime? to, string? itemQuery, int? confirmed, CancellationToken ct)
    {
        await using var cn = new NpgsqlConnection(_connectionString); await cn.OpenAsync(ct);
        await RequireFormPermissionAsync(cn, userNo, "fwatir_out", "query", ct);
        await using var c = cn.CreateCommand();
        c.CommandText = """
SELECT F.FS_NO,COALESCE(F.P_NO,TO_CHAR(F.FS_NO)),F.FS_DATE,F.TYPE_OP,CASE F.TYPE_OP WHEN 7 THEN 'نقدي' WHEN 8 THEN 'آجل' END,F.T_NO,COALESCE(F.CUST_NAME,COALESCE(T.T_NAME,'')),
       F.F_POX,COALESCE(P.P_NAME,''),COALESCE(F.COMMITED_BUY,1),COALESCE(F.AMOUNT,0),COALESCE(F.NETTAX,0),COALESCE(F.AMOUNT,0)+COALESCE(F.NETTAX,0),
       COALESCE((SELECT LEFT(STRING_AGG(D.IT_NAME,', ' ORDER BY D.M),700) FROM TAFASIL_SALE D WHERE D.FS_NO=F.FS_NO),'')
  FROM FWATIR_SALE F LEFT JOIN TYPE_ACCOUNT T ON T.T_NO=F.T_NO LEFT JOIN POX P ON P.P_NO=F.F_POX
  JOIN USERS U ON U.US_NO=:U
 WHERE F.TYPE_OP IN(7,8) AND COALESCE(F.F_DELETE,1)=1
   AND (COALESCE(U.MANAGER,0)=1 OR COALESCE(F.ACT_NO,U.ACT_NO)=COALESCE(U.ACT_NO,1))
   AND (:SUP IS NULL OR F.T_NO=:SUP)
   AND (:D1 IS NULL OR TRUNC(F.FS_DATE)>=TRUNC(:D1)) AND (:D2 IS NULL OR TRUNC(F.FS_DATE)<=TRUNC(:D2))
   AND (:CONF IS NULL OR COALESCE(F.COMMITED_BUY,1)=:CONF)
   AND (:Q IS NULL OR EXISTS(SELECT 1 FROM TAFASIL_SALE X WHERE X.FS_NO=F.FS_NO AND (UPPER(COALESCE(X.IT_NAME,'')) LIKE :L OR UPPER(COALESCE(X.BARCODE,'')) LIKE :L OR TO_CHAR(X.IT_NO) LIKE :L)))
 ORDER BY F.FS_NO DESC LIMIT 500
""";
        c.Parameters.Add("U", NpgsqlDbType.Bigint).Value = userNo;
        c.Parameters.Add("SUP", NpgsqlDbType.Bigint).Value = (object?)supplierNo ?? DBNull.Value;
        c.Parameters.Add("D1", NpgsqlDbType.Timestamp).Value = (object?)from?.Date ?? DBNull.Value;
        c.Parameters.Add("D2", NpgsqlDbType.Timestamp).Value = (object?)to?.Date ?? DBNull.Value;
        // A negative value means "any", the same as null.
        c.Parameters.Add("CONF", NpgsqlDbType.Integer).Value = confirmed is null or < 0 ? DBNull.Value : confirmed.Value;
        c.Parameters.Add("Q", NpgsqlDbType.Varchar).Value = string.IsNullOrWhiteSpace(itemQuery) ? DBNull.Value : itemQuery.Trim();
        c.Parameters.Add("L", NpgsqlDbType.Varchar).Value = "%" + itemQuery?.Trim().ToUpperInvariant() + "%";
        var rows = new List<PurchaseSearchRow>();
        await using var r = await c.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
            rows.Add(new PurchaseSearchRow(ReadInt64OrZero(r, 0), r.GetValue(1).ToString()!, r.GetDateTime(2), Convert.ToInt32(r.GetValue(3).ToString()), r.GetValue(4).ToString()!, ReadInt64OrZero(r, 5), r.GetValue(6).ToString()!,
                ReadInt64OrZero(r, 7), r.GetValue(8).ToString()!, Convert.ToInt32(r.GetValue(9).ToString()) == 1, ToDecimalOrZero(r.GetValue(10)), ToDecimalOrZero(r.GetValue(11)), ToDecimalOrZero(r.GetValue(12)), r.GetValue(13).ToString()!));
        return rows;
    }

    /// <summary>
    /// Deletes a reservation (TYPE_OP 9) and its sales journal entries in one transaction; any
    /// failure rolls everything back.
    /// </summary>
    public async Task DeleteReservationAsync(long userNo, long reservationNo, CancellationToken ct)
    {
        await using var cn = new NpgsqlConnection(_connectionString); await cn.OpenAsync(ct);
        await using var tx = cn.BeginTransaction(IsolationLevel.ReadCommitted);
        try
        {
            await RequireFormPermissionAsync(cn, userNo, "reservation_management", "delete", ct, tx);
            await using (var c = cn.CreateCommand())
            {
                c.Transaction = tx;
                // FOR UPDATE OF F locks the reservation row until commit, so a concurrent delete
                // or edit waits. Only the owner (US_NO, else USER_NO) or a user with STATE_JARD 1
                // may go on.
                c.CommandText = "SELECT COALESCE(F.US_NO,F.USER_NO),COALESCE(U.STATE_JARD,0) FROM FWATIR_SALE F JOIN USERS U ON U.US_NO=:U WHERE F.FS_NO=:F AND F.TYPE_OP=9 AND COALESCE(F.F_DELETE,1)=1 FOR UPDATE OF F";
                c.Parameters.Add("U", NpgsqlDbType.Bigint).Value = userNo; c.Parameters.Add("F", NpgsqlDbType.Bigint).Value = reservationNo;
                await using var r = await c.ExecuteReaderAsync(CommandBehavior.SingleRow, ct);
                if (!await r.ReadAsync(ct)) throw new InvalidOperationException("RESERVATION_NOT_FOUND");
                if (Convert.ToInt64(r.GetValue(1).ToString()) != 1 && Convert.ToInt64(r.GetValue(0).ToString()) != userNo) throw new UnauthorizedAccessException("RESERVATION_ACCESS_DENIED");
            }
            await using (var c = cn.CreateCommand())
            {
                c.Transaction = tx;
                // Journal lines are deleted first, because they are found through their headers.
                // The document row itself is kept with F_DELETE=0, which the F_DELETE=1 filters
                // elsewhere treat as deleted.
                c.CommandText = """
DELETE FROM CHILD_KAID WHERE K_NO IN(SELECT K_NO FROM PARENT_KAID WHERE REF_KAID_NO=2 AND REF_NO=:F);
DELETE FROM PARENT_KAID WHERE REF_KAID_NO=2 AND REF_NO=:F;
UPDATE FWATIR_SALE SET F_DELETE=0 WHERE FS_NO=:F AND TYPE_OP=9
""";
                c.Parameters.Add("F", NpgsqlDbType.Bigint).Value = reservationNo;
                await c.ExecuteNonQueryAsync(ct);
            }
            await tx.CommitAsync(ct);
        }
        catch { await tx.RollbackAsync(ct); throw; }
    }

    /// <summary>
    /// Every line needs a positive quantity. The original sale is read through
    /// GetReturnableSaleAsync before the serializable transaction begins, and everything after it
    /// commits or rolls back as one unit.
    /// </summary>
    public async Task<SaleReturnResponse> PostSaleReturnAsync(SaleReturnRequest request, CancellationToken ct)
    {
        if (request.Lines.Count == 0 || request.Lines.Any(x => x.Quantity <= 0)) throw new InvalidOperationException("RETURN_LINES_REQUIRED");
        var sale = await GetReturnableSaleAsync(request.UserNo, request.OriginalSaleNo, ct) ?? throw new InvalidOperationException("SALE_NOT_FOUND");
        var type = sale.PaymentType == 0 ? 3 : 4;
        // A parseable RequestId makes a retry idempotent: the lookup below returns the return
        // already stored under that UUIDSERIAL. A missing or invalid id gets a fresh GUID, so
        // retrying such a request posts again.
        var uuid = Guid.TryParse(request.RequestId, out var requestGuid) ? requestGuid.ToString("D") : Guid.NewGuid().ToString("D");
        await using var cn = new NpgsqlConnection(_connectionString); await cn.OpenAsync(ct);
        await using var tx = cn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            await using (var c = cn.CreateCommand())
            {
                c.Transaction = tx;
                c.CommandText = "SELECT FS_NO,COALESCE(P_NO,TO_CHAR(FS_NO)),TYPE_OP,COALESCE(AMOUNT,0),COALESCE(NETTAX,0) FROM FWATIR_SALE WHERE UUIDSERIAL=:R AND TYPE_OP IN(3,4) LIMIT 1";
                c.Parameters.Add("R", NpgsqlDbType.Varchar).Value = uuid;
                await using var r = await c.ExecuteReaderAsync(CommandBehavior.SingleRow, ct);
                // Replays the stored totals without touching stock, journal or the ZATCA queue.
                if (await r.ReadAsync(ct))
                    return new SaleReturnResponse(ReadInt64OrZero(r, 0), r.GetValue(1).ToString()!, sale.SaleNo, Convert.ToInt32(r.GetValue(2).ToString()), ToDecimalOrZero(r.GetValue(3)), ToDecimalOrZero(r.GetValue(4)), ToDecimalOrZero(r.GetValue(3)) + ToDecimalOrZero(r.GetValue(4)));
            }
            long act; bool grant;
            await using (var c = cn.CreateCommand())
            {
                c.Transaction = tx;
                c.CommandText = "SELECT COALESCE(U.ACT_NO,1),COALESCE(P.GRANT_KAID,0) FROM USERS U LEFT JOIN POX P ON P.P_NO=U.F_POX WHERE U.US_NO=:U AND COALESCE(U.US_LOCK,0)=0 AND COALESCE(U.US_DELETE,0)=0";
                c.Parameters.Add("U", NpgsqlDbType.Bigint).Value = request.UserNo;
                await using var r = await c.ExecuteReaderAsync(CommandBehavior.SingleRow, ct);
                if (!await r.ReadAsync(ct)) throw new InvalidOperationException("ACTIVE_USER_NOT_FOUND");
                act = ReadInt64OrZero(r, 0); grant = ReadInt64OrZero(r, 1) == 1;
            }
            var lines = new List<(SaleReturnLineRequest line, string name, decimal stock, decimal price, decimal tax, decimal discount)>();
            var factors = new List<(decimal Factor, decimal Cost)>();
            foreach (var line in request.Lines)
            {
                var sold = sale.Lines.FirstOrDefault(x => x.ItemNo == line.ItemNo && x.Barcode == line.Barcode) ?? throw new InvalidOperationException("RETURN_ITEM_NOT_FOUND");
                // Each line is limited by its own returnable quantity, and all request lines for
                // the same item and barcode together by the sale's total returnable for them. For
                // example, returnable 5 with two request lines of 3 passes per line but fails on
                // the sum, 6.
                if (line.Quantity > sold.ReturnableQuantity || request.Lines.Where(x => x.ItemNo == line.ItemNo && x.Barcode == line.Barcode).Sum(x => x.Quantity) > sale.Lines.Where(x => x.ItemNo == line.ItemNo && x.Barcode == line.Barcode).Sum(x => x.ReturnableQuantity)) throw new InvalidOperationException("RETURN_QUANTITY_EXCEEDED");
                await using var c = cn.CreateCommand(); c.Transaction = tx;
                // Base-unit cost of the original sale line; MAX covers several matching lines, and
                // 0 is used when none match. The command runs after the tuple below is added, so
                // lines and factors stay index-aligned.
                c.CommandText = "SELECT COALESCE(MAX(T_COST),0) FROM TAFASIL_SALE WHERE FS_NO=:F AND IT_NO=:I AND COALESCE(BARCODE,TO_CHAR(IT_NO))=:B";
                c.Parameters.Add("F", NpgsqlDbType.Bigint).Value = sale.SaleNo; c.Parameters.Add("I", NpgsqlDbType.Bigint).Value = line.ItemNo; c.Parameters.Add("B", NpgsqlDbType.Varchar).Value = line.Barcode;
                lines.Add((line, sold.Name, sold.ReturnableQuantity, sold.InclusiveUnitPrice, sold.TaxPercent, 0m));
                factors.Add((sold.UnitFactor, ToDecimalOrZero(await c.ExecuteScalarAsync(ct))));
            }
            // Tax is total minus net, so net + tax always equals the stored total. For example, an
            // inclusive total of 115.00 with 15% VAT gives net 100.0000 and tax 15.0000.
            var total = Math.Round(lines.Sum(ReturnLineGross), 2);
            var net = Math.Round(lines.Sum(ReturnLineNet), 4);
            var tax = Math.Round(total - net, 4);
            // Quantity × unit factor × base cost. For example, 2 boxes of 12 at 1.5 give 36.0000.
            var cost = Math.Round(lines.Select((x, i) => x.line.Quantity * factors[i].Factor * factors[i].Cost).Sum(), 4);
            long no, serial; string invoiceNo;
            await using (var c = cn.CreateCommand())
            {
                c.Transaction = tx;
                // FS_NO comes from the sequence. SERIALSALE is max+1 over types 1 to 4. The return
                // number is max+1 over purely numeric P_NO of types 3 and 4; non-numeric numbers
                // are ignored.
                c.CommandText = "SELECT nextval('fwatir_sale_fs_no'),(SELECT COALESCE(MAX(SERIALSALE),0)+1 FROM FWATIR_SALE WHERE TYPE_OP IN(1,2,3,4)),(SELECT COALESCE(MAX(CASE WHEN TYPE_OP IN(3,4) AND REGEXP_LIKE(P_NO,'^[0-9]+$') THEN TO_NUMBER(P_NO) END),0)+1 FROM FWATIR_SALE) FROM DUAL";
                await using var r = await c.ExecuteReaderAsync(CommandBehavior.SingleRow, ct);
                await r.ReadAsync(ct);
                no = ReadInt64OrZero(r, 0); serial = ReadInt64OrZero(r, 1); invoiceNo = r.GetValue(2).ToString()!;
            }
            await using (var c = cn.CreateCommand())
            {
                c.Transaction = tx;
                // The date is stored as the day, and TIME as HH24:MI:SS text. CASH carries the
                // total only for type 3, which is picked when the sale's PaymentType is 0. Both
                // warehouse columns take the sale's warehouse, and REF_BACK holds the original
                // sale number.
                c.CommandText = "INSERT INTO FWATIR_SALE(FS_NO,FS_DATE,T_NO,CUST_NAME,TYPE_OP,TIME,USER_NO,CASH,F_DELETE,P_NO,US_NO,F_POX,T_POX,ACT_NO,MOBILNO,VATID,AMOUNT,NETTAX,REF_BACK,UUIDSERIAL,SERIALSALE,FS_DATETIME,CONFIRM,POSTED_TO_TAX) VALUES(:F,TRUNC(CURRENT_TIMESTAMP),:T,:N,:OP,TO_CHAR(CURRENT_TIMESTAMP,'HH24:MI:SS'),:U,:C,1,:P,:U,:W,:W,:A,:M,:V,:AM,:TX,:REF,:ID,:S,CURRENT_TIMESTAMP,1,0)";
                c.Parameters.Add("F", NpgsqlDbType.Bigint).Value = no; c.Parameters.Add("T", NpgsqlDbType.Bigint).Value = (object?)sale.CustomerNo ?? DBNull.Value;
                c.Parameters.Add("N", NpgsqlDbType.Varchar).Value = (object?)sale.CustomerName ?? DBNull.Value; c.Parameters.Add("OP", NpgsqlDbType.Integer).Value = type;
                c.Parameters.Add("U", NpgsqlDbType.Bigint).Value = request.UserNo; c.Parameters.Add("C", NpgsqlDbType.Numeric).Value = type == 3 ? total : 0m;
                c.Parameters.Add("P", NpgsqlDbType.Varchar).Value = invoiceNo; c.Parameters.Add("W", NpgsqlDbType.Bigint).Value = sale.WarehouseNo; c.Parameters.Add("A", NpgsqlDbType.Bigint).Value = act;
                c.Parameters.Add("M", NpgsqlDbType.Varchar).Value = string.IsNullOrWhiteSpace(sale.MobileNo) ? DBNull.Value : sale.MobileNo;
                c.Parameters.Add("V", NpgsqlDbType.Varchar).Value = string.IsNullOrWhiteSpace(sale.TaxNumber) ? DBNull.Value : sale.TaxNumber;
                c.Parameters.Add("AM", NpgsqlDbType.Numeric).Value = net; c.Parameters.Add("TX", NpgsqlDbType.Numeric).Value = tax;
                c.Parameters.Add("REF", NpgsqlDbType.Varchar).Value = sale.SaleNo.ToString(); c.Parameters.Add("ID", NpgsqlDbType.Varchar).Value = uuid; c.Parameters.Add("S", NpgsqlDbType.Bigint).Value = serial;
                await c.ExecuteNonQueryAsync(ct);
            }
            for (var i = 0; i < lines.Count; i++)
            {
                // The inclusive price per unit is divided by the factor and VAT is stripped, to 4
                // places; a zero factor gives 0. For example, 115 for a box of 10 at 15% gives
                // 11.5 × 100 / 115 = 10.0000. TOTAL stores base quantity and ADAD the entered
                // quantity.
                var x = lines[i]; var unitNet = factors[i].Factor == 0 ? 0m : Math.Round(x.price / factors[i].Factor * 100 / (100 + x.tax), 4);
                await using var d = cn.CreateCommand(); d.Transaction = tx;
                d.CommandText = "INSERT INTO TAFASIL_SALE(FS_NO,IT_NO,IT_NAME,TOTAL,COST_BEFOR,M,T_COST,P_COST,BARCODE,ACT_NO,TEXPERCENT,DISCOUNT_LINE,ADAD,TXT,SERIALSALE) VALUES(:F,:I,:N,:Q,:P,:M,:C,:C,:B,:A,:TP,0,:ADAD,:TXT,:S)";
                d.Parameters.Add("F", NpgsqlDbType.Bigint).Value = no; d.Parameters.Add("I", NpgsqlDbType.Bigint).Value = x.line.ItemNo; d.Parameters.Add("N", NpgsqlDbType.Varchar).Value = x.name;
                d.Parameters.Add("Q", NpgsqlDbType.Numeric).Value = Math.Round(x.line.Quantity * factors[i].Factor, 6); d.Parameters.Add("P", NpgsqlDbType.Numeric).Value = unitNet;
                d.Parameters.Add("M", NpgsqlDbType.Integer).Value = i + 1; d.Parameters.Add("C", NpgsqlDbType.Numeric).Value = factors[i].Cost; d.Parameters.Add("B", NpgsqlDbType.Varchar).Value = x.line.Barcode;
                d.Parameters.Add("A", NpgsqlDbType.Bigint).Value = act; d.Parameters.Add("TP", NpgsqlDbType.Numeric).Value = x.tax; d.Parameters.Add("ADAD", NpgsqlDbType.Numeric).Value = x.line.Quantity;
                d.Parameters.Add("TXT", NpgsqlDbType.Numeric).Value = x.price; d.Parameters.Add("S", NpgsqlDbType.Bigint).Value = serial;
                await d.ExecuteNonQueryAsync(ct);
            }
            // The journal entry is written only when the user's warehouse has GRANT_KAID 1, and it
            // must balance before the ZATCA checks run.
            if (grant)
            {
                await InsertReturnAccountingAsync(cn, tx, no, invoiceNo, act, request.UserNo, type, sale.CustomerNo, net, tax, total, cost, ct);
                await VerifySalesAccountingEntryAsync(cn, tx, no, ct);
            }
            // Validation and enqueue share the transaction, so an invalid invoice rolls back the
            // whole return. The queue row commits only together with the document.
            await ValidateZatcaInvoiceBeforeCommitAsync(cn, tx, no, ct);
            await EnqueueZatcaInvoiceAsync(cn, tx, no, ct);
            await tx.CommitAsync(ct);
            return new SaleReturnResponse(no, invoiceNo, sale.SaleNo, type, net, tax, total);
        }
        catch { await tx.RollbackAsync(ct); throw; }
    }

    /// <summary>
    /// When commit is false this is a dry run and needs only query permission; commit needs insert.
    /// All rows are checked on one connection, which closes before any save.
    /// </summary>
    public async Task<ItemImportResult> ImportAdminItemsAsync(ItemImportRequest request, bool commit, CancellationToken ct)
    {
        var rows = new List<CheckedImportRow>();
        long activity; decimal defaultTax;
        await using (var cn = new NpgsqlConnection(_connectionString))
        {
            await cn.OpenAsync(ct);
            await RequireItemPermissionAsync(cn, request.UserNo, commit ? "insert" : "query", ct);
            await using (var c = cn.CreateCommand())
            {
                c.CommandText = "SELECT COALESCE(ACT_NO,1),(SELECT COALESCE(MAX(DEF),0) FROM DEFAULT_VAT) FROM USERS WHERE US_NO=:U";
                c.Parameters.Add("U", NpgsqlDbType.Bigint).Value = request.UserNo;
                await using var r = await c.ExecuteReaderAsync(CommandBehavior.SingleRow, ct);
                if (!await r.ReadAsync(ct)) throw new InvalidOperationException("ACTIVE_USER_NOT_FOUND");
                activity = ReadInt64OrZero(r, 0); defaultTax = ToDecimalOrZero(r.GetValue(1));
            }
            var categories = await ReadLookupsAsync(cn, "SELECT TA_NO,COALESCE(TA_NAME,TO_CHAR(TA_NO)) FROM TASNIF ORDER BY TA_NO", ct);
            var units = await ReadLookupsAsync(cn, "SELECT AL_NO,COALESCE(AL_NAME,TO_CHAR(AL_NO)) FROM ALWAHDA ORDER BY AL_NO", ct);
            // Trimmed barcodes, case-insensitive. Every accepted file barcode is added to the set,
            // so a barcode repeated later in the file, or already in the database, is an error.
            // The first occurrence passes.
            var barcodes = (await ReadLookupsAsync(cn, "SELECT IT_NO,TRIM(BAR_NO) FROM BAR_ITEMS WHERE BAR_NO IS NOT NULL", ct)).Select(x => x.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var source in request.Rows)
            {
                var errors = new List<string>(); var warnings = new List<string>();
                if (string.IsNullOrWhiteSpace(source.Name)) errors.Add("اسم الصنف مطلوب");
                var category = categories.FirstOrDefault(x => string.Equals(x.Name.Trim(), source.Category?.Trim(), StringComparison.OrdinalIgnoreCase) || x.No.ToString() == source.Category?.Trim());
                if (category is null) errors.Add("التصنيف غير موجود");
                var unit = units.FirstOrDefault(x => string.Equals(x.Name.Trim(), source.Unit?.Trim(), StringComparison.OrdinalIgnoreCase) || x.No.ToString() == source.Unit?.Trim());
                // An unknown unit is not an error: the first unit by number is used, with a
                // warning. Only an empty unit table is an error.
                if (unit is null) { unit = units.FirstOrDefault(); warnings.Add("الوحدة غير موجودة وتم استخدام الوحدة الافتراضية"); }
                if (unit is null) errors.Add("لا توجد وحدات");
                var cost = CheckImportAmount(source.Cost, "التكلفة", errors, warnings);
                var retail = CheckImportAmount(source.RetailInclusive, "سعر التجزئة", errors, warnings);
                // A missing wholesale price takes the retail price, a missing tax the highest
                // DEFAULT_VAT value, and a missing factor 1.
                var wholesale = source.WholesaleInclusive is null ? retail : CheckImportAmount(source.WholesaleInclusive, "سعر الجملة", errors, warnings);
                var tax = source.TaxPercent is null ? defaultTax : CheckImportAmount(source.TaxPercent, "نسبة الضريبة", errors, warnings);
                var factor = source.Factor is null ? 1m : CheckImportAmount(source.Factor, "معامل الوحدة", errors, warnings);
                if (factor <= 0) errors.Add("معامل الوحدة يجب أن يكون أكبر من صفر");
                var generate = string.IsNullOrWhiteSpace(source.Barcode);
                if (!generate && !barcodes.Add(source.Barcode!.Trim())) errors.Add("الباركود مستخدم من قبل");
                rows.Add(new CheckedImportRow(source, category?.No ?? 0, category?.Name ?? source.Category ?? "", unit?.No ?? 0, unit?.Name ?? source.Unit ?? "",
                    cost, retail, wholesale, tax, factor, errors.Count > 0 ? "ERROR" : warnings.Count > 0 ? "WARNING" : "READY", string.Join("؛ ", errors.Concat(warnings)), generate));
            }
        }
        var results = new Dictionary<CheckedImportRow, (string Status, string Message, long? ItemNo)>();
        // Rows sharing an ImportRowKey become one item with one unit per row. One error in the
        // group skips every row of it. The first row supplies the item fields and the default
        // unit; prices go out without VAT, so 115 at 15% becomes 100.0000. A blank barcode is sent
        // as "AUTO".
        foreach (var item in rows.GroupBy(ImportRowKey))
        {
            var group = item.ToList();
            if (group.Any(x => x.Status == "ERROR"))
            {
                foreach (var x in group) results[x] = x.Status == "ERROR" ? (x.Status, x.Message, null) : ("SKIPPED", "صف آخر لنفس الصنف فيه خطأ", null);
                continue;
            }
            long? itemNo = null;
            if (commit)
            {
                var first = group[0];
                var saved = await SaveAdminItemAsync(new ItemAdminSaveRequest(request.UserNo, null, first.Source.Name!.Trim(), "", first.Source.ExternalItemNo?.Trim() ?? "", activity, first.CategoryNo, first.UnitNo,
                    first.Cost, first.Retail, Math.Round(first.Wholesale * 100 / (100 + first.Tax), 4), first.Tax, true, false,
                    group.Select((x, i) => new ItemUnitSaveRequest(x.GenerateBarcode ? "AUTO" : x.Source.Barcode!.Trim(), x.UnitNo, x.Factor, Math.Round(x.Retail * 100 / (100 + x.Tax), 4), Math.Round(x.Wholesale * 100 / (100 + x.Tax), 4), i == 0)).ToList()), ct);
                itemNo = saved.ItemNo;
            }
            // A dry run keeps READY or WARNING; a commit marks every row of the group IMPORTED
            // with its item number.
            foreach (var x in group) results[x] = (commit ? "IMPORTED" : x.Status, x.Message, itemNo);
        }
        var output = rows.Select(x => new ItemImportRowResult(x.Source.RowNumber, x.Source.Name ?? "", x.GenerateBarcode ? "" : x.Source.Barcode!.Trim(), x.CategoryName, x.UnitName, x.Cost, x.Retail, x.Wholesale, x.Tax,
            results[x].Status, results[x].Message, results[x].ItemNo, x.Source.ExternalItemNo ?? "", x.Factor)).ToList();
        // Ready counts groups, that is, items that would be created. Imported counts distinct item
        // numbers.
        var ready = rows.Where(x => x.Status != "ERROR" && results[x].Status != "SKIPPED").ToList();
        return new ItemImportResult(rows.Count, rows.Count(x => x.Status == "READY"), rows.Count(x => x.Status == "WARNING"), rows.Count(x => x.Status == "ERROR"),
            output.Count(x => x.Status == "SKIPPED"), output.Count(x => x.Status == "IMPORTED"), ready.GroupBy(ImportRowKey).Count(),
            output.Where(x => x.Status == "IMPORTED").Select(x => x.ItemNo).Distinct().Count(), commit, output);
    }

    /// <summary>
    /// Needs lines with positive quantities, a date, an invoice number, a positive supplier and
    /// warehouse, and type 7 or 8. Type 7 also needs a validated cash account. Prices come from the
    /// last purchase price, not from the request.
    /// </summary>
    private async Task<PurchaseResponse> PostIndependentPurchaseReturnAsync(PurchaseReturnRequest x, CancellationToken ct)
    {
        if (x.Lines.Count == 0 || x.Lines.Any(v => v.Quantity <= 0) || x.ReturnDate is null || string.IsNullOrWhiteSpace(x.ReturnInvoiceNo)) throw new InvalidOperationException("RETURN_FIELDS_REQUIRED");
        long supplier = x.SupplierNo ?? 0, warehouse = x.WarehouseNo ?? 0; int type = x.PaymentType ?? 0;
        if (supplier <= 0 || warehouse <= 0 || type is not (7 or 8)) throw new InvalidOperationException("RETURN_HEADER_REQUIRED");
        await using var cn = new NpgsqlConnection(_connectionString); await cn.OpenAsync(ct);
        await using var tx = cn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            await RequireFormPermissionAsync(cn, x.UserNo, "fwatir_out", "insert", ct, tx);
            var (act, supplierName, cash) = await PurchaseContext(cn, tx, x.UserNo, supplier, warehouse, ct, x.ActivityNo);
            if (type == 7) { if (x.CashAccountNo is not > 0) throw new InvalidOperationException("RETURN_CASH_ACCOUNT_REQUIRED"); await ValidatePaymentAccount(cn, tx, x.CashAccountNo.Value, ct); }
            var manager = await IsPurchaseReturnManagerAsync(cn, tx, x.UserNo, ct);
            var selected = new List<PurchasePriced>();
            foreach (var line in x.Lines)
            {
                var q = await ReadPurchaseReturnItemQuoteAsync(cn, tx, supplier, warehouse, line.ItemNo, line.Barcode, manager, ct);
                // The stock check is skipped only when the quote allows negative stock.
                if (!q.AllowNegativeStock && line.Quantity > q.AvailableQuantity) throw new InvalidOperationException($"INSUFFICIENT_STOCK:{line.ItemNo}:{q.AvailableQuantity}:{line.Quantity}");
                // Lines are rounded to 4 places and the header sums to 2. For example, 3 × 12.3456
                // = 37.0368, and 15% tax on that is 5.5555.
                var before = Math.Round(line.Quantity * q.LastPurchasePrice, 4);
                selected.Add(new(new PurchaseLine(line.ItemNo, line.Barcode, line.Quantity, q.LastPurchasePrice, q.TaxPercent, null), q.ItemName, q.UnitFactor, 0, 0, before, Math.Round(before * q.TaxPercent / 100, 4)));
            }
            decimal net = Math.Round(selected.Sum(v => v.Before), 2), tax = Math.Round(selected.Sum(v => v.Tax), 2);
            var (fs, seq) = await NextPurchaseNumbers(cn, tx, type, act, ct);
            await using (var c = cn.CreateCommand())
            {
                c.Transaction = tx;
                // FS_DATE is the requested return day, FS_DATETIME the posting time. TW_NO and
                // SERIALOUT both take seq. CASH holds net + tax only for type 7. RequestId is
                // stored as given.
                c.CommandText = "INSERT INTO FWATIR_SALE(FS_NO,FS_DATE,FS_DATETIME,T_NO,CUST_NAME,TYPE_OP,TIME,F_DELETE,P_NO,TW_NO,US_NO,USER_NO,F_POX,ACT_NO,CASH,AMOUNT,NETTAX,UUIDSERIAL,SERIALOUT,CONFIRM,COMMITED_BUY,NOTES) VALUES(:F,TRUNC(:RD),CURRENT_TIMESTAMP,:T,:N,:OP,TO_CHAR(CURRENT_TIMESTAMP,'HH24:MI:SS'),1,:PN,:TW,:U,:U,:P,:A,:CASH,:AM,:TX,:ID,:TW,1,:STATE,:NOTE)";
                c.Parameters.Add("F", NpgsqlDbType.Bigint).Value = fs; c.Parameters.Add("RD", NpgsqlDbType.Timestamp).Value = x.ReturnDate.Value.Date;
                c.Parameters.Add("T", NpgsqlDbType.Bigint).Value = supplier; c.Parameters.Add("N", NpgsqlDbType.Varchar).Value = supplierName; c.Parameters.Add("OP", NpgsqlDbType.Integer).Value = type;
                c.Parameters.Add("PN", NpgsqlDbType.Varchar).Value = x.ReturnInvoiceNo.Trim(); c.Parameters.Add("TW", NpgsqlDbType.Bigint).Value = seq; c.Parameters.Add("U", NpgsqlDbType.Bigint).Value = x.UserNo;
                c.Parameters.Add("P", NpgsqlDbType.Bigint).Value = warehouse; c.Parameters.Add("A", NpgsqlDbType.Bigint).Value = act; c.Parameters.Add("CASH", NpgsqlDbType.Numeric).Value = type == 7 ? net + tax : 0m;
                c.Parameters.Add("AM", NpgsqlDbType.Numeric).Value = net; c.Parameters.Add("TX", NpgsqlDbType.Numeric).Value = tax; c.Parameters.Add("ID", NpgsqlDbType.Varchar).Value = x.RequestId;
                c.Parameters.Add("STATE", NpgsqlDbType.Integer).Value = x.Confirmed ? 1 : 0; c.Parameters.Add("NOTE", NpgsqlDbType.Varchar).Value = (object?)x.Notes ?? DBNull.Value;
                await c.ExecuteNonQueryAsync(ct);
            }
            await InsertPurchaseDetails(cn, tx, fs, selected, act, ct);
            // Unconfirmed returns get no entry. Type 7 settles against the request's cash account,
            // type 8 against the account from PurchaseContext.
            if (x.Confirmed) await PostPurchaseEntry(cn, tx, fs, seq, act, type, supplier, type == 7 ? x.CashAccountNo!.Value : cash, net, tax, true, ct);
            await tx.CommitAsync(ct);
            return new PurchaseResponse(fs, seq, x.ReturnDate.Value.Date, net, tax, net + tax);
        }
        catch { await tx.RollbackAsync(ct); throw; }
    }

    // The sales entry: debit the cashier's cash account (cash) or the customer (credit) with the total including VAT, credit the
    // sales account with the net and the VAT account with the tax. A reservation (its request carries no sale lines) passes its
    // cost of goods as the fourth amount: cost of sales debited, stock credited, as the sale return reverses them. The sale passes
    // its line discount there, which its prices already include: no line for it. With entryNo the entry's header already exists.
    private static async Task InsertAccountingEntryAsync(NpgsqlConnection cn, NpgsqlTransaction tx, long documentNo, long activityNo, SaleDraftRequest request, decimal net, decimal tax, decimal total, decimal cost,
        CancellationToken ct, string? note = null, long? entryNo = null, long? entryYearNo = null)
    {
        var cash = request.PaymentType == SalePaymentType.Cash;
        // With entryNo, the existing header and year are reused, with year 0 when none is given,
        // and no header is inserted.
        var (key, year) = entryNo is { } existing ? (existing, entryYearNo ?? 0) : await AllocateAccountingEntryAsync(cn, tx, activityNo, ct);
        long settlement, saleAccount, taxAccount = 0;
        await using (var c = cn.CreateCommand())
        {
            c.Transaction = tx;
            if (entryNo is null)
            {
                c.CommandText = "INSERT INTO PARENT_KAID(K_NO,DT,NOTES,K_M,STATE_TRANFER,TYPE_KAID,K_NO_YEAR,REF_KAID_NO,REF_NO,ACT_NO) VALUES(:K,TRUNC(CURRENT_TIMESTAMP),:N,1,1,2,:Y,2,:R,:A)";
                c.Parameters.Add("K", NpgsqlDbType.Bigint).Value = key; c.Parameters.Add("N", NpgsqlDbType.Varchar).Value = note ?? "المبيعات " + (cash ? "النقدية" : "الآجلة") + " برقم : " + documentNo;
                c.Parameters.Add("Y", NpgsqlDbType.Bigint).Value = year; c.Parameters.Add("R", NpgsqlDbType.Bigint).Value = documentNo; c.Parameters.Add("A", NpgsqlDbType.Bigint).Value = activityNo;
                await c.ExecuteNonQueryAsync(ct);
                c.Parameters.Clear();
            }
            // One row: the user's cash account, the sales account and the VAT account for state 1
            // (cash) or 2 (credit). A missing row gives 0.
            c.CommandText = "SELECT (SELECT COALESCE(HISAB_NO,0) FROM USERS WHERE US_NO=:U),(SELECT COALESCE(MAX(DAIN),0) FROM INIT_FWATIR_SALE_BUY WHERE F_NO=1 AND CASH_STATE=:S),(SELECT COALESCE(MAX(ACC_NO),0) FROM INIT_TEX WHERE ID_NO=:S) FROM DUAL";
            c.Parameters.Add("U", NpgsqlDbType.Bigint).Value = request.UserNo; c.Parameters.Add("S", NpgsqlDbType.Integer).Value = cash ? 1 : 2;
            await using var r = await c.ExecuteReaderAsync(CommandBehavior.SingleRow, ct);
            await r.ReadAsync(ct);
            // For a credit sale the customer number is the account, and a missing customer throws
            // before the account checks.
            settlement = cash ? ReadInt64OrZero(r, 0) : request.CustomerNo ?? throw new InvalidOperationException("CUSTOMER_REQUIRED_FOR_CREDIT_SALE");
            saleAccount = ReadInt64OrZero(r, 1); taxAccount = ReadInt64OrZero(r, 2);
        }
        if (settlement <= 0) throw new InvalidOperationException("USER_CASH_ACCOUNT_MISSING");
        if (saleAccount <= 0) throw new InvalidOperationException("SALE_ACCOUNT_SETUP_MISSING");
        // Debits equal credits only when total equals net + tax, which
        // VerifySalesAccountingEntryAsync enforces. The tax account is used only when tax is
        // positive.
        await WriteJournalLineAsync(cn, tx, key, settlement, total, 0, 1, ct);
        await WriteJournalLineAsync(cn, tx, key, saleAccount, 0, net, 2, ct);
        if (tax > 0) await WriteJournalLineAsync(cn, tx, key, taxAccount, 0, tax, 3, ct);
        if (cost > 0 && request.Lines.Count == 0)
        {
            await WriteJournalLineAsync(cn, tx, key, 40300100001, cost, 0, 4, ct);
            await WriteJournalLineAsync(cn, tx, key, 10200200003, 0, cost, 5, ct);
        }
    }

    /// <summary>
    /// Sums every line of every entry referencing the document, rounded to 2 places. No lines, or
    /// any difference from zero, throws and rolls back the caller.
    /// </summary>
    private static async Task VerifySalesAccountingEntryAsync(NpgsqlConnection cn, NpgsqlTransaction tx, long documentNo, CancellationToken ct)
    {
        await using var c = cn.CreateCommand(); c.Transaction = tx;
        c.CommandText = "SELECT COUNT(C.K_NO),ROUND(COALESCE(SUM(C.MADIN),0)-COALESCE(SUM(C.DAIN),0),2) FROM PARENT_KAID P JOIN CHILD_KAID C ON C.K_NO=P.K_NO WHERE P.REF_KAID_NO=2 AND P.REF_NO=:F";
        c.Parameters.Add("F", NpgsqlDbType.Bigint).Value = documentNo;
        await using var r = await c.ExecuteReaderAsync(CommandBehavior.SingleRow, ct);
        if (!await r.ReadAsync(ct) || ReadInt64OrZero(r, 0) == 0 || ToDecimalOrZero(r.GetValue(1)) != 0) throw new InvalidOperationException("SALE_ACCOUNTING_ENTRY_UNBALANCED");
    }

    // Queues the document for the ZATCA worker in the same transaction (pritezo.enqueue_zatca_invoice decides whether it goes).
    private static async Task EnqueueZatcaInvoiceAsync(NpgsqlConnection cn, NpgsqlTransaction tx, long invoiceNo, CancellationToken ct)
    {
        await using var zatca = cn.CreateCommand();
        zatca.Transaction = tx;
        zatca.CommandText = "SELECT PRITEZO.ENQUEUE_ZATCA_INVOICE(:F)";
        zatca.Parameters.Add("F", NpgsqlDbType.Numeric).Value = invoiceNo;
        await zatca.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Requires a reference number, at least one line, a non-negative amount and tax, and a buyer
    /// VAT number that is either blank or exactly 15 digits.
    /// </summary>
    private static async Task ValidateZatcaInvoiceBeforeCommitAsync(NpgsqlConnection cn, NpgsqlTransaction tx, long invoiceNo, CancellationToken ct)
    {
        await using var c = cn.CreateCommand(); c.Transaction = tx;
        c.CommandText = "SELECT COALESCE(F.P_NO,''),COALESCE(F.AMOUNT,0),COALESCE(F.NETTAX,0),COALESCE(F.VATID,''),(SELECT COUNT(*) FROM TAFASIL_SALE D WHERE D.FS_NO=F.FS_NO) FROM FWATIR_SALE F WHERE F.FS_NO=:F";
        c.Parameters.Add("F", NpgsqlDbType.Bigint).Value = invoiceNo;
        await using var r = await c.ExecuteReaderAsync(CommandBehavior.SingleRow, ct);
        if (!await r.ReadAsync(ct)) throw new InvalidOperationException("ZATCA_INVOICE_NOT_FOUND");
        var vat = r.GetValue(3).ToString()!.Trim();
        if (string.IsNullOrWhiteSpace(r.GetValue(0).ToString())) throw new InvalidOperationException("ZATCA_INVOICE_REFERENCE_REQUIRED");
        if (ReadInt64OrZero(r, 4) == 0) throw new InvalidOperationException("ZATCA_INVOICE_HAS_NO_LINES");
        if (ToDecimalOrZero(r.GetValue(1)) < 0 || ToDecimalOrZero(r.GetValue(2)) < 0) throw new InvalidOperationException("ZATCA_TOTAL_INVALID");
        if (vat.Length > 0 && (vat.Length != 15 || !vat.All(char.IsDigit))) throw new InvalidOperationException("ZATCA_BUYER_VAT_INVALID");
    }

    /// <summary>
    /// The line copies notes, date, reference, state and activity from its header; with no header
    /// row, nothing is inserted. SER_NO is max+1 over all entries. A null order takes the entry's
    /// next K_M.
    /// </summary>
    private static async Task WriteJournalLineAsync(NpgsqlConnection cn, NpgsqlTransaction tx, long entryNo, long accountNo, decimal debit, decimal credit, int? order, CancellationToken ct)
    {
        await using var c = cn.CreateCommand(); c.Transaction = tx;
        c.CommandText = "INSERT INTO CHILD_KAID(K_NO,SER_NO,HISAB_NO,MADIN,DAIN,NOTES,DT,REF_KAID_NO,REF_NO,K_M,STATE_TRANFER,ACT_NO) SELECT K_NO,(SELECT COALESCE(MAX(SER_NO),0)+1 FROM CHILD_KAID),:H,:M,:D,NOTES,DT,REF_KAID_NO,REF_NO,COALESCE(:KM,(SELECT COALESCE(MAX(K_M),0)+1 FROM CHILD_KAID WHERE K_NO=:K)),STATE_TRANFER,ACT_NO FROM PARENT_KAID WHERE K_NO=:K";
        c.Parameters.Add("K", NpgsqlDbType.Bigint).Value = entryNo; c.Parameters.Add("H", NpgsqlDbType.Bigint).Value = accountNo;
        c.Parameters.Add("M", NpgsqlDbType.Numeric).Value = debit; c.Parameters.Add("D", NpgsqlDbType.Numeric).Value = credit;
        c.Parameters.Add("KM", NpgsqlDbType.Integer).Value = (object?)order ?? DBNull.Value;
        await c.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Only leaf accounts qualify; a group or an unknown number throws ACCOUNT_NOT_FOUND.
    /// </summary>
    private static async Task<string> ReadAccountNameAsync(NpgsqlConnection cn, NpgsqlTransaction tx, long accountNo, CancellationToken ct)
    {
        await using var c = cn.CreateCommand(); c.Transaction = tx;
        c.CommandText = "SELECT COALESCE(ACC_NAME,TO_CHAR(ACC_NO)) FROM ACC_TREE A WHERE ACC_NO=:N AND NOT EXISTS(SELECT 1 FROM ACC_TREE C WHERE C.PARENT_ACC=A.ACC_NO)";
        c.Parameters.Add("N", NpgsqlDbType.Bigint).Value = accountNo;
        return (await c.ExecuteScalarAsync(ct))?.ToString() ?? throw new InvalidOperationException("ACCOUNT_NOT_FOUND");
    }

    private static async Task<List<ItemLookup>> ReadItemLookupsAsync(NpgsqlConnection cn, string sql, CancellationToken ct)
        => (await ReadLookupsAsync(cn, sql, ct)).Select(x => new ItemLookup(x.No, x.Name)).ToList();

    private static async Task Exec(NpgsqlConnection cn, string sql, CancellationToken ct)
    {
        await using var c = cn.CreateCommand();
        c.CommandText = sql;
        await c.ExecuteNonQueryAsync(ct);
    }
}
