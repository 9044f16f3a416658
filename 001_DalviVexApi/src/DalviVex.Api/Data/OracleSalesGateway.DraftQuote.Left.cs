/*
 * Creates a draft sales invoice: the header row goes into FWATIR_SALE and its item lines into
 * TAFASIL_SALE, all inside one transaction on one connection. CreateDraftQuoteAsync reads the
 * branch and source code, locks FWATIR_SALE, takes the next FS_NO, prices each item from ITEMS,
 * writes the header, then calls SaveDetailAsync once or twice per line before committing.
 * RecalculateItemCostsAsync rewrites ITEMS.T_COST and T_COST1 as a weighted average over
 * non-deleted sale rows. When no positive quantity exists, it uses the latest purchase-type cost
 * instead.
 */
using System.Data;
using Npgsql;
using NpgsqlTypes;
using DalviVex.Api.Contracts;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway : IOracleSalesGateway
{
    public async Task<QuotePostResponse> CreateDraftQuoteAsync(QuoteDraftRequest request, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        // Every later command joins this transaction. If anything throws before CommitAsync,
        // disposing the uncommitted transaction rolls back all rows written so far.
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);

        var branch = await ScalarAsync(connection, "SELECT COALESCE(NULLIF(BRANCH_OFFER_CODE,0),BRANCH_OFFICE,0)::numeric FROM USERS WHERE USER_NO=:U", P("U", request.UserNo), transaction, cancellationToken);
        // Store invoices skip the lookup and use "0". Otherwise the code is the largest nonzero
        // CODE1 among the source's LOOK='c' rows, or 0. The code later picks the VAT rate and
        // which detail rows are written.
        var fastCode = request.IsStoreInvoice ? "0" : await ScalarAsync(connection, "SELECT COALESCE(MAX(CASE WHEN LOOK='c' AND CODE1::text<>'0' THEN CODE1::numeric END),0) FROM SOURCE WHERE SOURCE_NO=:S", P("S", request.SourceNo), transaction, cancellationToken);
        await using (var lockCommand = connection.CreateCommand())
        {
            lockCommand.Transaction = transaction;
            // SHARE ROW EXCLUSIVE conflicts with itself and with row writers. Two concurrent
            // drafts therefore cannot both read the same MAX(FS_NO) below. The lock lasts until
            // commit or rollback.
            lockCommand.CommandText = "LOCK TABLE FWATIR_SALE IN SHARE ROW EXCLUSIVE MODE";
            await lockCommand.ExecuteNonQueryAsync(cancellationToken);
        }
        var nextFs = await ScalarAsync(connection, "SELECT COALESCE(MAX(FS_NO),0)+1 FROM FWATIR_SALE WHERE YEAR_WORK=:Y AND SOURCE_NO=:S AND COMP_CODE=:C AND BRANCH_NO=:B", P("Y", request.Year), P("S", request.SourceNo), P("C", request.CompanyCode), P("B", request.BranchNo), transaction, cancellationToken);
        var serial = FormatFastoura(fastCode, branch, request.UserNo, nextFs);
        var opType = request.IsStoreInvoice ? 8L : 6L;
        // opType is only ever 6 or 8 here, so isRefund is true exactly for store invoices.
        var isRefund = opType is 7 or 8;
        // Strips one leading "0-" or, failing that, one trailing "-0". For example, "0-12-5"
        // becomes "12-5", "3-12-0" becomes "3-12", and anything else is copied unchanged.
        var serialMinus = serial.StartsWith("0-", StringComparison.Ordinal) ? serial.Substring(2)
            : serial.EndsWith("-0", StringComparison.Ordinal) ? serial[..^2] : serial;

        decimal subTotal = 0;
        decimal totalDiscount = 0;
        decimal vat = 0;
        var lines = new List<(QuoteLineRequest Line, string Description, decimal UnitCost, decimal NetCost, decimal VatAmount)>();
        foreach (var input in request.Items)
        {
            await using var itemCommand = connection.CreateCommand();
            itemCommand.Transaction = transaction;
            // Unit cost falls back from T_COST to P_COST to 0, and net cost from BP_COST to T_COST
            // to 0. A missing VAT status becomes 'P', upper-cased.
            itemCommand.CommandText = "SELECT COALESCE(I_NAME,''), ROUND(COALESCE(T_COST,COALESCE(P_COST,0)),4), ROUND(COALESCE(BP_COST,COALESCE(T_COST,0)),4), UPPER(COALESCE(VAT_STATUS,'P')) FROM ITEMS WHERE IT_NO=:I";
            itemCommand.Parameters.Add(P("I", input.ItemNumber));
            await using var itemReader = await itemCommand.ExecuteReaderAsync(cancellationToken);
            if (!await itemReader.ReadAsync(cancellationToken)) throw new InvalidOperationException($"الصنف {input.ItemNumber} غير موجود.");
            var description = itemReader.IsDBNull(0) ? "" : itemReader.GetString(0);
            var unitCost = Convert(itemReader.GetValue(1));
            var netCost = Convert(itemReader.GetValue(2));
            var vatStatus = itemReader.IsDBNull(3) ? "P" : itemReader.GetString(3);
            // Worked line, fastCode "1": quantity 2, unit cost 10, net cost 8, 10% discount. That
            // gives lineTotal 20, discount 16×0.10=1.6, and VAT (16−1.6)×0.15=2.16.
            var lineTotal = Round(input.Quantity * unitCost, 4);
            // The discount applies to the net-cost amount, not to lineTotal. It is zero whenever
            // net cost is zero or negative.
            var discount = netCost <= 0 ? 0 : Round(Round(input.Quantity * netCost, 4) * (input.DiscountPercent / 100), 4);
            // No VAT when net cost is not positive or the item's status is 'N'. The rate is 0.15
            // for fast code "1" and 0.05 for every other code.
            var lineVat = netCost <= 0 || vatStatus == "N" ? 0 : Round((Round(input.Quantity * netCost, 4) - discount) * (fastCode == "1" ? .15m : .05m), 4);
            subTotal += lineTotal;
            totalDiscount += discount;
            vat += lineVat;
            lines.Add((input, description, unitCost, netCost, lineVat));
        }

        vat = Round(vat, 4);
        // Continuing the example, total = 20−1.6+2.16 = 20.56. A 50% deposit then leaves dueValue
        // 20.56−10.28 = 10.28.
        var total = Round(subTotal - totalDiscount + vat, 4);
        var dueValue = total - Round(total * (request.DepositPercent / 100), 4);

        await using (var header = connection.CreateCommand())
        {
            header.Transaction = transaction;
            // The INSERT…SELECT yields a row only when the company code and user both exist. LIMIT
            // 1 keeps it to one header. BRANCH_NO comes from the user's BRANCH_OFFICE, while
            // details use the branch read earlier.
            header.CommandText = @"INSERT INTO FWATIR_SALE(
FS_DATE,F_DATE,FS_TIME,COMP_CODE,BRANCH_NO,YEAR_WORK,FS_NO,SERIAL,SERIAL_COPY,SS_NO,CU_NO,USER_NO,VENDER,BANK_NO,CHK_NO,PAY_DATE,TIME1,FINY,C_NAME,ADDRESS,MON,
SOURCE_NO,BOXIN,PAY_QTY,F_TOTAL,DIS_P,DIS_VALUE,TOTAL_COST,TAX_RATE,M_TAX,SO_APDL,CU_TYPE,TYPE_OP,F_DELETE,BKSH_CODE,CREATE_BY,CREATE_DATE,EDIT_BY,EDIT_DATE,IS_TAX)
SELECT CURRENT_DATE,CURRENT_DATE,SUBSTRING(TO_CHAR(CURRENT_TIME,'HH24:MI'),1,5),C.COMP_CODE,U.BRANCH_OFFICE,:Y,:NEXT,:SERIAL,:SERIAL_COPY,:SS,1,:U,NULL,NULL,:PD,NULL,NULL,:BANK,'',NULL,NULL,
:S,NULL,0,:TOTAL,:DP,:DV,:TOTAL,1.0,:VAT,'DEF',NULL,:TYPE,0,NULL,:U,NOW(),:U,NOW(),1
FROM COMPANY C
JOIN USERS U ON U.USER_NO=:U
WHERE C.COMP_CODE=:C
LIMIT 1";
            header.Parameters.Add(P("Y", request.Year));
            header.Parameters.Add(P("NEXT", nextFs));
            header.Parameters.Add(P("SERIAL", serial));
            header.Parameters.Add(P("SERIAL_COPY", serialMinus));
            header.Parameters.Add(P("SS", fastCode));
            header.Parameters.Add(P("U", request.UserNo));
            header.Parameters.Add(P("PD", request.MaintenanceDate));
            // Refunds and non-positive bank numbers are stored as bank 1.
            header.Parameters.Add(P("BANK", isRefund || request.BankNumber <= 0 ? 1 : request.BankNumber));
            header.Parameters.Add(P("S", request.SourceNo));
            header.Parameters.Add(P("TOTAL", total));
            header.Parameters.Add(P("DP", request.DepositPercent));
            header.Parameters.Add(P("DV", dueValue));
            header.Parameters.Add(P("VAT", vat));
            header.Parameters.Add(P("TYPE", opType));
            header.Parameters.Add(P("C", request.CompanyCode));
            // Zero rows means the company or user lookup failed. The exception then rolls back the
            // whole draft.
            if (await header.ExecuteNonQueryAsync(cancellationToken) == 0) throw new InvalidOperationException("بيانات الشركة أو المستخدم غير مكتملة.");
        }

        foreach (var entry in lines)
        {
            // Fast codes "0" and "2" get no net-cost row. Other codes first write one priced at
            // net cost, with operation "5" for code "1" and "6" otherwise.
            if (fastCode is not ("0" or "2"))
                await SaveDetailAsync(connection, transaction, nextFs, fastCode, request.UserNo, request.CompanyCode, branch, opType, entry.Line.ItemNumber, fastCode == "1" ? "5" : "6", entry.NetCost, Round(entry.Line.Quantity * entry.UnitCost, 4), Round(entry.Line.Quantity * entry.NetCost, 4), entry.Line.Quantity, entry.Description, cancellationToken);
            // Each line always gets a row priced at unit cost, whose total includes that line's
            // VAT.
            var totalWithVat = Round(Round(entry.Line.Quantity * entry.UnitCost, 4) + entry.VatAmount, 4);
            // Refunds store negated totals and quantities. The operation is "6" for fast code "0",
            // "7" for store invoices, and "6" otherwise.
            await SaveDetailAsync(connection, transaction, nextFs, fastCode, request.UserNo, request.CompanyCode, branch, opType, entry.Line.ItemNumber, fastCode == "0" ? "6" : (opType == 8 ? "7" : "6"), entry.UnitCost, totalWithVat, isRefund ? -totalWithVat : totalWithVat, isRefund ? -entry.Line.Quantity : entry.Line.Quantity, entry.Description, cancellationToken);
        }

        await transaction.CommitAsync(cancellationToken);
        return new QuotePostResponse(serial, nextFs, total);
    }

    /// <summary>
    /// Inserts one TAFASIL_SALE row via INSERT…SELECT guarded by EXISTS on ITEMS, so an unknown
    /// item inserts nothing and triggers the exception. CB_TYPE is 0 for fast code "0", 2 for
    /// operation type 8, and 1 otherwise. The SERIAL column is "1" only for fast code "1".
    /// </summary>
    private static async Task SaveDetailAsync(NpgsqlConnection connection, NpgsqlTransaction transaction, long fsNo, string fastCode, long userNo, long companyCode, long branch, long opType, long itemNo, string operation, decimal price, decimal total, decimal netCost, decimal quantity, string description, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = @"INSERT INTO TAFASIL_SALE(FS_NO,SERIAL,CU_NO,USER_NO,COMP_CODE,BRANCH_NO,BRANCH_NEW,S_DATE,CB_NO,CB_TYPE,IT_NO,OP1,PRICE,TOTAL,M,N_COST,T_COST,BP_COST,P_COST,TOTAL_COST,EXP,EXP_AMOUNT,CUSTOMER_TAX_REGNO,TYPE_OP,BKSH_CODE,CREATE_BY,CREATE_DATE,EDIT_BY,EDIT_DATE,YEAR_CODE,IT_DESC)
SELECT :F,:SERIAL,1,:U,:C,:B,:B,CURRENT_DATE,:B,CASE WHEN :SS='0' THEN 0 WHEN :TYPE=8 THEN 2 ELSE 1 END,:I,:OP,:PRICE,:TOTAL,1,:PRICE,:NET,:NET,:NET,:TOTAL_COST,1,:VAT,(SELECT VAT_NUMBER_IN_COMPANY FROM COMPANY WHERE COMP_CODE=:C),:TYPE,NULL,:U,NOW(),:U,NOW(),CAST(EXTRACT(YEAR FROM CURRENT_DATE) AS INTEGER),:DESC
WHERE EXISTS(SELECT 1 FROM ITEMS WHERE IT_NO=:I)";
        command.Parameters.Add(P("F", fsNo));
        command.Parameters.Add(P("SERIAL", fastCode == "1" ? "1" : "0"));
        command.Parameters.Add(P("U", userNo));
        command.Parameters.Add(P("C", companyCode));
        command.Parameters.Add(P("B", branch));
        command.Parameters.Add(P("SS", fastCode));
        command.Parameters.Add(P("TYPE", opType));
        command.Parameters.Add(P("I", itemNo));
        command.Parameters.Add(P("OP", operation));
        command.Parameters.Add(P("PRICE", price));
        command.Parameters.Add(P("TOTAL", total));
        command.Parameters.Add(P("NET", netCost));
        command.Parameters.Add(P("TOTAL_COST", total));
        command.Parameters.Add(P("VAT", quantity));
        command.Parameters.Add(P("DESC", description));
        if (await command.ExecuteNonQueryAsync(cancellationToken) == 0) throw new InvalidOperationException($"الصنف {itemNo} غير موجود.");
    }

    private static async Task RecalculateItemCostsAsync(IEnumerable<long> itemNumbers, NpgsqlConnection cn, NpgsqlTransaction tx, CancellationToken ct)
    {
        // Distinct keeps an item listed several times from being recalculated more than once.
        foreach (var itemNo in itemNumbers.Distinct())
        {
            await using var command = cn.CreateCommand();
            command.Transaction = tx;
            // Types 5 and 6 add to the sums and types 7 and 8 subtract, with D.TOTAL as the
            // quantity weight. Rows from deleted headers (F_DELETE other than 1, null counting as
            // 1) or with BOXIN set are excluded.
            command.CommandText = "SELECT ROUND(SUM(CASE WHEN F.TYPE_OP IN(5,6) THEN 1 ELSE -1 END * COALESCE(D.TOTAL,0) * COALESCE(D.T_COST,COALESCE(D.P_COST,0))),12) COST_VALUE,\n       SUM(CASE WHEN F.TYPE_OP IN(5,6) THEN 1 ELSE -1 END * COALESCE(D.TOTAL,0)) COST_QUANTITY\n  FROM FWATIR_SALE F\n  JOIN TAFASIL_SALE D ON D.FS_NO=F.FS_NO\n WHERE D.IT_NO=:I\n   AND F.TYPE_OP IN(5,6,7,8)\n   AND COALESCE(F.F_DELETE,1)=1\n   AND F.BOXIN IS NULL";
            command.Parameters.Add("I", NpgsqlDbType.Bigint).Value = itemNo;

            decimal costValue;
            decimal costQuantity;
            await using (var reader = await command.ExecuteReaderAsync(CommandBehavior.SingleRow, ct))
            {
                if (!await reader.ReadAsync(ct)) continue;
                costValue = reader.IsDBNull(0) ? 0m : System.Convert.ToDecimal(reader.GetValue(0).ToString());
                costQuantity = reader.IsDBNull(1) ? 0m : System.Convert.ToDecimal(reader.GetValue(1).ToString());
            }

            decimal unitCost;
            // Weighted average, for example value 100 over quantity 8 gives 12.5. It is rounded to
            // four places, with midpoints away from zero.
            if (costQuantity > 0)
            {
                unitCost = Math.Round(costValue / costQuantity, 4, MidpointRounding.AwayFromZero);
            }
            else
            {
                await using var lastCostCommand = cn.CreateCommand();
                lastCostCommand.Transaction = tx;
                // Fallback when the net quantity is zero or negative: the cost from the newest
                // type 5/6 row, by date, then invoice number, then M.
                lastCostCommand.CommandText = "  SELECT ROUND(COALESCE(D.T_COST,COALESCE(D.P_COST,0)),12) UNIT_COST\n    FROM FWATIR_SALE F JOIN TAFASIL_SALE D ON D.FS_NO=F.FS_NO\n   WHERE D.IT_NO=:I AND F.TYPE_OP IN(5,6)\n     AND COALESCE(F.F_DELETE,1)=1 AND F.BOXIN IS NULL\n   ORDER BY F.FS_DATE DESC,F.FS_NO DESC,COALESCE(D.M,0) DESC LIMIT 1";
                lastCostCommand.Parameters.Add("I", NpgsqlDbType.Bigint).Value = itemNo;
                var lastCost = await lastCostCommand.ExecuteScalarAsync(ct);
                // With no such row, the item is skipped and its stored costs are left as they
                // were.
                if (lastCost is null || lastCost is DBNull) continue;
                unitCost = Math.Round(System.Convert.ToDecimal(lastCost.ToString()), 4, MidpointRounding.AwayFromZero);
            }

            await using var update = cn.CreateCommand();
            update.Transaction = tx;
            // Both cost columns receive the same recalculated value.
            update.CommandText = "UPDATE ITEMS SET T_COST=:C,T_COST1=:C WHERE IT_NO=:I";
            update.Parameters.Add("C", NpgsqlDbType.Numeric).Value = unitCost;
            update.Parameters.Add("I", NpgsqlDbType.Bigint).Value = itemNo;
            await update.ExecuteNonQueryAsync(ct);
        }
    }
}
