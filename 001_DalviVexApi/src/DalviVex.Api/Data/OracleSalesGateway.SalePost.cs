/*
 * Posts one sale invoice inside a single read-committed transaction. It ensures the needed schema
 * exists, reads the configured business activity, and rejects request fields that belong to a
 * different activity. It then loads the cashier's rights and takes an advisory lock on the request
 * id, so a repeated request returns the stored invoice instead of writing a second one. Each line
 * is priced from its item and barcode rows. Stock, discount, invoice cap, credit and payment rules
 * are checked before numbers are drawn under a table lock. Header, detail and activity-specific
 * rows are then written. Any exception rolls everything back and is rethrown.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using Npgsql;
using NpgsqlTypes;
using DalviVex.Api.Contracts;
using PricedLine = (DalviVex.Api.Contracts.SaleLineRequest Line, string Name, decimal Price, decimal Cost, decimal TaxPercent, decimal UnitFactor, decimal UnitNo, decimal TobaccoFee);

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway : IOracleSalesGateway
{
    /// <summary>
    /// Returns the new invoice's numbers and totals. For a request id that was already posted, it
    /// returns the stored header values instead.
    /// </summary>
    public async Task<SalePostResponse> PostSaleAsync(SaleDraftRequest request, CancellationToken cancellationToken)
    {
        await using var connection = new NpgsqlConnection(_connectionString);
        await connection.OpenAsync(cancellationToken);
        // Every command below is attached to this transaction, so all the checks and writes commit
        // or roll back together.
        await using var transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted);

        try
        {
            await using (var schema = connection.CreateCommand())
            {
                schema.Transaction = transaction;
                // These statements run on every post. IF NOT EXISTS makes them no-ops once they
                // have applied, and PostgreSQL undoes them on rollback together with the sale.
                schema.CommandText = """
                    ALTER TABLE FWATIR_SALE ADD COLUMN IF NOT EXISTS RESTAURANT_ORDER_NO BIGINT;
                    ALTER TABLE FWATIR_SALE ADD COLUMN IF NOT EXISTS RESTAURANT_ORDER_TYPE VARCHAR(20);
                    CREATE TABLE IF NOT EXISTS RESTAURANT_ORDER_COUNTERS (
                        WAREHOUSE_NO BIGINT PRIMARY KEY,
                        CURRENT_NO BIGINT NOT NULL DEFAULT 0,
                        RESET_AT TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP);
                    """;
                await schema.ExecuteNonQueryAsync(cancellationToken);
            }
            await EnsureSalonSchemaAsync(connection, transaction, cancellationToken);
            string businessActivity;
            await using (var businessCommand = connection.CreateCommand())
            {
                businessCommand.Transaction = transaction;
                // The activity setting is read only when the column exists. A missing column, a
                // null value or an empty TYPE_REPORT all leave the activity as "retail".
                businessCommand.CommandText = "SELECT COUNT(*) FROM USER_TAB_COLUMNS WHERE TABLE_NAME='TYPE_REPORT' AND COLUMN_NAME='BUSINESS_ACTIVITY'";
                if (Convert.ToInt32(await businessCommand.ExecuteScalarAsync(cancellationToken)) > 0)
                {
                    businessCommand.CommandText = "SELECT COALESCE(BUSINESS_ACTIVITY,'retail') FROM TYPE_REPORT LIMIT 1";
                    businessActivity = (await businessCommand.ExecuteScalarAsync(cancellationToken))?.ToString()?.ToLowerInvariant() ?? "retail";
                }
                else businessActivity = "retail";
            }
            // These flags compare against a single string, so at most one of them is true. Any
            // other activity value leaves all four false and posts like retail.
            var jewelrySale = businessActivity == "jewelry";
            var tailoringSale = businessActivity == "tailoring";
            var pharmacySale = businessActivity == "pharmacy";
            var shishaSale = businessActivity == "shisha";
            // Pharmacy scans, tailoring dates, deposits and tailoring details are each rejected
            // unless the configured activity is the one that uses them.
            if (!pharmacySale && request.Lines.Any(x => x.PharmacyScans is { Count: > 0 })) throw new InvalidOperationException("PHARMACY_ACTIVITY_REQUIRED");
            if (!tailoringSale && request.TailoringDeliveryDate.HasValue) throw new InvalidOperationException("TAILORING_ACTIVITY_REQUIRED");
            if (!tailoringSale && request.TailoringDeposit != decimal.Zero) throw new InvalidOperationException("TAILORING_ACTIVITY_REQUIRED");
            // The delivery date must be a whole date from today up to five years ahead. For
            // example, today plus five years passes, while one day later or any time-of-day
            // component is rejected.
            if (tailoringSale && request.TailoringDeliveryDate is { } deliveryDate
                && (deliveryDate.TimeOfDay != TimeSpan.Zero || deliveryDate.Date < DateTime.Today || deliveryDate.Date > DateTime.Today.AddYears(5)))
                throw new InvalidOperationException("TAILORING_DELIVERY_DATE_INVALID");
            if (!tailoringSale && request.Lines.Any(x => x.Tailoring is not null)) throw new InvalidOperationException("TAILORING_ACTIVITY_REQUIRED");
            if (tailoringSale)
                foreach (var line in request.Lines.Where(x => x.Tailoring is not null))
                {
                    var tp = line.Tailoring!;
                    // Each tailoring line is limited as follows: person name up to 150 characters,
                    // unit exactly "cm" or "inch" (matched case-sensitively), and at most 50
                    // specifications, each with a key up to 64 and a value up to 300 characters.
                    if (tp.PersonName?.Length > 150
                        || (tp.MeasurementUnit != "cm"
                        && tp.MeasurementUnit != "inch")
                        || tp.Specifications?.Count > 50
                        || tp.Specifications?.Any(x => x.Key.Length > 64 || x.Value.Length > 300) == true)
                        throw new InvalidOperationException("TAILORING_DETAILS_INVALID");
                    await ValidateTailoringMeasurementsAsync(connection, tp.Measurements, cancellationToken);
                    await ValidateTailoringSpecificationsAsync(connection, tp.Specifications, cancellationToken);
                    // A saved person requires a customer on the invoice. Whether that person
                    // belongs to the customer is checked later, when the tailoring line is
                    // written.
                    if (tp.PersonNo is not null && request.CustomerNo is null) throw new InvalidOperationException("TAILORING_CUSTOMER_REQUIRED");
                }

            if (jewelrySale)
            {
                // For jewelry, a credit sale needs a customer, and so does a buyer tax number.
                if (request.CustomerNo is null && request.PaymentType == SalePaymentType.Credit)
                    throw new InvalidOperationException("CREDIT_CUSTOMER_REQUIRED");
                if (request.CustomerNo is null && !string.IsNullOrWhiteSpace(request.TaxNumber))
                    throw new InvalidOperationException("JEWELRY_TAX_CUSTOMER_REQUIRED");
            }
            // Consumer identity fields are accepted only in the jewelry activity.
            if (!jewelrySale && new[] { request.ConsumerName, request.ConsumerNationality, request.ConsumerIdentityType, request.ConsumerIdentityNumber, request.ConsumerAddress }.Any(value => !string.IsNullOrWhiteSpace(value)))
                throw new InvalidOperationException("JEWELRY_ACTIVITY_REQUIRED");
            if (jewelrySale && (request.ConsumerName?.Length > 150 || request.ConsumerNationality?.Length > 80 || request.ConsumerIdentityType?.Length > 80 || request.ConsumerIdentityNumber?.Length > 80 || request.ConsumerAddress?.Length > 300))
                throw new InvalidOperationException("JEWELRY_DETAILS_INVALID");
            if (!jewelrySale && request.Lines.Any(x => x.JewelryKarat is not null || x.JewelryPieces is not null || x.JewelryWeightGrams is not null || x.JewelryInclusiveTotal is not null || x.JewelryMetalType is not null || x.JewelryCondition is not null || x.JewelryMakerMark is not null || x.JewelryOtherWeightGrams is not null || x.JewelryStoneName is not null || x.JewelryStoneKind is not null || x.JewelryStoneWeightCarats is not null || x.JewelryStoneWeightGrams is not null || x.JewelryStoneColor is not null || x.JewelryStoneCut is not null || x.JewelryStoneClarity is not null || x.JewelryStoneDefects is not null || x.JewelryStoneCertificate is not null))
                throw new InvalidOperationException("JEWELRY_ACTIVITY_REQUIRED");
            // Every jewelry line needs a karat of 18, 21, 22 or 24, positive pieces, weight and
            // inclusive total, and a quantity equal to the weight within 0.0001. The weight may
            // have at most 3 decimals and the total at most 2. For example, a weight of 12.345
            // passes and 12.3456 fails.
            if (jewelrySale && request.Lines.Any(x => x.JewelryKarat is not (18 or 21 or 22 or 24) || x.JewelryPieces is null or <= 0 || x.JewelryWeightGrams is null or <= 0 || x.JewelryInclusiveTotal is null or <= 0 || Math.Abs(x.Quantity - x.JewelryWeightGrams.Value) > 0.0001m || Math.Round(x.JewelryWeightGrams.Value, 3) != x.JewelryWeightGrams.Value || Math.Round(x.JewelryInclusiveTotal.Value, 2) != x.JewelryInclusiveTotal.Value))
                throw new InvalidOperationException("JEWELRY_LINE_INVALID");
            // Stone and other weights must be non-negative with at most 3 decimals. The free-text
            // descriptive fields are capped at 60 or 100 characters.
            if (jewelrySale && request.Lines.Any(x => x.JewelryMetalType?.Length > 60 || x.JewelryCondition?.Length > 60 || x.JewelryStoneKind?.Length > 60 || x.JewelryOtherWeightGrams < decimal.Zero || (x.JewelryOtherWeightGrams is { } otherWeight && Math.Round(otherWeight, 3) != otherWeight) || (x.JewelryStoneWeightCarats is { } stoneCarats && (stoneCarats < decimal.Zero || Math.Round(stoneCarats, 3) != stoneCarats)) || (x.JewelryStoneWeightGrams is { } stoneGrams && (stoneGrams < decimal.Zero || Math.Round(stoneGrams, 3) != stoneGrams)) || new[] { x.JewelryMakerMark, x.JewelryStoneName, x.JewelryStoneColor, x.JewelryStoneCut, x.JewelryStoneClarity, x.JewelryStoneDefects, x.JewelryStoneCertificate }.Any(v => v?.Length > 100)))
                throw new InvalidOperationException("JEWELRY_DETAILS_INVALID");
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // Only an unlocked, undeleted user row is accepted. When the values are null, the
            // defaults are activity 1, point of sale 0, discount allowed and a maximum of 100
            // percent. SALE_NO_SUPPLY and GRANT_KAID come from the user's point of sale and decide
            // whether the stock check is skipped and whether an accounting entry is posted.
            command.CommandText = "SELECT COALESCE(U.ACT_NO,1),COALESCE(U.F_POX,0),COALESCE(U.ALLOWCHANGEPRICE,0),COALESCE(P.SALE_NO_SUPPLY,0),COALESCE(P.GRANT_KAID,0),COALESCE(U.ALLOW_ALL_CUSTOMERS,0),COALESCE(U.ALLOW_DISCOUNT,1),COALESCE(U.MAX_DISCOUNT_PERCENT,100),U.DISCOUNT_VALID_FROM,U.DISCOUNT_VALID_TO FROM USERS U LEFT JOIN POX P ON P.P_NO=U.F_POX WHERE U.US_NO=:U AND COALESCE(U.US_LOCK,0)=0 AND COALESCE(U.US_DELETE,0)=0";
            command.Parameters.Add("U", NpgsqlDbType.Bigint).Value = request.UserNo;
            long userActivityNo, pointOfSaleNo;
            bool canChangePrice, allowConfiguredMovement, postsAccountingEntry, allowAllCustomers, mayDiscount;
            decimal maximumDiscountPercent;
            DateTime? discountValidFrom, discountValidTo;
            await using (var reader = await command.ExecuteReaderAsync(CommandBehavior.SingleRow, cancellationToken))
            {
                if (!await reader.ReadAsync(cancellationToken)) throw new InvalidOperationException("ACTIVE_USER_NOT_FOUND");
                userActivityNo = Convert.ToInt64(reader.GetValue(0).ToString());
                pointOfSaleNo = Convert.ToInt64(reader.GetValue(1).ToString());
                canChangePrice = Convert.ToInt64(reader.GetValue(2).ToString()) == 1L;
                allowConfiguredMovement = Convert.ToInt64(reader.GetValue(3).ToString()) == 1L;
                postsAccountingEntry = Convert.ToInt64(reader.GetValue(4).ToString()) == 1L;
                allowAllCustomers = Convert.ToInt64(reader.GetValue(5).ToString()) == 1L;
                mayDiscount = Convert.ToInt64(reader.GetValue(6).ToString()) == 1L;
                maximumDiscountPercent = Convert.ToDecimal(reader.GetValue(7).ToString());
                // Null validity bounds mean the discount window is open on that side.
                discountValidFrom = reader.IsDBNull(8) ? null : reader.GetDateTime(8);
                discountValidTo = reader.IsDBNull(9) ? null : reader.GetDateTime(9);
            }

            // Credit needs a customer in every activity, not only jewelry.
            if (request.PaymentType == SalePaymentType.Credit && request.CustomerNo is null)
                throw new InvalidOperationException("CUSTOMER_REQUIRED_FOR_CREDIT");
            var requestId = request.RequestId?.Trim();
            // After trimming, the request id must have 1 to 128 characters.
            if (string.IsNullOrWhiteSpace(requestId) || requestId.Length > 128)
                throw new ArgumentException("SALE_REQUEST_ID_INVALID");
            // GUID text in any accepted format is normalized to lowercase hyphenated form, so
            // braces or capital letters map to the same key. Any other id is used as given.
            var uuid = Guid.TryParse(requestId, out var parsedRequestId) ? parsedRequestId.ToString("D") : requestId;
            await using (var lockRequest = connection.CreateCommand())
            {
                lockRequest.Transaction = transaction;
                // This transaction-scoped advisory lock is keyed on a 64-bit hash of the id and
                // held until commit or rollback. A concurrent post with the same id waits here and
                // then finds the row written by the first post. Different ids whose hashes collide
                // only wait for each other.
                lockRequest.CommandText = "SELECT pg_advisory_xact_lock(hashtextextended(:R,0))";
                lockRequest.Parameters.Add("R", NpgsqlDbType.Varchar).Value = uuid;
                await lockRequest.ExecuteScalarAsync(cancellationToken);
            }

            await using (var existing = connection.CreateCommand())
            {
                existing.Transaction = transaction;
                // This lookup must come after the lock. Finding a header with the same UUIDSERIAL
                // returns its stored number, totals and order fields without writing anything.
                existing.CommandText = "SELECT FS_NO,P_NO,COALESCE(AMOUNT,0),COALESCE(NETTAX,0),COALESCE(AMOUNT,0)+COALESCE(NETTAX,0),RESTAURANT_ORDER_NO,RESTAURANT_ORDER_TYPE FROM FWATIR_SALE WHERE UUIDSERIAL=:R LIMIT 1";
                existing.Parameters.Add("R", NpgsqlDbType.Varchar).Value = uuid;
                await using var reader = await existing.ExecuteReaderAsync(CommandBehavior.SingleRow, cancellationToken);
                if (await reader.ReadAsync(cancellationToken)) return new SalePostResponse(Convert.ToInt64(reader.GetValue(0).ToString()), reader.GetValue(1).ToString()!, Convert.ToDecimal(reader.GetValue(2).ToString()), Convert.ToDecimal(reader.GetValue(3).ToString()), Convert.ToDecimal(reader.GetValue(4).ToString()), null, reader.IsDBNull(5) ? null : Convert.ToInt64(reader.GetValue(5).ToString()), reader.IsDBNull(6) ? null : reader.GetString(6));
            }
            if (request.HeldDraftId is { } heldDraftId)
            {
                // A held draft is locked against its revision, user, activity and point of sale,
                // with the submitted lines, before any pricing happens.
                await HeldSalesService.LockForPosting(connection, transaction, heldDraftId, request.HeldDraftRevision, request.UserNo, userActivityNo, pointOfSaleNo, request.Lines, cancellationToken);
            }
            var priced = new List<PricedLine>();
            // LineTotal rounds quantity times price to 2 decimals, away from zero. LineNet then
            // removes the tax to 4 decimals. For example, 3 × 11.50 = 34.50, and at 15% tax 34.50
            // × 100 / 115 = 30.0000.
            decimal LineQuantity(PricedLine item) => item.Line.Quantity;
            decimal LineTotal(PricedLine item) => Math.Round(LineQuantity(item) * item.Price, 2, MidpointRounding.AwayFromZero);
            decimal LineNet(PricedLine item) => item.TaxPercent == 0m ? LineTotal(item) : Math.Round(LineTotal(item) * 100m / (100m + item.TaxPercent), 4, MidpointRounding.AwayFromZero);
            foreach (var line in request.Lines)
            {
                await using var item = connection.CreateCommand();
                item.Transaction = transaction;
                // The price is PRICE_1 for retail (:M=0); otherwise it is PRICE_LOW, falling back
                // to PRICE_1. It is multiplied by the barcode's pack count and, only when
                // DEFAULT_VAT has a positive DEF, by (100 + item tax) / 100, then rounded to 2
                // decimals. For example, 10 × 6 × 1.15 = 69.00. The barcode matches
                // case-insensitively, and the item must have STATEADDED 1 or null.
                item.CommandText = "SELECT I.IT_NAME,\n       ROUND(COALESCE(CASE WHEN :M=0 THEN B.PRICE_1 ELSE COALESCE(B.PRICE_LOW,B.PRICE_1) END,0)\n             *COALESCE(B.TOTAL,1)*(100+CASE WHEN COALESCE((SELECT MAX(DEF) FROM DEFAULT_VAT),0)>0 THEN COALESCE(I.TEXPERCENT,0) ELSE 0 END)/100,2),\n       COALESCE(I.T_COST,0),CASE WHEN COALESCE((SELECT MAX(DEF) FROM DEFAULT_VAT),0)>0 THEN COALESCE(I.TEXPERCENT,0) ELSE 0 END,COALESCE(B.TOTAL,1),\n       COALESCE(I.DISABLE_EDIT,0),\n       CASE WHEN REGEXP_LIKE(B.UNITS,'^[0-9]+$') THEN TO_NUMBER(B.UNITS) ELSE 0 END,\n       COALESCE((SELECT MIN(U.AL_NAME) FROM ALWAHDA U WHERE TO_CHAR(U.AL_NO)=B.UNITS),''),\n       COALESCE(I.TOBACCO_FEE,0),COALESCE(I.BUSINESS_ACTIVITY,'')\n  FROM ITEMS I JOIN BAR_ITEMS B ON B.IT_NO=I.IT_NO\n WHERE I.IT_NO=:I AND UPPER(B.BAR_NO)=UPPER(:B) AND COALESCE(I.STATEADDED,1)=1";
                item.Parameters.Add("M", NpgsqlDbType.Integer).Value = request.Mode != SaleMode.Retail ? 1 : 0;
                item.Parameters.Add("I", NpgsqlDbType.Bigint).Value = line.ItemNo;
                item.Parameters.Add("B", NpgsqlDbType.Varchar).Value = line.Barcode;
                item.Parameters.Add("A", NpgsqlDbType.Bigint).Value = userActivityNo;
                await using var reader = await item.ExecuteReaderAsync(CommandBehavior.SingleRow, cancellationToken);
                if (!await reader.ReadAsync(cancellationToken)) throw new InvalidOperationException($"ITEM_NOT_FOUND:{line.ItemNo}");
                // The item's activity must be "shisha" exactly when the sale is a shisha sale. A
                // mismatch in either direction throws.
                if ((reader.GetString(9) == "shisha") != shishaSale) throw new InvalidOperationException("ITEM_ACTIVITY_MISMATCH");
                var sqlTaxAmount = Convert.ToDecimal(reader.GetValue(1).ToString());
                // A nonzero DISABLE_EDIT value, read into zeroTax, stops the cashier's requested
                // price from replacing the catalogue price.
                var zeroTax = Convert.ToInt64(reader.GetValue(5).ToString()) != 0;
                if (jewelrySale)
                {
                    var gramUnit = reader.GetValue(7).ToString()?.Trim().ToLowerInvariant();
                    // A jewelry item's barcode unit must be one of the accepted gram spellings,
                    // with a pack count of exactly 1. Quantity is therefore measured in grams.
                    if (gramUnit is not ("جرام" or "غرام" or "gram" or "grams" or "g" or "gm") || Convert.ToDecimal(reader.GetValue(4)) != 1m)
                        throw new InvalidOperationException("JEWELRY_GRAM_UNIT_REQUIRED");
                }
                // For jewelry, the unit price per gram is the inclusive total divided by the
                // weight, to 8 decimals; for example, 1234.50 / 12.345 = 100.00000000. Otherwise a
                // positive requested price is used only when the user may change prices and the
                // item allows it. In all other cases the catalogue price applies.
                var price = jewelrySale
                    ? Math.Round(line.JewelryInclusiveTotal!.Value / line.JewelryWeightGrams!.Value, 8, MidpointRounding.AwayFromZero)
                    : canChangePrice && !zeroTax && line.RequestedUnitPrice is > 0 ? line.RequestedUnitPrice!.Value : sqlTaxAmount;
                price = Math.Round(price, jewelrySale ? 8 : 2, MidpointRounding.AwayFromZero);
                // The tobacco fee is scaled by the pack count, so a fee of 2 on a pack of 10 gives
                // 20. It is 0 outside the shisha activity.
                priced.Add((line, reader.GetString(0), price, Convert.ToDecimal(reader.GetValue(2).ToString()), Convert.ToDecimal(reader.GetValue(3).ToString()), Convert.ToDecimal(reader.GetValue(4).ToString()), Convert.ToDecimal(reader.GetValue(6).ToString()), shishaSale ? Convert.ToDecimal(reader.GetValue(8)) * Convert.ToDecimal(reader.GetValue(4)) : 0));
            }

            // Stock is checked only when the point of sale does not allow selling without stock.
            if (!allowConfiguredMovement)
            {
                // Lines for the same item are grouped, so several barcodes of one item are checked
                // together. Only items whose category T_TYPE is 0, or that have no category, are
                // checked.
                var sourceItems = priced.GroupBy(item => item.Line.ItemNo);
                foreach (var sourceItem in sourceItems)
                {
                    await using var typeCommand = connection.CreateCommand();
                    typeCommand.Transaction = transaction;
                    typeCommand.CommandText = "SELECT COALESCE(MAX(T.T_TYPE),0) FROM ITEMS I LEFT JOIN TASNIF T ON T.TA_NO=I.TA_NO WHERE I.IT_NO=:I";
                    typeCommand.Parameters.Add("I", NpgsqlDbType.Bigint).Value = sourceItem.Key;
                    var classificationType = Convert.ToInt64((await typeCommand.ExecuteScalarAsync(cancellationToken))?.ToString());
                    if (classificationType != 0) continue;

                    // Demand is summed in base units. For example, 2 packs of 12 plus 5 singles
                    // come to 29, and that total is compared with the warehouse's current stock.
                    var requestedQuantity = sourceItem.Sum(x => Math.Round(x.Line.Quantity * x.UnitFactor, 6, MidpointRounding.AwayFromZero));
                    var movementFactor = await ReadCurrentStockAsync(connection, transaction, sourceItem.Key, pointOfSaleNo, cancellationToken);
                    if (movementFactor < requestedQuantity) throw new InvalidOperationException($"INSUFFICIENT_STOCK:{sourceItem.Key}:{movementFactor}:{requestedQuantity}");
                }
            }

            // The gross amount sums unrounded line amounts and rounds once. It is used only for
            // the discount limit and the audit.
            var grossAmount = Math.Round(priced.Sum(x => LineQuantity(x) * x.Price), 2, MidpointRounding.AwayFromZero);
            // A negative invoice discount is treated as 0.
            var requestedDiscount = Math.Round(Math.Max(0, request.InvoiceDiscount), 2, MidpointRounding.AwayFromZero);
            var utcNow = DateTime.UtcNow;
            // Discounting must be allowed for the user, and now must fall inside the validity
            // bounds. ToUniversalTime treats bounds that are not UTC as local time.
            var discountWindowIsOpen = mayDiscount
                && (discountValidFrom is null || utcNow >= discountValidFrom.Value.ToUniversalTime())
                && (discountValidTo is null || utcNow <= discountValidTo.Value.ToUniversalTime());
            var allowedDiscountPercent = discountWindowIsOpen
                ? Math.Clamp(maximumDiscountPercent, 0, 100)
                : 0;
            // The allowed discount is a percentage of the gross amount. For example, a gross of
            // 200 at 10% allows 20.00, so a request for 25 needs a manager's credentials.
            var allowedDiscount = Math.Round(grossAmount * allowedDiscountPercent / 100, 2, MidpointRounding.AwayFromZero);
            long? discountManagerNo = null;
            if (requestedDiscount > allowedDiscount)
            {
                // Without valid active-manager credentials the post fails, and the message carries
                // the allowed percent and amount.
                discountManagerNo = await _accountSessions.ValidateActiveManagerCredentialsAsync(
                    request.DiscountApprovalLogin,
                    request.DiscountApprovalPassword,
                    cancellationToken);
                if (discountManagerNo is null)
                    throw new InvalidOperationException($"DISCOUNT_LIMIT_EXCEEDED:{allowedDiscountPercent:0.####}:{allowedDiscount:0.00}");

                await using var auditCommand = connection.CreateCommand();
                auditCommand.Transaction = transaction;
                // ON CONFLICT keeps the first audit row for a request id. The row is linked to the
                // sale number after the lines are written.
                auditCommand.CommandText = """
                    INSERT INTO public.pritezo_discount_approval_audit
                      (request_id,cashier_user_no,approved_by_user_no,invoice_subtotal,discount_amount,allowed_percent,requested_percent)
                    VALUES(:R,:U,:M,:S,:D,:A,:P)
                    ON CONFLICT(request_id) DO NOTHING
                    """;
                auditCommand.Parameters.Add("R", NpgsqlDbType.Varchar).Value = uuid;
                auditCommand.Parameters.Add("U", NpgsqlDbType.Bigint).Value = request.UserNo;
                auditCommand.Parameters.Add("M", NpgsqlDbType.Bigint).Value = discountManagerNo.Value;
                auditCommand.Parameters.Add("S", NpgsqlDbType.Numeric).Value = grossAmount;
                auditCommand.Parameters.Add("D", NpgsqlDbType.Numeric).Value = requestedDiscount;
                auditCommand.Parameters.Add("A", NpgsqlDbType.Numeric).Value = allowedDiscountPercent;
                // A zero gross records 0 percent, so there is no division by zero.
                auditCommand.Parameters.Add("P", NpgsqlDbType.Numeric).Value = grossAmount > 0 ? Math.Round(requestedDiscount * 100 / grossAmount, 4) : 0m;
                await auditCommand.ExecuteNonQueryAsync(cancellationToken);
            }

            // A line discount above 0 is rejected on any line that has no karat.
            if (priced.Any(item => item.Line.JewelryKarat is null && item.Line.RequestedDiscount > 0))
                throw new InvalidOperationException("SALE_DISCOUNT_INVALID");
            // The invoice discount is spread proportionally over the net amount, and the tax is
            // whatever remains. For example, raw 115.00, net 100.0000 and a discount of 23 give a
            // net of 80.0000, a raw of 92.00 and a tax of 12.0000.
            var rawAmount = Math.Round(priced.Sum(LineTotal), 2, MidpointRounding.AwayFromZero);
            var amount = Math.Round(priced.Sum(LineNet), 4, MidpointRounding.AwayFromZero);
            if (requestedDiscount > 0 && rawAmount > 0) { amount = Math.Round(amount * (rawAmount - requestedDiscount) / rawAmount, 4, MidpointRounding.AwayFromZero); rawAmount -= requestedDiscount; }
            var taxAmount = Math.Round(rawAmount - amount, 4, MidpointRounding.AwayFromZero);
            // The sum of line discounts does not change the totals. It is passed to the accounting
            // entry.
            var lineDiscountAmount = Math.Round(priced.Sum(item => item.Line.RequestedDiscount), 4, MidpointRounding.AwayFromZero);
            // A MAXSALE of 0, or a missing one, means no cap. Otherwise the discounted inclusive
            // total may not exceed it.
            await using (var invoiceL=connection.CreateCommand()){invoiceL.Transaction=transaction;invoiceL.CommandText="SELECT COALESCE(MAX(MAXSALE),0) FROM TYPE_REPORT";var invoiceLimitValue=await invoiceL.ExecuteScalarAsync(cancellationToken);decimal invoiceLimit=Convert.ToDecimal(invoiceLimitValue?.ToString()??"0");if(invoiceLimit>0 && rawAmount>invoiceLimit)throw new InvalidOperationException($"SALE_EXCEEDS_CONFIGURED_MAX:{invoiceLimit:0.00}:{rawAmount:0.00}");}
            var paymentKind = request.PaymentType == SalePaymentType.Cash ? 1 : 2;
            // A tailoring deposit must be between 0 and the invoice total with at most 2 decimals.
            // A positive deposit needs a credit sale to a customer, and also accounting posting.
            if(request.TailoringDeposit<0 || request.TailoringDeposit>rawAmount || decimal.Round(request.TailoringDeposit,2)!=request.TailoringDeposit
                || (request.TailoringDeposit>0 && (request.PaymentType!=SalePaymentType.Credit || request.CustomerNo is null)))
                throw new InvalidOperationException("TAILORING_DEPOSIT_INVALID");
            if(request.TailoringDeposit>0 && !postsAccountingEntry) throw new InvalidOperationException("TAILORING_DEPOSIT_REQUIRES_ACCOUNTING");
            if(request.PaymentType==SalePaymentType.Credit && request.CustomerNo is long creditCustomer)
            {
                await using(var creditCommand=connection.CreateCommand())
                {
                    creditCommand.Transaction=transaction;
                    // FOR UPDATE locks the customer row until commit, so concurrent credit sales
                    // for the same customer check their balances one after another.
                    creditCommand.CommandText="SELECT T_NO FROM TYPE_ACCOUNT WHERE T_NO=:C AND TYPE_NO=3 FOR UPDATE";
                    creditCommand.Parameters.Add("C",NpgsqlDbType.Bigint).Value=creditCustomer;
                    var customerValue=await creditCommand.ExecuteScalarAsync(cancellationToken);
                    if(customerValue is null)throw new InvalidOperationException("العميل غير موجود.");
                }
                await using(var balanceCommand=connection.CreateCommand())
                {
                    balanceCommand.Transaction=transaction;
                    // The balance is debits minus credits from CHILD_KAID. When the account has no
                    // entries the sum is null, and the balance falls back to OPENBALANCE. A null
                    // sale status defaults to 2, and only status 1 permits credit.
                    balanceCommand.CommandText="SELECT COALESCE((SELECT SUM(COALESCE(K.MADIN,0))-SUM(COALESCE(K.DAIN,0)) FROM CHILD_KAID K WHERE K.HISAB_NO=T.T_NO),COALESCE(T.OPENBALANCE,0)),COALESCE(T.MAXCREDIT,0),COALESCE(T.STATESALE,2) FROM TYPE_ACCOUNT T WHERE T.T_NO=:C AND T.TYPE_NO=3";
                    balanceCommand.Parameters.Add("C",NpgsqlDbType.Bigint).Value=creditCustomer;
                    decimal currentBalance,creditLimit;
                    int creditStatus;
                    await using(var balanceReader=await balanceCommand.ExecuteReaderAsync(CommandBehavior.SingleRow,cancellationToken))
                    {
                        await balanceReader.ReadAsync(cancellationToken);
                        currentBalance=Convert.ToDecimal(balanceReader.GetValue(0).ToString());
                        creditLimit=Convert.ToDecimal(balanceReader.GetValue(1).ToString());
                        creditStatus=Convert.ToInt32(balanceReader.GetValue(2).ToString());
                    }
                    if(creditStatus!=1)throw new InvalidOperationException("هذا العميل غير مسموح له بالبيع الآجل.");
                    // The projected balance adds the invoice and subtracts the deposit. For
                    // example, a balance of 400, an invoice of 700 and a deposit of 50 give 1050,
                    // which is rejected against a limit of 1000. A null limit becomes 0, so any
                    // positive projected balance fails.
                    var projectedBalance=Math.Round(currentBalance+rawAmount-request.TailoringDeposit,2,MidpointRounding.AwayFromZero);
                    if(projectedBalance>creditLimit)throw new InvalidOperationException($"تجاوز حد البيع بالآجل. الحد: {creditLimit:N2}، الرصيد الحالي: {currentBalance:N2}، الفاتورة: {rawAmount:N2}، الرصيد بعد العملية: {projectedBalance:N2}.");
                }
            }
            // Network and received-cash amounts count only for cash sales. The received cash falls
            // back to ReceiptAmount when CashReceivedAmount is not positive.
            var networkAmount = request.PaymentType == SalePaymentType.Cash
                ? Math.Round(request.NetworkAmount, 2, MidpointRounding.AwayFromZero)
                : 0m;
            var cashReceivable = request.PaymentType == SalePaymentType.Cash
                ? Math.Round(request.CashReceivedAmount > 0 ? request.CashReceivedAmount : request.ReceiptAmount, 2, MidpointRounding.AwayFromZero)
                : 0m;
            if (request.Mode == SaleMode.Wholesale && networkAmount > 0)
                throw new InvalidOperationException("NETWORK_NOT_ALLOWED_FOR_WHOLESALE");
            if (networkAmount < 0 || networkAmount > rawAmount)
                throw new InvalidOperationException("NETWORK_AMOUNT_EXCEEDS_INVOICE");
            if (networkAmount > 0 && request.NetworkTypeNo is null)
                throw new InvalidOperationException("NETWORK_TYPE_REQUIRED");

            // This is the cash share of the invoice, and the cash received must cover it. For
            // example, a total of 92 with 50 by network leaves 42.
            var cashCredit = Math.Round(rawAmount - networkAmount, 2, MidpointRounding.AwayFromZero);
            if (request.PaymentType == SalePaymentType.Cash && cashReceivable < cashCredit)
                throw new InvalidOperationException("CASH_RECEIPT_AMOUNT_REQUIRED");
            await using (var lockSead=connection.CreateCommand())
            {
                lockSead.Transaction=transaction;
                // SHARE ROW EXCLUSIVE conflicts with itself and with row writes, so only one post
                // at a time reaches the MAX-based numbering below. The lock is held until the
                // transaction ends.
                lockSead.CommandText="LOCK TABLE FWATIR_SALE IN SHARE ROW EXCLUSIVE MODE";
                await lockSead.ExecuteNonQueryAsync(cancellationToken);
            }

            long saleNo, serialNo;
            string invoiceNo;
            await using (var header = connection.CreateCommand())
            {
                header.Transaction = transaction;
                // The sale number comes from a sequence. The serial is one above the highest
                // SERIALSALE among types 1 to 4. The invoice number is one above the highest
                // numeric P_NO among types 1 and 2, so 105 gives "106", and non-numeric P_NO
                // values are ignored.
                header.CommandText = "SELECT nextval('fwatir_sale_fs_no'),\n       (SELECT COALESCE(MAX(SERIALSALE),0)+1 FROM FWATIR_SALE WHERE TYPE_OP IN(1,2,3,4)),\n       (SELECT COALESCE(MAX(CASE WHEN TYPE_OP IN(1,2) AND REGEXP_LIKE(P_NO,'^[0-9]+$') THEN TO_NUMBER(P_NO) END),0)+1 FROM FWATIR_SALE)\n  FROM DUAL";
                await using var reader = await header.ExecuteReaderAsync(CommandBehavior.SingleRow, cancellationToken);
                await reader.ReadAsync(cancellationToken);
                saleNo = Convert.ToInt64(reader.GetValue(0).ToString());
                serialNo = Convert.ToInt64(reader.GetValue(1).ToString());
                invoiceNo = reader.GetValue(2).ToString()!;
            }

            // This is the walk-in label, or for jewelry the trimmed consumer name. An account
            // customer's name replaces it further down.
            var customerName = jewelrySale ? (string.IsNullOrWhiteSpace(request.ConsumerName) ? "مستهلك نقدي" : request.ConsumerName.Trim()) : "عميل نقدي";
            var normalizedOrderType = request.OrderType?.Trim().ToLowerInvariant();
            // Order types other than the three known ones are dropped, and then no restaurant
            // number is drawn.
            if (normalizedOrderType is not ("dine_in" or "takeaway" or "delivery")) normalizedOrderType = null;
            long? restaurantOrderNo = null;
            if (normalizedOrderType is not null)
            {
                await using var numberCommand = connection.CreateCommand();
                numberCommand.Transaction = transaction;
                // Each point of sale has its own counter. The first order inserts 1, and later
                // orders add 1 under the upserted row's lock.
                numberCommand.CommandText = """
                    INSERT INTO RESTAURANT_ORDER_COUNTERS(WAREHOUSE_NO,CURRENT_NO,RESET_AT)
                    VALUES(:P,1,CURRENT_TIMESTAMP)
                    ON CONFLICT (WAREHOUSE_NO) DO UPDATE SET CURRENT_NO=RESTAURANT_ORDER_COUNTERS.CURRENT_NO+1
                    RETURNING CURRENT_NO
                    """;
                numberCommand.Parameters.Add("P", NpgsqlDbType.Bigint).Value = pointOfSaleNo;
                var generatedOrder = await numberCommand.ExecuteScalarAsync(cancellationToken);
                restaurantOrderNo = Convert.ToInt64(generatedOrder?.ToString());
            }
            var mobile = request.MobileNo?.Trim() ?? string.Empty;
            var taxNumber = request.TaxNumber?.Trim() ?? string.Empty;
            if (request.CustomerNo is long customerNo)
            {
                await using var customer = connection.CreateCommand();
                customer.Transaction = transaction;
                // The customer must be a TYPE_NO 3 account that the cashier can see: through the
                // all-customers right, through owning it, or through an active, open sales-rep
                // group whose activity matches or is null. The mobile number prefers JAWAL, then
                // PHONE.
                customer.CommandText = "SELECT T_NAME,COALESCE(NULLIF(TRIM(JAWAL),''),NULLIF(TRIM(PHONE),''),''),COALESCE(GETVATID(T_NO),'') FROM TYPE_ACCOUNT T WHERE T_NO=:T AND TYPE_NO=3 AND (:ALL_CUSTOMERS=1 OR T.USER_NO=:U OR EXISTS(SELECT 1 FROM SALES_REP_GROUP S WHERE S.US_NO=:U AND S.CG_NO=T.CG_NO AND COALESCE(S.ACTIVE_STATE,0)=1 AND S.DATE_TO IS NULL AND COALESCE(S.ACT_NO,:A)=:A))";
                customer.Parameters.Add("T", NpgsqlDbType.Bigint).Value = customerNo;
                customer.Parameters.Add("ALL_CUSTOMERS", NpgsqlDbType.Integer).Value = allowAllCustomers ? 1 : 0;
                customer.Parameters.Add("U", NpgsqlDbType.Bigint).Value = request.UserNo;
                customer.Parameters.Add("A", NpgsqlDbType.Bigint).Value = userActivityNo;
                await using var reader = await customer.ExecuteReaderAsync(CommandBehavior.SingleRow, cancellationToken);
                if (!await reader.ReadAsync(cancellationToken)) throw new InvalidOperationException("CUSTOMER_NOT_FOUND");
                customerName = reader.GetString(0);
                // A mobile number given in the request wins. For jewelry the account's tax number
                // always replaces the request's; for other activities it only fills a blank.
                if (string.IsNullOrWhiteSpace(mobile) && !reader.IsDBNull(1)) mobile = reader.GetString(1);
                if (jewelrySale) taxNumber = reader.IsDBNull(2) ? string.Empty : reader.GetString(2);
                else if (string.IsNullOrWhiteSpace(taxNumber) && !reader.IsDBNull(2)) taxNumber = reader.GetString(2);
            }

            var qrConfigured = false;
            // The check looks for an active, unrevoked, unexpired production certificate on a unit
            // that is not retired or transferred.
            await using (var q=connection.CreateCommand()){q.Transaction=transaction;q.CommandText=
"SELECT EXISTS(SELECT 1 FROM ZATCA_EGS_UNITS E JOIN ZATCA_CERTIFICATES C ON C.EGS_UNIT_ID=E.ID WHERE COALESCE(E.LIFECYCLE_STATUS,'DRAFT') NOT IN ('RETIRED','TRANSFERRED') AND C.CERTIFICATE_KIND='PRODUCTION' AND C.IS_ACTIVE AND C.REVOKED_AT IS NULL AND C.VALID_TO>CURRENT_TIMESTAMP)";
qrConfigured=Convert.ToBoolean(await q.ExecuteScalarAsync(cancellationToken),CultureInfo.InvariantCulture);}
            var qrDecode=string.Empty;
            // Without such a certificate, the QR text is built from the first AD_REPORT row, the
            // current time, the total and the tax rounded to 2 decimals, with CR and LF stripped.
            // When AD_REPORT has no row the post fails.
            if(!qrConfigured)
            {
            await using var invoiceC=connection.CreateCommand();
            invoiceC.Transaction=transaction;
            invoiceC.CommandText="SELECT REPLACE(REPLACE(\n           GET_INV_QR_BASE64(\n               COALESCE(RE_ARABIC,''),\n               VAT_NO,\n               TO_CHAR(CURRENT_TIMESTAMP,'yyyy-mm-dd') || 'T' || TO_CHAR(CURRENT_TIMESTAMP,'HH24:MI:SS'),\n               :TOTAL_AMOUNT,\n               :TAX_AMOUNT),\n           CHR(13),''),\n       CHR(10),'')\n  FROM AD_REPORT\n LIMIT 1";
            invoiceC.Parameters.Add("TOTAL_AMOUNT",NpgsqlDbType.Numeric).Value=rawAmount;
            invoiceC.Parameters.Add("TAX_AMOUNT",NpgsqlDbType.Numeric).Value=Math.Round(taxAmount,2,MidpointRounding.AwayFromZero);
            qrDecode=(await invoiceC.ExecuteScalarAsync(cancellationToken))?.ToString()?.Trim()
                ?? throw new InvalidOperationException("QR_CONFIGURATION_NOT_FOUND");
            }

            // The accounting entry is written before the header, and it is verified after all
            // lines are in.
            if (postsAccountingEntry)
                await InsertAccountingEntryAsync(connection, transaction, saleNo, userActivityNo, request, amount,
                    taxAmount, rawAmount, lineDiscountAmount, cancellationToken);

            await using (var insert = connection.CreateCommand())
            {
                insert.Transaction = transaction;
                // F_DELETE is written as 1, which the inquiry queries treat as not deleted.
                // FS_DATE holds the day and TIME the clock text. :US_NO fills both USER_NO and
                // US_NO.
                insert.CommandText = "INSERT INTO FWATIR_SALE\n   (FS_NO,FS_DATE,T_NO,CUST_NAME,TYPE_OP,TIME,DISCOUNT,USER_NO,CASH,F_DELETE,P_NO,US_NO,F_POX,ACT_NO,PAYCASH,PAY_REAL,NETWORK,TYPE_CARD,MOBILNO,VATID,AMOUNT,NETTAX,TYPE_SALE,UUIDSERIAL,SERIALSALE,FS_DATETIME,CONFIRM,POSTED_TO_TAX,QRDECODE,RESTAURANT_ORDER_NO,RESTAURANT_ORDER_TYPE,NOTES,BUSINESS_ACTIVITY)\n VALUES (:FS_NO,TRUNC(CURRENT_TIMESTAMP),:T_NO,:CUST_NAME,:TYPE_OP,TO_CHAR(CURRENT_TIMESTAMP,'HH24:MI:SS'),:DISCOUNT,:US_NO,:CASH,1,:P_NO,:US_NO,:F_POX,:ACT_NO,:PAYCASH,:PAY_REAL,:NETWORK,:TYPE_CARD,:MOBILNO,:VATID,:AMOUNT,:TAX,:TYPE_SALE,:UUIDSERIAL,:SERIALSALE,CURRENT_TIMESTAMP,1,0,:QRDECODE,:ORDER_NO,:ORDER_TYPE,:NOTES,:BUSINESS_ACTIVITY)";
                insert.Parameters.Add("FS_NO", NpgsqlDbType.Bigint).Value = saleNo;
                insert.Parameters.Add("ACT_NO", NpgsqlDbType.Bigint).Value = userActivityNo;
                var businessActivityValue = insert.Parameters.Add("BUSINESS_ACTIVITY", NpgsqlDbType.Varchar);
                businessActivityValue.Value = shishaSale ? "shisha" : DBNull.Value;
                var operationValue = insert.Parameters.Add("TYPE_OP", NpgsqlDbType.Integer);
                operationValue.Value = paymentKind;
                // The stored discount is the sum of the line discounts plus the invoice discount.
                insert.Parameters.Add("DISCOUNT", NpgsqlDbType.Numeric).Value = Math.Round(request.Lines.Sum(x => x.RequestedDiscount) + requestedDiscount, 2, MidpointRounding.AwayFromZero);
                insert.Parameters.Add("US_NO", NpgsqlDbType.Bigint).Value = request.UserNo;
                // For cash, CASH holds the full total and PAYCASH/PAY_REAL the cash share. For
                // credit they hold 0 and the deposit.
                insert.Parameters.Add("CASH", NpgsqlDbType.Numeric).Value = request.PaymentType == SalePaymentType.Cash ? rawAmount : 0m;
                insert.Parameters.Add("PAYCASH", NpgsqlDbType.Numeric).Value = request.PaymentType == SalePaymentType.Cash ? cashCredit : request.TailoringDeposit;
                insert.Parameters.Add("PAY_REAL", NpgsqlDbType.Numeric).Value = request.PaymentType == SalePaymentType.Cash ? cashCredit : request.TailoringDeposit;
                insert.Parameters.Add("NETWORK", NpgsqlDbType.Numeric).Value = networkAmount;
                var cardType = insert.Parameters.Add("TYPE_CARD", NpgsqlDbType.Bigint);
                cardType.Value = request.NetworkTypeNo is null ? DBNull.Value : request.NetworkTypeNo.Value;
                insert.Parameters.Add("P_NO", NpgsqlDbType.Varchar).Value = invoiceNo;
                insert.Parameters.Add("F_POX", NpgsqlDbType.Bigint).Value = pointOfSaleNo;
                var mobileValue = insert.Parameters.Add("MOBILNO", NpgsqlDbType.Varchar); mobileValue.Value = string.IsNullOrWhiteSpace(mobile) ? DBNull.Value : mobile;
                var taxNumberValue = insert.Parameters.Add("VATID", NpgsqlDbType.Varchar); taxNumberValue.Value = string.IsNullOrWhiteSpace(taxNumber) ? DBNull.Value : taxNumber;
                insert.Parameters.Add("AMOUNT", NpgsqlDbType.Numeric).Value = amount;
                insert.Parameters.Add("TAX", NpgsqlDbType.Numeric).Value = taxAmount;
                insert.Parameters.Add("TYPE_SALE", NpgsqlDbType.Integer).Value = request.Mode == SaleMode.Retail ? 1 : 2;
                insert.Parameters.Add("UUIDSERIAL", NpgsqlDbType.Varchar).Value = uuid;
                insert.Parameters.Add("SERIALSALE", NpgsqlDbType.Bigint).Value = serialNo;
                insert.Parameters.Add("QRDECODE", NpgsqlDbType.Varchar).Value = qrDecode;
                insert.Parameters.Add("ORDER_NO", NpgsqlDbType.Bigint).Value = restaurantOrderNo.HasValue ? restaurantOrderNo.Value : DBNull.Value;
                insert.Parameters.Add("ORDER_TYPE", NpgsqlDbType.Varchar).Value = normalizedOrderType ?? (object)DBNull.Value;
                // Notes are trimmed and cut to 500 characters.
                insert.Parameters.Add("NOTES", NpgsqlDbType.Varchar).Value = string.IsNullOrWhiteSpace(request.Notes) ? DBNull.Value : request.Notes.Trim()[..Math.Min(request.Notes.Trim().Length, 500)];
                insert.Parameters.Add("T_NO", NpgsqlDbType.Bigint).Value = request.CustomerNo is null ? DBNull.Value : request.CustomerNo.Value;
                insert.Parameters.Add("CUST_NAME", NpgsqlDbType.Varchar).Value = customerName;
                await insert.ExecuteNonQueryAsync(cancellationToken);
            }
            if(jewelrySale)
            {
                await using(var jewelryOption=connection.CreateCommand())
                {
                    jewelryOption.Transaction=transaction;
                    jewelryOption.CommandText="INSERT INTO pritezo.jewelry_sale_invoice_options(sale_no,show_extra_details) VALUES(:F,:S)";
                    jewelryOption.Parameters.Add("F",NpgsqlDbType.Bigint).Value=saleNo;
                    // Extra details are shown unless the request says otherwise.
                    jewelryOption.Parameters.Add("S",NpgsqlDbType.Boolean).Value=request.JewelryShowExtraDetails??true;
                    await jewelryOption.ExecuteNonQueryAsync(cancellationToken);
                }
                // Keep the existing header fields as the operational customer snapshot and
                // retain the secondary IDs for cash consumers. Credit customers remain the
                // authoritative TYPE_ACCOUNT reference through FWATIR_SALE.T_NO.
                await using(var jewelryConsumer=connection.CreateCommand())
                {
                    jewelryConsumer.Transaction=transaction;
                    jewelryConsumer.CommandText="INSERT INTO JEWELRY_SALE_CONSUMERS(SALE_NO,CONSUMER_NAME,NATIONALITY,IDENTITY_TYPE,IDENTITY_NUMBER,ADDRESS) VALUES(:F,:N,:NA,:IT,:IN,:A)";
                    jewelryConsumer.Parameters.Add("F",NpgsqlDbType.Bigint).Value=saleNo;
                    // A walk-in buyer is stored under the consumer name, and an account customer
                    // under the account name.
                    jewelryConsumer.Parameters.Add("N",NpgsqlDbType.Varchar).Value=request.CustomerNo is null
                        ? (string.IsNullOrWhiteSpace(request.ConsumerName)?DBNull.Value:request.ConsumerName.Trim())
                        : customerName;
                    jewelryConsumer.Parameters.Add("NA",NpgsqlDbType.Varchar).Value=string.IsNullOrWhiteSpace(request.ConsumerNationality)?DBNull.Value:request.ConsumerNationality.Trim();
                    jewelryConsumer.Parameters.Add("IT",NpgsqlDbType.Varchar).Value=string.IsNullOrWhiteSpace(request.ConsumerIdentityType)?DBNull.Value:request.ConsumerIdentityType.Trim();
                    jewelryConsumer.Parameters.Add("IN",NpgsqlDbType.Varchar).Value=string.IsNullOrWhiteSpace(request.ConsumerIdentityNumber)?DBNull.Value:request.ConsumerIdentityNumber.Trim();
                    jewelryConsumer.Parameters.Add("A",NpgsqlDbType.Varchar).Value=string.IsNullOrWhiteSpace(request.ConsumerAddress)?DBNull.Value:request.ConsumerAddress.Trim();
                    await jewelryConsumer.ExecuteNonQueryAsync(cancellationToken);
                }
            }

            // Lines are numbered from 1 in request order. The same number keys the jewelry,
            // tailoring and salon rows for that line.
            for (var index = 0; index < priced.Count; index++)
            {
                var pricedLine = priced[index];
                var line = pricedLine.Line;
                await using var detail = connection.CreateCommand();
                detail.Transaction = transaction;
                detail.CommandText = "INSERT INTO TAFASIL_SALE(FS_NO,IT_NO,IT_NAME,TOTAL,COST_BEFOR,M,T_COST,P_COST,BARCODE,ACT_NO,TEX,TEXPERCENT,DISCOUNT_LINE,ADAD,TXT,SERIALSALE,TOBACCO_FEE) VALUES(:F,:I,:N,:Q,:P,:M,:L,:C,:B,:A,:T,:TP,:D,:ADAD,:TXT,:SERIALSALE,:TOBACCO_FEE)";
                detail.Parameters.Add("F", NpgsqlDbType.Bigint).Value = saleNo;
                detail.Parameters.Add("I", NpgsqlDbType.Bigint).Value = line.ItemNo;
                detail.Parameters.Add("N", NpgsqlDbType.Varchar).Value = pricedLine.Name;
                var quantity = LineQuantity(pricedLine);
                // TOTAL holds the quantity in base units. P_COST-side pricing stores the tax-free
                // price per base unit: for example, 69.00 over a pack of 6 gives 11.5000, and at
                // 15% tax that becomes 10.0000. A pack count of 0 gives 0. ADAD keeps the sold
                // quantity, and TXT the inclusive price per sold unit.
                var baseQuantity = Math.Round(quantity * pricedLine.UnitFactor, 6, MidpointRounding.AwayFromZero);
                var lineTotal = LineTotal(pricedLine);
                var unitNet = decimal.Compare(pricedLine.UnitFactor, 0m) == 0 ? 0m : Math.Round(pricedLine.Price / pricedLine.UnitFactor, 4, MidpointRounding.AwayFromZero);
                var noTaxUnitNet = decimal.Compare(pricedLine.TaxPercent, 0m) == 0 ? unitNet : Math.Round(unitNet * 100 / (100 + pricedLine.TaxPercent), 4, MidpointRounding.AwayFromZero);
                detail.Parameters.Add("Q", NpgsqlDbType.Numeric).Value = baseQuantity;
                detail.Parameters.Add("P", NpgsqlDbType.Numeric).Value = noTaxUnitNet;
                detail.Parameters.Add("M", NpgsqlDbType.Integer).Value = index + 1;
                detail.Parameters.Add("L", NpgsqlDbType.Numeric).Value = pricedLine.Cost;
                detail.Parameters.Add("C", NpgsqlDbType.Numeric).Value = pricedLine.Cost;
                detail.Parameters.Add("B", NpgsqlDbType.Varchar).Value = line.Barcode;
                detail.Parameters.Add("A", NpgsqlDbType.Bigint).Value = userActivityNo;
                detail.Parameters.Add("T", NpgsqlDbType.Numeric).Value = DBNull.Value;
                detail.Parameters.Add("TP", NpgsqlDbType.Numeric).Value = pricedLine.TaxPercent;
                detail.Parameters.Add("D", NpgsqlDbType.Numeric).Value = line.RequestedDiscount;
                detail.Parameters.Add("ADAD", NpgsqlDbType.Numeric).Value = quantity;
                detail.Parameters.Add("TOBACCO_FEE", NpgsqlDbType.Numeric).Value = pricedLine.TobaccoFee;
                detail.Parameters.Add("TXT", NpgsqlDbType.Numeric).Value = pricedLine.Price;
                detail.Parameters.Add("SERIALSALE", NpgsqlDbType.Bigint).Value = serialNo;
                await detail.ExecuteNonQueryAsync(cancellationToken);

                if (jewelrySale)
                {
                    await using var jewelryLine = connection.CreateCommand();
                    jewelryLine.Transaction = transaction;
                    jewelryLine.CommandText = """
                        INSERT INTO JEWELRY_SALE_LINES
                          (SALE_NO,LINE_NO,KARAT,PIECES,WEIGHT_GRAMS,INCLUSIVE_TOTAL,METAL_TYPE,ITEM_CONDITION,MAKER_MARK,
                           OTHER_WEIGHT_GRAMS,STONE_NAME,STONE_KIND,STONE_WEIGHT_CARATS,STONE_COLOR,STONE_CUT,
                           STONE_CLARITY,STONE_DEFECTS,STONE_CERTIFICATE,STONE_WEIGHT_GRAMS)
                        VALUES(:F,:L,:K,:P,:W,:T,:MT,:IC,:MM,:OW,:SN,:SK,:SW,:SC,:SCT,:SCL,:SD,:SCR,:SG)
                        """;
                    jewelryLine.Parameters.Add("F",NpgsqlDbType.Bigint).Value=saleNo;
                    jewelryLine.Parameters.Add("L",NpgsqlDbType.Integer).Value=index+1;
                    jewelryLine.Parameters.Add("K",NpgsqlDbType.Integer).Value=line.JewelryKarat!.Value;
                    jewelryLine.Parameters.Add("P",NpgsqlDbType.Integer).Value=line.JewelryPieces!.Value;
                    jewelryLine.Parameters.Add("W",NpgsqlDbType.Numeric).Value=line.JewelryWeightGrams!.Value;
                    jewelryLine.Parameters.Add("T",NpgsqlDbType.Numeric).Value=line.JewelryInclusiveTotal!.Value;
                    jewelryLine.Parameters.Add("MT",NpgsqlDbType.Varchar).Value=line.JewelryMetalType?.Trim()??(object)DBNull.Value;
                    jewelryLine.Parameters.Add("IC",NpgsqlDbType.Varchar).Value=line.JewelryCondition?.Trim()??(object)DBNull.Value;
                    jewelryLine.Parameters.Add("MM",NpgsqlDbType.Varchar).Value=line.JewelryMakerMark?.Trim()??(object)DBNull.Value;
                    jewelryLine.Parameters.Add("OW",NpgsqlDbType.Numeric).Value=(object?)line.JewelryOtherWeightGrams ?? DBNull.Value;
                    jewelryLine.Parameters.Add("SN",NpgsqlDbType.Varchar).Value=line.JewelryStoneName?.Trim()??(object)DBNull.Value;
                    jewelryLine.Parameters.Add("SK",NpgsqlDbType.Varchar).Value=line.JewelryStoneKind?.Trim()??(object)DBNull.Value;
                    jewelryLine.Parameters.Add("SW",NpgsqlDbType.Numeric).Value=(object?)line.JewelryStoneWeightCarats ?? DBNull.Value;
                    jewelryLine.Parameters.Add("SG",NpgsqlDbType.Numeric).Value=(object?)line.JewelryStoneWeightGrams ?? DBNull.Value;
                    jewelryLine.Parameters.Add("SC",NpgsqlDbType.Varchar).Value=line.JewelryStoneColor?.Trim()??(object)DBNull.Value;
                    jewelryLine.Parameters.Add("SCT",NpgsqlDbType.Varchar).Value=line.JewelryStoneCut?.Trim()??(object)DBNull.Value;
                    jewelryLine.Parameters.Add("SCL",NpgsqlDbType.Varchar).Value=line.JewelryStoneClarity?.Trim()??(object)DBNull.Value;
                    jewelryLine.Parameters.Add("SD",NpgsqlDbType.Varchar).Value=line.JewelryStoneDefects?.Trim()??(object)DBNull.Value;
                    jewelryLine.Parameters.Add("SCR",NpgsqlDbType.Varchar).Value=line.JewelryStoneCertificate?.Trim()??(object)DBNull.Value;
                    await jewelryLine.ExecuteNonQueryAsync(cancellationToken);
                }
                if(tailoringSale && line.Tailoring is { } tailoringLine)
                {
                    if(tailoringLine.PersonNo is long tailoringPersonNo)
                    {
                        await using(var tailoringPersonCheck=connection.CreateCommand())
                        {
                            tailoringPersonCheck.Transaction=transaction;
                            // The saved person must belong to this sale's customer. CustomerNo was
                            // already required for any line that names a person.
                            tailoringPersonCheck.CommandText="SELECT COUNT(*) FROM pritezo.tailoring_people WHERE person_no=:P AND customer_no=:C";
                            tailoringPersonCheck.Parameters.Add("P",NpgsqlDbType.Bigint).Value=tailoringPersonNo;
                            tailoringPersonCheck.Parameters.Add("C",NpgsqlDbType.Bigint).Value=request.CustomerNo!.Value;
                            if(Convert.ToInt64(await tailoringPersonCheck.ExecuteScalarAsync(cancellationToken))==0)
                                throw new InvalidOperationException("TAILORING_PERSON_NOT_FOUND");
                        }
                    }
                    await using var tailoringDetail=connection.CreateCommand();
                    tailoringDetail.Transaction=transaction;
                    // The current field definitions are copied into the line as JSON, ordered by
                    // sort order and then key, or as an empty array when there are none. Later
                    // edits to the field list therefore leave saved lines unchanged.
                    tailoringDetail.CommandText="""
                        INSERT INTO pritezo.tailoring_sale_lines
                          (sale_no,line_no,person_no,person_name,measurement_unit,measurements,specifications,field_definitions)
                        VALUES(:S,:L,:P,:N,:U,:M,:D,
                          (SELECT COALESCE(jsonb_agg(jsonb_build_object(
                            'fieldKey',field_key,'labelAr',label_ar,'labelEn',label_en,
                            'section',section,'valueType',value_type,'unitLabel',unit_label,
                            'options',options,'sortOrder',sort_order,'active',active)
                            ORDER BY sort_order,field_key),'[]'::jsonb)
                           FROM pritezo.tailoring_fields))
                        """;
                    tailoringDetail.Parameters.Add("S",NpgsqlDbType.Bigint).Value=saleNo;
                    tailoringDetail.Parameters.Add("L",NpgsqlDbType.Integer).Value=index+1;
                    tailoringDetail.Parameters.Add("P",NpgsqlDbType.Bigint).Value=(object?)tailoringLine.PersonNo??DBNull.Value;
                    tailoringDetail.Parameters.Add("N",NpgsqlDbType.Varchar).Value=tailoringLine.PersonName?.Trim()??(object)DBNull.Value;
                    tailoringDetail.Parameters.Add("U",NpgsqlDbType.Varchar).Value=tailoringLine.MeasurementUnit;
                    tailoringDetail.Parameters.Add("M",NpgsqlDbType.Jsonb).Value=JsonSerializer.Serialize(tailoringLine.Measurements);
                    tailoringDetail.Parameters.Add("D",NpgsqlDbType.Jsonb).Value=JsonSerializer.Serialize(tailoringLine.Specifications??new Dictionary<string,string>());
                    await tailoringDetail.ExecuteNonQueryAsync(cancellationToken);
                }

                if (line.TechnicianNo is long technicianNo)
                {
                    await using var serviceTask = connection.CreateCommand();
                    serviceTask.Transaction = transaction;
                    // The insert happens only when the technician exists and is active. A repeated
                    // sale and line updates the existing task. Zero affected rows means the
                    // technician check failed, and the throw rolls back the whole sale.
                    serviceTask.CommandText = "INSERT INTO SALON_SERVICE_TASKS(SALE_NO,INVOICE_NO,LINE_NO,ITEM_NO,SERVICE_NAME,QUANTITY,LINE_TOTAL,TECHNICIAN_NO) SELECT :F,:P,:L,:I,:N,:Q,:V,:T WHERE EXISTS(SELECT 1 FROM SALON_TECHNICIANS WHERE TECHNICIAN_NO=:T AND ACTIVE=1) ON CONFLICT(SALE_NO,LINE_NO) DO UPDATE SET TECHNICIAN_NO=EXCLUDED.TECHNICIAN_NO,SERVICE_NAME=EXCLUDED.SERVICE_NAME,QUANTITY=EXCLUDED.QUANTITY,LINE_TOTAL=EXCLUDED.LINE_TOTAL";
                    serviceTask.Parameters.Add("F", NpgsqlDbType.Bigint).Value = saleNo;
                    serviceTask.Parameters.Add("P", NpgsqlDbType.Varchar).Value = invoiceNo;
                    serviceTask.Parameters.Add("L", NpgsqlDbType.Integer).Value = index + 1;
                    serviceTask.Parameters.Add("I", NpgsqlDbType.Bigint).Value = line.ItemNo;
                    serviceTask.Parameters.Add("N", NpgsqlDbType.Varchar).Value = pricedLine.Name;
                    serviceTask.Parameters.Add("Q", NpgsqlDbType.Numeric).Value = quantity;
                    serviceTask.Parameters.Add("V", NpgsqlDbType.Numeric).Value = lineTotal;
                    serviceTask.Parameters.Add("T", NpgsqlDbType.Bigint).Value = technicianNo;
                    var taskAffected = await serviceTask.ExecuteNonQueryAsync(cancellationToken);
                    if (taskAffected == 0) throw new InvalidOperationException("SALON_TECHNICIAN_NOT_FOUND");
                }
            }
            if (postsAccountingEntry)
                await VerifySalesAccountingEntryAsync(connection, transaction, saleNo, cancellationToken);

            if (discountManagerNo is not null)
            {
                await using var linkAudit = connection.CreateCommand();
                linkAudit.Transaction = transaction;
                // Only an audit row not yet linked receives this sale number.
                linkAudit.CommandText = "UPDATE public.pritezo_discount_approval_audit SET sale_no=:F WHERE request_id=:R AND sale_no IS NULL";
                linkAudit.Parameters.Add("F", NpgsqlDbType.Bigint).Value = saleNo;
                linkAudit.Parameters.Add("R", NpgsqlDbType.Varchar).Value = uuid;
                await linkAudit.ExecuteNonQueryAsync(cancellationToken);
            }

            if (tailoringSale)
            {
                await using var order = connection.CreateCommand();
                order.Transaction = transaction;
                // Every tailoring sale gets an order row, with a null delivery date when none was
                // given.
                order.CommandText = "INSERT INTO pritezo.tailoring_sale_orders(sale_no,delivery_date,deposit_amount) VALUES(:S,:D,:P)";
                order.Parameters.Add("S", NpgsqlDbType.Bigint).Value = saleNo;
                order.Parameters.Add("D", NpgsqlDbType.Date).Value = request.TailoringDeliveryDate is { } orderDeliveryDate ? orderDeliveryDate.Date : DBNull.Value;
                order.Parameters.Add("P", NpgsqlDbType.Numeric).Value = request.TailoringDeposit;
                await order.ExecuteNonQueryAsync(cancellationToken);
            }
            // Invoice validation, queueing, the pharmacy commit and draft completion all share the
            // transaction, so a failure in any of them undoes the sale.
            await ValidateZatcaInvoiceBeforeCommitAsync(connection, transaction, saleNo, cancellationToken);
            await EnqueueZatcaInvoiceAsync(connection, transaction, saleNo, cancellationToken);
            if (pharmacySale) await PharmacyService.CommitSale(connection, transaction, request, pointOfSaleNo, saleNo, cancellationToken);
            if (request.HeldDraftId is { } completedDraftId)
            {
                await HeldSalesService.Complete(connection, transaction, completedDraftId, saleNo, cancellationToken);
            }
            await transaction.CommitAsync(cancellationToken);
            return new SalePostResponse(saleNo, invoiceNo, amount, taxAmount,
                rawAmount, null, restaurantOrderNo, normalizedOrderType);
        }
        catch
        {
            // Rollback runs before rethrowing, so none of the checks or writes above remain.
            await transaction.RollbackAsync(cancellationToken);
            throw;
        }
    }
}
