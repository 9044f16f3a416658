/*
 * Loads one tax expense document with its posting entry and lines, after checking the user's query
 * right on the fwatir_expenses form. The header row decides the payment kind and gives the numbers
 * used to find the matching entry in FAS. Notes stored on that entry supply the hidden value, the
 * invoice number and the invoice date, and the lines supply the totals. Each reader is closed
 * before the next command runs, because all three queries share one connection.
 */
using System.Data;
using System.Data.Common;
using Npgsql;
using NpgsqlTypes;
using DalviVex.Api.Contracts;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway : IOracleSalesGateway
{
    public async Task<TaxExpenseDocument> GetTaxExpenseAsync(long no, long userNo, CancellationToken ct)
    {
        await using var cn = new NpgsqlConnection(_connectionString);
        await cn.OpenAsync(ct);
        await RequireFormPermissionAsync(cn, userNo, "fwatir_expenses", "query", ct);
        await using var header = cn.CreateCommand();
        // Only types 5 and 6 count, only a row whose FS_DATE and P_DATE fall on the same day, and
        // only an undeleted row (F_DELETE null or 1). The inner join also requires a USERS_INFO
        // row. A missing treasury gives the currency symbol EGP.
        header.CommandText = "SELECT F.FS_DATE::date AS FS_DATE,F.TYPE_OP,COALESCE(F.F_KIND,0) AS F_KIND,COALESCE(F.T_NO,0) AS T_NO,COALESCE(F.P_NO,0) AS P_NO,COALESCE(F.BOXIN,0) AS BOXIN,COALESCE(F.BOXOUT,0) AS BOXOUT,COALESCE(F.ASAS_NO,0) AS ASAS_NO,COALESCE(F.NOACHANGE,0) AS NOACHANGE,COALESCE(F.NOTES,'') AS NOTES,COALESCE(F.USER_NO,0) AS USER_NO,U.USER_TYPE,COALESCE(P.ASAS_TYPE,0) AS ASAS_TYPE,COALESCE(T.FOR_BARNAME,'EGP') AS FOR_BARNAME FROM FWATIR_SALE F JOIN USERS_INFO U ON U.USER_NO=F.USER_NO LEFT JOIN POX P ON P.P_NO=F.P_NO LEFT JOIN TREASURIES T ON T.T_NO=F.T_NO WHERE F.FS_NO=:F AND F.TYPE_OP IN(5,6) AND TRUNC(F.FS_DATE)=TRUNC(F.P_DATE) AND COALESCE(F.F_DELETE,1)=1";
        header.Parameters.Add("F", NpgsqlDbType.Bigint).Value = no;
        await using var r = await header.ExecuteReaderAsync(CommandBehavior.SingleRow, ct);
        if (!await r.ReadAsync(ct)) throw new InvalidOperationException("EXPENSE_NOT_FOUND");
        var type = Convert.ToInt32(r["TYPE_OP"]); var kind = Convert.ToInt32(r["F_KIND"]);
        // Type 6 is cash whatever the kind. Type 5 is exchange when F_KIND is 2 and credit
        // otherwise, including a null kind read as 0.
        var payment = type == 6 ? "cash" : kind == 2 ? "exchange" : "credit";
        var date = Convert.ToDateTime(r["FS_DATE"]);
        var treasury = Convert.ToInt64(r["T_NO"]); var supplier = Convert.ToInt64(r["P_NO"]);
        var fromBox = Convert.ToInt64(r["BOXIN"]); var toBox = Convert.ToInt64(r["BOXOUT"]);
        // Any NOACHANGE other than -1, including a null read as 0, marks the document as carrying
        // tax.
        var withTax = Convert.ToInt64(r["NOACHANGE"]) != -1;
        var notes = Noted(Convert.ToString(r["NOTES"]));
        var seq = Convert.ToInt64(r["ASAS_NO"]);
        var userNo2 = Convert.ToInt64(r["USER_NO"]);
        var userType = Convert.ToInt64(r["USER_TYPE"]);
        var supplierType = Convert.ToInt32(r["ASAS_TYPE"]);
        var symbol = Convert.ToString(r["FOR_BARNAME"]) ?? "EGP";
        await r.CloseAsync();

        await using var entryCommand = cn.CreateCommand();
        entryCommand.CommandText = "SELECT COALESCE(ACC,0) AS ACC,COALESCE(PAY,0) AS PAY,COALESCE(NOTES,'') AS NOTES FROM FAS WHERE FS_NO=:F AND ASAS_NO=:S AND TYPE_ASAS=2 AND TYPE_OP IN(7,11) AND TRUNC(FS_DATE)=TRUNC(FTIME) ORDER BY M";
        entryCommand.Parameters.Add("F", NpgsqlDbType.Bigint).Value = no;
        entryCommand.Parameters.Add("S", NpgsqlDbType.Bigint).Value = seq;
        long accountNo = 0; long paymentNo = 0; var entryNotes = "";
        await using (var er = await entryCommand.ExecuteReaderAsync(ct))
        {
            while (await er.ReadAsync(ct))
            {
                var account = Convert.ToInt64(er["ACC"]); var paid = Convert.ToInt64(er["PAY"]);
                // The first row by M that fits wins. For type 5 its account is the supplier and
                // its PAY equals the header's ASAS_NO. For type 6 its account is the BOXOUT box
                // and its PAY is the BOXIN box.
                if ((type == 5 && account == supplier && paid == seq) || (type == 6 && account == toBox && paid == fromBox))
                { accountNo = account; paymentNo = paid; entryNotes = er["NOTES"]?.ToString() ?? ""; break; }
            }
        }
        // A matched entry whose account is 0 leaves accountNo at 0 and is reported as not found as
        // well.
        if (accountNo == 0) throw new InvalidOperationException("EXPENSE_ENTRY_NOT_FOUND");
        var hidden = MetaValue(entryNotes, "SIH") ?? "";
        var invoiceNo = MetaValue(entryNotes, "FTA") ?? "";
        // The invoice date falls back to the header date when ParseMeta gives null.
        var invoiceDate = ParseMeta(MetaValue(entryNotes, "DAT")) ?? date;
        var cleanNotes = CleanMeta(entryNotes);
        // For cash the matched PAY equals BOXIN, so the supplier reported is the BOXIN number.
        if (type == 6) supplier = paymentNo;

        await using var lines = cn.CreateCommand();
        lines.CommandText = "SELECT D.M,COALESCE(D.IT_NO,0) AS IT_NO,COALESCE(D.BARCODE,'') AS BARCODE,COALESCE(D.IT_NAME,'') AS IT_NAME,COALESCE(D.PRICE,0) AS PRICE,COALESCE(D.PD_TAX,0) AS PD_TAX,COALESCE(D.TOTAL,0) AS TOTAL,COALESCE(D.CM_CODE,0) AS CM_CODE,COALESCE(G.ACC_NAME,'') AS ACC_NAME,COALESCE(D.TAXS,0) AS TAXS,COALESCE(D.TAXS2,0) AS TAXS2 FROM TAFASIL_SALE D LEFT JOIN GROUB G ON G.ACC_CODE=D.CM_CODE WHERE D.FS_NO=:F ORDER BY D.M,D.IT_NO";
        lines.Parameters.Add("F", NpgsqlDbType.Bigint).Value = no;
        var result = new List<TaxExpenseDocumentLine>();
        await using var lr = await lines.ExecuteReaderAsync(ct);
        while (await lr.ReadAsync(ct)) result.Add(new TaxExpenseDocumentLine((int)Convert.ToInt64(lr["M"]), Convert.ToInt64(lr["IT_NO"]), Convert.ToString(lr["BARCODE"]) ?? "", Convert.ToString(lr["IT_NAME"]) ?? "", Convert.ToDecimal(lr["PRICE"]), Convert.ToDecimal(lr["PD_TAX"]), Convert.ToDecimal(lr["TOTAL"]), Convert.ToInt64(lr["CM_CODE"]), Convert.ToString(lr["ACC_NAME"]) ?? "", Convert.ToDecimal(lr["TAXS"]), Convert.ToDecimal(lr["TAXS2"])));
        await lr.CloseAsync();
        // Totals are sums over all lines; with no lines all three are 0.
        var net = result.Sum(x => x.AmountBeforeTax); var tax = result.Sum(x => x.TaxAmount); var total = result.Sum(x => x.AmountAfterTax);
        return new TaxExpenseDocument(no, seq, date, payment, supplier, accountNo, fromBox, toBox, withTax, hidden, invoiceNo, invoiceDate, cleanNotes, userNo2, userType, supplierType, symbol, net, total, tax, result);
    }
}
