/*
 * Rewrites an existing reservation (a FWATIR_SALE row with TYPE_OP=9) inside one ReadCommitted
 * transaction. It checks permission and ownership, then prices each requested line from
 * ITEMS/BAR_ITEMS and, unless the point of sale allows selling without supply, checks stock per
 * item. Next it replaces every TAFASIL_SALE detail row and updates the header totals. Finally it
 * either deletes the linked journal entry or rebuilds it through InsertAccountingEntryAsync and
 * verifies it. Any exception rolls the whole transaction back, so the header, details and journal
 * rows never end up half changed.
 */
using Npgsql;
using NpgsqlTypes;
using DalviVex.Api.Contracts;
using System.Data;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway : IOracleSalesGateway
{
    public async Task<ReservationPostResponse> UpdateReservationAsync(
        long reservationNo,
        ReservationDraftRequest request,
        CancellationToken cancellationToken)
    {
        // Rejects an empty line list or any quantity of zero or less before a connection is
        // opened, so no database work is done for an invalid draft.
        if (request.Lines.Count == 0 || request.Lines.Any(x => x.Quantity <= 0))
        {
            throw new InvalidOperationException("RESERVATION_LINES_REQUIRED");
        }

        await using var session = new NpgsqlConnection(_connectionString);
        await session.OpenAsync(cancellationToken);
        await using var transaction = session.BeginTransaction(IsolationLevel.ReadCommitted);

        try
        {
            // The form permission is checked first, inside the transaction, so a user without the
            // update right never reaches the row lock below.
            await RequireFormPermissionAsync(
                session,
                request.UserNo,
                "reservation_management",
                "update",
                cancellationToken,
                transaction);

            await using var userCommand = session.CreateCommand();
            userCommand.Transaction = transaction;
            // A STATE_JARD value of exactly 1 marks the caller as an admin. A missing user or a
            // NULL value reads as 0, which means not an admin.
            userCommand.CommandText = "SELECT COALESCE(STATE_JARD,0) FROM USERS WHERE US_NO=:U";
            userCommand.Parameters.Add("U", NpgsqlDbType.Bigint).Value = request.UserNo;
            var isAdmin = Convert.ToInt64((await userCommand.ExecuteScalarAsync(cancellationToken))?.ToString() ?? "0") == 1;

            long warehouseNo;
            long policyNo;
            long reservationUserNo;
            long storeNo;
            long targetWarehouseNo;
            bool canDiscount;
            bool saleNoSupply;
            bool grantEntry;

            await using (var reservationCommand = session.CreateCommand())
            {
                reservationCommand.Transaction = transaction;
                // FOR UPDATE OF F locks only the reservation header row until commit or rollback,
                // so two concurrent updates of the same reservation run one after the other.
                // ALLOWCHANGEPRICE is read from the reservation owner joined through
                // COALESCE(US_NO,USER_NO), not from the requesting user. Rows whose F_DELETE is
                // NULL or 1 qualify.
                reservationCommand.CommandText = @"SELECT COALESCE(F.US_NO,F.USER_NO),COALESCE(F.ACT_NO,1),F.F_POX,F.T_POX,
COALESCE(F.TW_NO,0),COALESCE(U.ALLOWCHANGEPRICE,0),COALESCE(P.SALE_NO_SUPPLY,0),COALESCE(P.GRANT_KAID,0)
FROM FWATIR_SALE F
JOIN USERS U ON U.US_NO=COALESCE(F.US_NO,F.USER_NO)
LEFT JOIN POX P ON P.P_NO=F.F_POX
WHERE F.FS_NO=:F AND F.TYPE_OP=9 AND COALESCE(F.F_DELETE,1)=1
FOR UPDATE OF F";
                reservationCommand.Parameters.Add("F", NpgsqlDbType.Bigint).Value = reservationNo;
                await using var reservationReader = await reservationCommand.ExecuteReaderAsync(CommandBehavior.SingleRow, cancellationToken);
                if (!await reservationReader.ReadAsync(cancellationToken))
                {
                    throw new InvalidOperationException("RESERVATION_NOT_FOUND");
                }
                reservationUserNo = Convert.ToInt64(reservationReader.GetValue(0).ToString());
                policyNo = Convert.ToInt64(reservationReader.GetValue(1).ToString());
                warehouseNo = Convert.ToInt64(reservationReader.GetValue(2).ToString());
                targetWarehouseNo = Convert.ToInt64(reservationReader.GetValue(3).ToString());
                storeNo = Convert.ToInt64(reservationReader.GetValue(4).ToString());
                canDiscount = Convert.ToInt64(reservationReader.GetValue(5).ToString()) == 1;
                saleNoSupply = Convert.ToInt64(reservationReader.GetValue(6).ToString()) == 1;
                grantEntry = Convert.ToInt64(reservationReader.GetValue(7).ToString()) == 1;
            }
            // Non-admins may change only reservations they own. Admins may change anyone's.
            if (!isAdmin && reservationUserNo != request.UserNo)
            {
                throw new InvalidOperationException("RESERVATION_ACCESS_DENIED");
            }

            // Sums the quantities already stored on this reservation per item. These rows are
            // deleted and replaced below, so the stock check adds them back to what is available.
            var additionalByItem = new Dictionary<long, decimal>();
            await using (var additionalCommand = session.CreateCommand())
            {
                additionalCommand.Transaction = transaction;
                additionalCommand.CommandText = "SELECT IT_NO,SUM(COALESCE(TOTAL,0)) FROM TAFASIL_SALE WHERE FS_NO=:F GROUP BY IT_NO";
                additionalCommand.Parameters.Add("F", NpgsqlDbType.Bigint).Value = reservationNo;
                await using var reader = await additionalCommand.ExecuteReaderAsync(cancellationToken);
                while (await reader.ReadAsync(cancellationToken))
                {
                    additionalByItem[Convert.ToInt64(reader.GetValue(0).ToString())] =
                        Convert.ToDecimal(reader.GetValue(1).ToString());
                }
            }

            var resolved = new List<(ReservationLineRequest Line, string ItemName, decimal UnitPriceWithoutVat, decimal ItemCost, decimal VatPercent, decimal BarcodeQuantity)>();
            foreach (var line in request.Lines)
            {
                await using var itemCommand = session.CreateCommand();
                itemCommand.Transaction = transaction;
                // The price expression includes VAT and the barcode pack size, rounded to 2
                // places. For example, PRICE_LOW 10, B.TOTAL 6 and TEXPERCENT 15 give 10*6*115/100
                // = 69.00. The barcode is matched case-insensitively, and items with STATEADDED
                // set to anything other than 1 (or NULL) are not found.
                itemCommand.CommandText = @"SELECT I.IT_NAME,
ROUND(COALESCE(B.PRICE_LOW,COALESCE(B.PRICE_1,0))*COALESCE(B.TOTAL,1)*(100+COALESCE(I.TEXPERCENT,0))/100,2),
COALESCE(I.T_COST,0),COALESCE(I.TEXPERCENT,0),COALESCE(B.TOTAL,1),COALESCE(I.DISABLE_EDIT,0)
FROM ITEMS I JOIN BAR_ITEMS B ON B.IT_NO=I.IT_NO
WHERE I.IT_NO=:I AND UPPER(B.BAR_NO)=UPPER(:B) AND COALESCE(I.STATEADDED,1)=1";
                itemCommand.Parameters.Add("I", NpgsqlDbType.Bigint).Value = line.ItemNo;
                itemCommand.Parameters.Add("B", NpgsqlDbType.Varchar).Value = line.Barcode;
                itemCommand.Parameters.Add("A", NpgsqlDbType.Bigint).Value = policyNo;
                await using var reader = await itemCommand.ExecuteReaderAsync(CommandBehavior.SingleRow, cancellationToken);
                if (!await reader.ReadAsync(cancellationToken))
                {
                    // The first line whose item and barcode pair does not resolve aborts the whole
                    // update.
                    throw new InvalidOperationException($"ITEM_NOT_FOUND:{line.ItemNo}");
                }
                var policyPrice = Convert.ToDecimal(reader.GetValue(1).ToString());
                var disableEdit = Convert.ToInt64(reader.GetValue(5).ToString()) == 1;
                // A requested price replaces the policy price only when the owner may change
                // prices, the item does not have DISABLE_EDIT set, and the requested value is
                // present and positive. Otherwise, for example with a requested price of 0, the
                // policy price is used.
                var unitPrice = canDiscount && !disableEdit && line.RequestedUnitPrice is > 0
                    ? line.RequestedUnitPrice.Value
                    : policyPrice;
                resolved.Add((
                    line,
                    reader.GetValue(0).ToString() ?? "",
                    Math.Round(unitPrice, 2),
                    Convert.ToDecimal(reader.GetValue(2).ToString()),
                    Convert.ToDecimal(reader.GetValue(3).ToString()),
                    Convert.ToDecimal(reader.GetValue(4).ToString())));
            }

            // When the point of sale's SALE_NO_SUPPLY flag is 1, stock is not checked at all.
            if (!saleNoSupply)
            {
                // Lines are grouped by item, so several barcodes of one item are checked against
                // one combined requirement.
                foreach (var itemGroup in resolved.GroupBy(x => x.Line.ItemNo))
                {
                    await using var typeCommand = session.CreateCommand();
                    typeCommand.Transaction = transaction;
                    typeCommand.CommandText = "SELECT COALESCE(MAX(T.T_TYPE),0) FROM ITEMS I LEFT JOIN TASNIF T ON T.TA_NO=I.TA_NO WHERE I.IT_NO=:I";
                    typeCommand.Parameters.Add("I", NpgsqlDbType.Bigint).Value = itemGroup.Key;
                    // Only items whose classification type is 0, including items with no
                    // classification at all, are stock-checked.
                    if (Convert.ToInt64((await typeCommand.ExecuteScalarAsync(cancellationToken))?.ToString() ?? "0") == 0)
                    {
                        // The required amount is in base units. For example, 2 boxes of 6 plus 3
                        // singles of the same item require 2*6 + 3*1 = 15.
                        var required = itemGroup.Sum(x => Math.Round(x.Line.Quantity, 2) * x.BarcodeQuantity);
                        var currentStock = await ReadCurrentStockAsync(session, transaction, itemGroup.Key, warehouseNo, cancellationToken);
                        // The available amount is the current warehouse stock plus this
                        // reservation's old quantity for the item. The error message carries the
                        // item number, the available amount and the required amount.
                        var available = currentStock + (additionalByItem.TryGetValue(itemGroup.Key, out var oldQty) ? oldQty : 0);
                        if (available < required)
                        {
                            throw new InvalidOperationException($"INSUFFICIENT_STOCK:{itemGroup.Key}:{available}:{required}");
                        }
                    }
                }
            }

            // amount is rounded to 2 places, while the VAT-exclusive sum and the tax use 4 places.
            // The tax is derived as the difference, so amountVat + tax equals amount.
            var amount = Math.Round(resolved.Sum(ReservationLineGross), 2);
            var amountVat = Math.Round(resolved.Sum(ReservationLineNet), 4);
            var tax = Math.Round(amount - amountVat, 4);
            // total is the cost value of the reservation: item cost times quantity times pack
            // size, summed over all lines.
            var total = Math.Round(resolved.Sum(x => x.ItemCost * Math.Round(x.Line.Quantity, 2) * x.BarcodeQuantity), 4);

            await using (var clear = session.CreateCommand())
            {
                clear.Transaction = transaction;
                // All existing detail rows are removed before the new ones are inserted. The old
                // quantities were captured above, before this delete.
                clear.CommandText = "DELETE FROM TAFASIL_SALE WHERE FS_NO=:F";
                clear.Parameters.Add("F", NpgsqlDbType.Bigint).Value = reservationNo;
                await clear.ExecuteNonQueryAsync(cancellationToken);
            }

            for (var index = 0; index < resolved.Count; index++)
            {
                var saleLine = resolved[index];
                var adad = Math.Round(saleLine.Line.Quantity, 2);
                // The stored quantity is in base units, for example 2 boxes of 6 gives 12, while
                // ADAD keeps the 2 as entered.
                var totalQty = Math.Round(adad * saleLine.BarcodeQuantity, 6);
                // The line price is split down to one base unit and then stripped of VAT. For
                // example, 69 / 6 = 11.5, and 11.5 * 100 / 115 = 10. A pack size of 0 yields 0
                // instead of dividing by zero.
                var noTaxPrice = saleLine.BarcodeQuantity == 0 ? 0 : saleLine.UnitPriceWithoutVat / saleLine.BarcodeQuantity;
                var costBefore = saleLine.VatPercent == 0
                    ? noTaxPrice
                    : noTaxPrice * 100m / (100m + saleLine.VatPercent);

                await using var detailCommand = session.CreateCommand();
                detailCommand.Transaction = transaction;
                detailCommand.CommandText = @"INSERT INTO TAFASIL_SALE(FS_NO,IT_NO,IT_NAME,TOTAL,COST_BEFOR,M,T_COST,BARCODE,ACT_NO,TEXPERCENT,ADAD,TXT)
VALUES(:F,:I,:N,:Q,:P,:M,:C,:B,:A,:TP,:AD,:TXT)";
                detailCommand.Parameters.Add("F", NpgsqlDbType.Bigint).Value = reservationNo;
                detailCommand.Parameters.Add("I", NpgsqlDbType.Bigint).Value = saleLine.Line.ItemNo;
                detailCommand.Parameters.Add("N", NpgsqlDbType.Varchar).Value = saleLine.ItemName;
                detailCommand.Parameters.Add("Q", NpgsqlDbType.Numeric).Value = totalQty;
                detailCommand.Parameters.Add("P", NpgsqlDbType.Numeric).Value = Math.Round(costBefore, 4);
                // M numbers the detail rows 1, 2, 3 and so on, in request order.
                detailCommand.Parameters.Add("M", NpgsqlDbType.Integer).Value = index + 1;
                detailCommand.Parameters.Add("C", NpgsqlDbType.Numeric).Value = saleLine.ItemCost;
                detailCommand.Parameters.Add("B", NpgsqlDbType.Varchar).Value = saleLine.Line.Barcode;
                detailCommand.Parameters.Add("A", NpgsqlDbType.Bigint).Value = policyNo;
                detailCommand.Parameters.Add("TP", NpgsqlDbType.Numeric).Value = saleLine.VatPercent;
                detailCommand.Parameters.Add("AD", NpgsqlDbType.Numeric).Value = adad;
                detailCommand.Parameters.Add("TXT", NpgsqlDbType.Numeric).Value = saleLine.UnitPriceWithoutVat;
                await detailCommand.ExecuteNonQueryAsync(cancellationToken);
            }

            await using (var totalCommand = session.CreateCommand())
            {
                totalCommand.Transaction = transaction;
                // The header stores the VAT-exclusive amount and the tax, and it is marked
                // confirmed.
                totalCommand.CommandText = "UPDATE FWATIR_SALE SET AMOUNT=:A,NETTAX=:T,CONFIRM=1 WHERE FS_NO=:F AND TYPE_OP=9";
                totalCommand.Parameters.Add("A", NpgsqlDbType.Numeric).Value = amountVat;
                totalCommand.Parameters.Add("T", NpgsqlDbType.Numeric).Value = tax;
                totalCommand.Parameters.Add("F", NpgsqlDbType.Bigint).Value = reservationNo;
                await totalCommand.ExecuteNonQueryAsync(cancellationToken);
            }

            long? childParentNo = null;
            long? childKaidNo = null;
            await using (var childReadCommand = session.CreateCommand())
            {
                childReadCommand.Transaction = transaction;
                // Reads and locks the existing journal header linked to this reservation
                // (REF_KAID_NO=2) before anything is deleted. Its numbers are passed to
                // InsertAccountingEntryAsync when the entry is rebuilt. If no entry exists, both
                // values stay null.
                childReadCommand.CommandText =
                    "SELECT K_NO,COALESCE(K_NO_YEAR,0) FROM PARENT_KAID WHERE REF_KAID_NO=2 AND REF_NO=:F LIMIT 1 FOR UPDATE";
                childReadCommand.Parameters.Add("F", NpgsqlDbType.Bigint).Value = reservationNo;
                await using var childReader = await childReadCommand.ExecuteReaderAsync(CommandBehavior.SingleRow, cancellationToken);
                if (await childReader.ReadAsync(cancellationToken))
                {
                    childParentNo = Convert.ToInt64(childReader.GetValue(0).ToString());
                    childKaidNo = Convert.ToInt64(childReader.GetValue(1).ToString());
                }
            }

            await using (var deleteChild = session.CreateCommand())
            {
                deleteChild.Transaction = transaction;
                // Journal lines are always cleared, because the entry's amounts are about to
                // change.
                deleteChild.CommandText = "DELETE FROM CHILD_KAID WHERE K_NO IN(SELECT K_NO FROM PARENT_KAID WHERE REF_KAID_NO=2 AND REF_NO=:F)";
                deleteChild.Parameters.Add("F", NpgsqlDbType.Bigint).Value = reservationNo;
                await deleteChild.ExecuteNonQueryAsync(cancellationToken);
            }

            // Without the GRANT_KAID flag, the reservation carries no journal entry, so any
            // leftover header is removed too.
            if (!grantEntry)
            {
                await using var deleteParents = session.CreateCommand();
                deleteParents.Transaction = transaction;
                deleteParents.CommandText = "DELETE FROM PARENT_KAID WHERE REF_KAID_NO=2 AND REF_NO=:F";
                deleteParents.Parameters.Add("F", NpgsqlDbType.Bigint).Value = reservationNo;
                await deleteParents.ExecuteNonQueryAsync(cancellationToken);
            }

            if (grantEntry)
            {
                // The entry is built from a synthetic cash wholesale draft for the reservation
                // owner, with no sale lines. The description is an Arabic text that includes the
                // reservation number.
                await InsertAccountingEntryAsync(
                    session,
                    transaction,
                    reservationNo,
                    policyNo,
                    new SaleDraftRequest(
                        request.RequestId,
                        request.DeviceId,
                        reservationUserNo,
                        null,
                        SaleMode.Wholesale,
                        SalePaymentType.Cash,
                        0m,
                        null,
                        null,
                        Array.Empty<SaleLineRequest>()),
                    amountVat,
                    tax,
                    amount,
                    total,
                    cancellationToken,
                    $"حجز كميات برقم : {reservationNo}",
                    childParentNo,
                    childKaidNo);
                // The rebuilt entry is checked before commit, so a failed check rolls back every
                // change made above.
                await VerifySalesAccountingEntryAsync(session, transaction, reservationNo, cancellationToken);
            }
            await transaction.CommitAsync(cancellationToken);
            return new ReservationPostResponse(
                reservationNo,
                storeNo,
                amountVat,
                tax,
                amount,
                warehouseNo,
                targetWarehouseNo,
                null,
                grantEntry,
                false,
                0);
        }
        catch (Exception)
        {
            // Any failure, including the business errors thrown above, undoes every delete, insert
            // and update in this method. The exception is then rethrown unchanged.
            await transaction.RollbackAsync(cancellationToken);
            throw;
        }
    }
}
