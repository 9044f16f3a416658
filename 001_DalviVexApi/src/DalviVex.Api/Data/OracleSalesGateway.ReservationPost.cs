/*
 * Posts a stock reservation as a type-9 sale header with its detail rows, all inside one
 * read-committed PostgreSQL transaction. PostReservationAsync first reads the user's account,
 * warehouse and flags. If the request GUID was already posted, it returns the earlier result.
 * Otherwise it prices each line from the item and barcode tables and, unless the warehouse's
 * SALE_NO_SUPPLY is 1, checks stock per item. It then locks the sale table to take document
 * numbers, inserts the header and details, and optionally writes and verifies an accounting entry
 * through the class's shared helpers before committing. Any exception rolls everything back and is
 * rethrown.
 */
using System.Data;
using System.Data.Common;
using Npgsql;
using NpgsqlTypes;
using DalviVex.Api.Contracts;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway : IOracleSalesGateway
{
    public async Task<ReservationPostResponse> PostReservationAsync(ReservationDraftRequest request, CancellationToken cancellationToken)
    {
        // The connection belongs to this call alone. Every command below is bound to the one
        // transaction, so all reads and writes commit or roll back together.
        await using var connection = new NpgsqlConnection(_connectionString);
        await connection.OpenAsync(cancellationToken);
        await using var transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted);
        try
        {
            long userNo;
            long accountsControlMode;
            long reservationWarehouseNo;
            bool createAccountingEntries;
            bool allowPriceAdjustment;
            NpgsqlCommand command = connection.CreateCommand();
            await using (command)
            {
                command.Transaction = transaction;
                // Only an unlocked, undeleted user yields a row. The defaults are account 1,
                // warehouse 0 and price change 0. The LEFT JOIN keeps the user when no warehouse
                // row exists, which leaves both warehouse flags at 0.
                command.CommandText = "SELECT COALESCE(U.ACT_NO,1),COALESCE(U.F_POX,0),COALESCE(U.ALLOWCHANGEPRICE,0),COALESCE(P.SALE_NO_SUPPLY,0),COALESCE(P.GRANT_KAID,0) FROM USERS U LEFT JOIN POX P ON P.P_NO=U.F_POX WHERE U.US_NO=:U AND COALESCE(U.US_LOCK,0)=0 AND COALESCE(U.US_DELETE,0)=0";
                command.Parameters.Add("U", NpgsqlDbType.Bigint).Value = request.UserNo;
                await using var reader = await command.ExecuteReaderAsync(CommandBehavior.SingleRow, cancellationToken);
                if (!await reader.ReadAsync(cancellationToken)) throw new InvalidOperationException("ACTIVE_USER_NOT_FOUND");
                userNo = Convert.ToInt64(reader.GetValue(0).ToString());
                reservationWarehouseNo = Convert.ToInt64(reader.GetValue(1).ToString());
                // Only an exact 1 turns price override or accounting entries on; any other value
                // counts as off.
                allowPriceAdjustment = Convert.ToInt64(reader.GetValue(2).ToString()) == 1L;
                accountsControlMode = Convert.ToInt64(reader.GetValue(3).ToString());
                createAccountingEntries = Convert.ToInt64(reader.GetValue(4).ToString()) == 1L;
            }
            // Warehouse 0 is the COALESCE default for no assigned warehouse. Warehouse 4 is the
            // fixed target warehouse written into the header below, so source and target would
            // coincide.
            if (reservationWarehouseNo is 0 or 4)
            {
                throw new InvalidOperationException("INVALID_RESERVATION_WAREHOUSE");
            }

            // A GUID request id is normalised to lowercase hyphenated form so a repeated post
            // matches the stored UUIDSERIAL. Any other id gets a fresh random GUID, so only GUID
            // ids can be recognised as repeats.
            var saleUuid = Guid.TryParse(request.RequestId, out var requestGuid)
                ? requestGuid.ToString("D")
                : Guid.NewGuid().ToString("D");

            command = connection.CreateCommand();
            await using (var existingCommand = command)
            {
                command.Transaction = transaction;
                // If a type-9 sale already carries this UUID, the reservation was posted before
                // and is answered from the stored row.
                command.CommandText = "SELECT FS_NO,COALESCE(TW_NO,0) FROM FWATIR_SALE WHERE UUIDSERIAL=:R AND TYPE_OP=9 LIMIT 1";
                command.Parameters.Add("R", NpgsqlDbType.Varchar).Value = saleUuid;
                await using var reader = await command.ExecuteReaderAsync(CommandBehavior.SingleRow, cancellationToken);
                if (await reader.ReadAsync(cancellationToken))
                {
                    var returnedFs = Convert.ToInt64(reader.GetValue(0).ToString());
                    var returnedTw = Convert.ToInt64(reader.GetValue(1).ToString());
                    // The reader must be closed before another command can run on the same
                    // connection.
                    await reader.CloseAsync();
                    await using var setNumberCommand = connection.CreateCommand();
                    {
                        setNumberCommand.Transaction = transaction;
                        // Checks whether the earlier sale already has a linked accounting record
                        // marked as transferred (STATE_TRANFER 1).
                        setNumberCommand.CommandText = "SELECT COUNT(*) FROM PARENT_KAID WHERE REF_KAID_NO=2 AND REF_NO=:F AND COALESCE(STATE_TRANFER,0)=1";
                        setNumberCommand.Parameters.Add("F", NpgsqlDbType.Bigint).Value = returnedFs;
                        var countValue = await setNumberCommand.ExecuteScalarAsync(cancellationToken);
                        var hasSetting = Convert.ToInt32(countValue?.ToString() ?? "0") > 0;
                        // The repeat answer echoes the stored numbers with zero totals and the
                        // user's current warehouse. Nothing has been written yet, so leaving
                        // without a commit discards only reads.
                        return new ReservationPostResponse(
                            returnedFs,
                            returnedTw,
                            decimal.Zero,
                            decimal.Zero,
                            decimal.Zero,
                            reservationWarehouseNo,
                            4L,
                            null,
                            hasSetting,
                            false,
                            0);
                    }
                }
            }

            // UnitPrice is the VAT-inclusive price of one barcode unit. UnitFactor is the number
            // of base units per barcode unit, taken from BAR_ITEMS.TOTAL.
            var reservationLines = new List<(ReservationLineRequest Line, string Name, decimal UnitPrice, decimal Cost, decimal ItemVatPercent, decimal UnitFactor)>();
            foreach (var line in request.Lines)
            {
                command = connection.CreateCommand();
                await using (var itemCommand = command)
                {
                    command.Transaction = transaction;
                    // Price per barcode unit is PRICE_LOW, else PRICE_1, times the unit count,
                    // grossed up by item VAT only when DEFAULT_VAT has a positive entry, then
                    // rounded to 2 places. Example: price 10, TOTAL 6, VAT 15 gives 10*6*115/100 =
                    // 69.00. The barcode match ignores case.
                    command.CommandText = "SELECT I.IT_NAME,ROUND(COALESCE(B.PRICE_LOW,COALESCE(B.PRICE_1,0))*COALESCE(B.TOTAL,1)*(100+CASE WHEN COALESCE((SELECT MAX(DEF) FROM DEFAULT_VAT),0)>0 THEN COALESCE(I.TEXPERCENT,0) ELSE 0 END)/100,2),COALESCE(I.T_COST,0),CASE WHEN COALESCE((SELECT MAX(DEF) FROM DEFAULT_VAT),0)>0 THEN COALESCE(I.TEXPERCENT,0) ELSE 0 END,COALESCE(B.TOTAL,1),COALESCE(I.DISABLE_EDIT,0) FROM ITEMS I JOIN BAR_ITEMS B ON B.IT_NO=I.IT_NO WHERE I.IT_NO=:I AND UPPER(B.BAR_NO)=UPPER(:B) AND COALESCE(I.STATEADDED,1)=1";
                    command.Parameters.Add("I", NpgsqlDbType.Bigint).Value = line.ItemNo;
                    command.Parameters.Add("B", NpgsqlDbType.Varchar).Value = line.Barcode;
                    command.Parameters.Add("A", NpgsqlDbType.Bigint).Value = userNo;
                    await using var itemReader = await command.ExecuteReaderAsync(CommandBehavior.SingleRow, cancellationToken);
                    // An unknown item, a barcode that does not belong to the item, or an item
                    // whose STATEADDED is not 1 aborts the whole post through the rollback below.
                    if (!await itemReader.ReadAsync(cancellationToken)) throw new InvalidOperationException($"ITEM_NOT_FOUND:{line.ItemNo}");
                    var basePrice = Convert.ToDecimal(itemReader.GetValue(1).ToString());
                    var disableEdit = Convert.ToInt64(itemReader.GetValue(5).ToString()) != 0L;
                    // The requested price is used only when the user may change prices, the item
                    // is not edit-locked and the request gives a positive price. Example: a
                    // request of 65 gives 65.00, while a request of 0 or null keeps the catalogue
                    // 69.00.
                    var lineUnitPrice = allowPriceAdjustment && !disableEdit && line.RequestedUnitPrice is > 0
                        ? line.RequestedUnitPrice.Value
                        : basePrice;
                    reservationLines.Add((
                        line,
                        itemReader.GetString(0),
                        Math.Round(lineUnitPrice, 2, MidpointRounding.AwayFromZero),
                        Convert.ToDecimal(itemReader.GetValue(2).ToString()),
                        Convert.ToDecimal(itemReader.GetValue(3).ToString()),
                        Convert.ToDecimal(itemReader.GetValue(4).ToString())));
                }
            }

            if (accountsControlMode != 1L)
            {
                // Grouping by item checks several barcodes of one item against a single stock
                // figure.
                foreach (var grouped in reservationLines.GroupBy(x => x.Line.ItemNo))
                {
                    command = connection.CreateCommand();
                    await using (var typeCommand = command)
                    {
                        command.Transaction = transaction;
                        command.CommandText = "SELECT COALESCE(MAX(T.T_TYPE),0) FROM ITEMS I LEFT JOIN TASNIF T ON T.TA_NO=I.TA_NO WHERE I.IT_NO=:I";
                        command.Parameters.Add("I", NpgsqlDbType.Bigint).Value = grouped.Key;
                        var value = await command.ExecuteScalarAsync(cancellationToken);
                        // Items whose category T_TYPE is non-zero skip the stock check. An item
                        // with no category gets 0 from COALESCE and is checked.
                        if (Convert.ToInt64(value?.ToString()) != 0L) continue;
                    }

                    // Demand is counted in base units: each quantity is rounded to 2 places and
                    // multiplied by its factor. Example: 2 boxes of 6 plus 3 singles need 15.
                    var requiredBase = grouped.Sum(x => Math.Round(x.Line.Quantity, 2) * x.UnitFactor);
                    var available = await ReadCurrentStockAsync(connection, transaction, grouped.Key, reservationWarehouseNo, cancellationToken);
                    if (available < requiredBase) throw new InvalidOperationException($"INSUFFICIENT_STOCK:{grouped.Key}:{available}:{requiredBase}");
                }
            }

            // netTotal holds the gross sum at 2 places and totalNetTax the net sum at 4 places.
            // Tax is their exact difference, so the header amounts always add back to the gross.
            var netTotal = Math.Round(reservationLines.Sum(ReservationLineGross), 2);
            var totalNetTax = Math.Round(reservationLines.Sum(ReservationLineNet), 4);
            var totalTax = Math.Round(netTotal - totalNetTax, 4);
            // Cost is per base unit, so it is multiplied by the base-unit quantity of each line.
            var totalCost = Math.Round(reservationLines.Sum(x => x.Cost * Math.Round(x.Line.Quantity, 2) * x.UnitFactor), 4);

            long fsNo;
            long invoiceNo;
            command = connection.CreateCommand();
            await using (var sequenceCommand = command)
            {
                command.Transaction = transaction;
                // SHARE ROW EXCLUSIVE conflicts with itself and with inserts, so until commit no
                // other session can take this lock or insert a sale. Two reservations therefore
                // cannot read the same MAX(TW_NO).
                command.CommandText = "LOCK TABLE FWATIR_SALE IN SHARE ROW EXCLUSIVE MODE";
                await command.ExecuteNonQueryAsync(cancellationToken);
                // FS_NO comes from the sequence. The reservation number is one past the highest
                // type-9 TW_NO so far, so the first one gets 1.
                command.CommandText = "SELECT nextval('fwatir_sale_fs_no'),COALESCE((SELECT MAX(TW_NO) FROM FWATIR_SALE WHERE TYPE_OP=9),0)+1 FROM DUAL";
                await using var sequenceReader = await command.ExecuteReaderAsync(CommandBehavior.SingleRow, cancellationToken);
                await sequenceReader.ReadAsync(cancellationToken);
                fsNo = Convert.ToInt64(sequenceReader.GetValue(0).ToString());
                invoiceNo = Convert.ToInt64(sequenceReader.GetValue(1).ToString());
            }

            command = connection.CreateCommand();
            await using (var insertCommand = command)
            {
                command.Transaction = transaction;
                // The header is written with TYPE_OP 9, F_DELETE 1, P_NO 10, target warehouse 4
                // and CONFIRM 1. :U fills both USER_NO and US_NO, while ACT_NO takes the account
                // read from USERS. AMOUNT gets the net sum and NETTAX the tax difference.
                command.CommandText = "INSERT INTO FWATIR_SALE(FS_NO,FS_DATE,TYPE_OP,TIME,USER_NO,F_DELETE,P_NO,TW_NO,US_NO,F_POX,T_POX,ACT_NO,UUIDSERIAL,FS_DATETIME,CONFIRM,NOTES,AMOUNT,NETTAX) VALUES(:F,TRUNC(CURRENT_TIMESTAMP),9,TO_CHAR(CURRENT_TIMESTAMP,'HH24:MI:SS'),:U,1,10,:TW,:U,:FP,:TP,:A,:R,CURRENT_TIMESTAMP,1,'حجز كميات',:AMOUNT,:NETTAX)";
                command.Parameters.Add("F", NpgsqlDbType.Bigint).Value = fsNo;
                command.Parameters.Add("U", NpgsqlDbType.Bigint).Value = request.UserNo;
                command.Parameters.Add("TW", NpgsqlDbType.Bigint).Value = invoiceNo;
                command.Parameters.Add("FP", NpgsqlDbType.Bigint).Value = reservationWarehouseNo;
                command.Parameters.Add("TP", NpgsqlDbType.Bigint).Value = 4L;
                command.Parameters.Add("A", NpgsqlDbType.Bigint).Value = userNo;
                command.Parameters.Add("R", NpgsqlDbType.Varchar).Value = saleUuid;
                command.Parameters.Add("AMOUNT", NpgsqlDbType.Numeric).Value = totalNetTax;
                command.Parameters.Add("NETTAX", NpgsqlDbType.Numeric).Value = totalTax;
                await command.ExecuteNonQueryAsync(cancellationToken);
            }

            for (var index = 0; index < reservationLines.Count; index++)
            {
                var line = reservationLines[index];
                var quantity = Math.Round(line.Line.Quantity, 2);
                // TOTAL stores the quantity in base units at 6 places, and ADAD stores the
                // quantity in the barcode's own unit.
                var total = Math.Round(quantity * line.UnitFactor, 6);
                // Dividing by the factor gives a VAT-inclusive base-unit price, and the next step
                // strips the VAT. Example: 69.00 / 6 = 11.50, then 11.50*100/115 = 10.00. A zero
                // factor gives a price of 0 instead of dividing by zero.
                var priceBeforeTax = line.UnitFactor == decimal.Zero
                    ? decimal.Zero
                    : line.UnitPrice / line.UnitFactor;
                var unitNoTax = line.ItemVatPercent == decimal.Zero
                    ? priceBeforeTax
                    : priceBeforeTax * 100 / (100 + line.ItemVatPercent);

                command = connection.CreateCommand();
                await using (var detailCommand = command)
                {
                    command.Transaction = transaction;
                    command.CommandText = "INSERT INTO TAFASIL_SALE(FS_NO,IT_NO,IT_NAME,TOTAL,COST_BEFOR,M,T_COST,BARCODE,ACT_NO,TEXPERCENT,ADAD) VALUES(:F,:I,:N,:Q,:P,:M,:C,:B,:A,:TP,:ADAD)";
                    command.Parameters.Add("F", NpgsqlDbType.Bigint).Value = fsNo;
                    command.Parameters.Add("I", NpgsqlDbType.Bigint).Value = line.Line.ItemNo;
                    command.Parameters.Add("N", NpgsqlDbType.Varchar).Value = line.Name;
                    command.Parameters.Add("Q", NpgsqlDbType.Numeric).Value = total;
                    command.Parameters.Add("P", NpgsqlDbType.Numeric).Value = Math.Round(unitNoTax, 4);
                    // Line numbers start at 1 and follow the order of the request.
                    command.Parameters.Add("M", NpgsqlDbType.Integer).Value = index + 1;
                    command.Parameters.Add("C", NpgsqlDbType.Numeric).Value = line.Cost;
                    command.Parameters.Add("B", NpgsqlDbType.Varchar).Value = line.Line.Barcode;
                    command.Parameters.Add("A", NpgsqlDbType.Bigint).Value = userNo;
                    command.Parameters.Add("TP", NpgsqlDbType.Numeric).Value = line.ItemVatPercent;
                    command.Parameters.Add("ADAD", NpgsqlDbType.Numeric).Value = quantity;
                    await command.ExecuteNonQueryAsync(cancellationToken);
                }
            }

            // The draft request carries only the request id, device, user, wholesale mode and cash
            // payment, with no lines. The totals reach the accounting helper as separate
            // arguments.
            if (createAccountingEntries)
            {
                var reservationRequest = new SaleDraftRequest(
                    request.RequestId,
                    request.DeviceId,
                    request.UserNo,
                    null,
                    SaleMode.Wholesale,
                    SalePaymentType.Cash,
                    decimal.Zero,
                    null,
                    null,
                    Array.Empty<SaleLineRequest>(),
                    decimal.Zero,
                    decimal.Zero,
                    null,
                    null,
                    0,
                    null,
                    null,
                    decimal.Zero,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    decimal.Zero);
                await InsertAccountingEntryAsync(connection, transaction, fsNo, userNo, reservationRequest, totalNetTax, totalTax, netTotal, totalCost, cancellationToken, $"حجز كميات برقم : {fsNo}");
                // Verification runs inside the same transaction, so an exception from it rolls
                // back the reservation as well.
                await VerifySalesAccountingEntryAsync(connection, transaction, fsNo, cancellationToken);
            }
            await transaction.CommitAsync(cancellationToken);
            // The ninth argument reports whether an accounting entry was written. The repeat path
            // fills the same position with its transferred-record flag.
            return new ReservationPostResponse(fsNo, invoiceNo, totalNetTax, totalTax, netTotal, reservationWarehouseNo, 4L, null, createAccountingEntries, false, 0);
        }
        catch (Exception)
        {
            // The rollback undoes every insert and the table lock. The bare throw then rethrows
            // the original exception with its stack.
            await transaction.RollbackAsync(cancellationToken);
            throw;
        }
    }
}
