/*
 * Looks up a returnable sale by a number the caller supplies and loads the lines that still have
 * quantity left to return, using one PostgreSQL connection. The user is read first, because their
 * F_POX and STATE_JARD values decide which branches the sale query may search. The sale header is
 * matched next, and its FS_NO then keys both the detail query and the sum of quantities already
 * returned. Readers are used one after another on the shared connection, so each must be closed
 * before the next command runs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Npgsql;
using DalviVex.Api.Contracts;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway : IOracleSalesGateway
{
    public async Task<ReturnableSale?> GetReturnableSaleAsync(long userNo, long saleNo, CancellationToken cancellationToken)
    {
        await using var connection = new NpgsqlConnection(_connectionString);
        await connection.OpenAsync(cancellationToken);
        // pos holds the user's F_POX. posOnly becomes true only when STATE_JARD reads 1.
        long pos;
        var posOnly = false;
        await using (var posCommand = connection.CreateCommand())
        {
            posCommand.CommandText = @"SELECT COALESCE(F_POX,0),COALESCE(STATE_JARD,0)
                FROM USERS WHERE US_NO=:U AND COALESCE(US_LOCK,0)=0 AND COALESCE(US_DELETE,0)=0";
            posCommand.Parameters.Add("U", NpgsqlTypes.NpgsqlDbType.Bigint).Value = userNo;
            await using var reader = await posCommand.ExecuteReaderAsync(CommandBehavior.SingleRow, cancellationToken);
            // A locked or deleted user gets no row here, so the method throws instead of returning
            // null.
            if (!await reader.ReadAsync(cancellationToken)) throw new InvalidOperationException("ACTIVE_USER_NOT_FOUND");
            pos = Convert.ToInt64(reader.GetValue(0).ToString());
            posOnly = Convert.ToInt64(reader.GetValue(1).ToString()) == 1;
        }
        await using var command = connection.CreateCommand();
        // A sale matches if P_NO, compared as text, or FS_NO equals the number. MATCH_ORDER puts
        // P_NO matches first, then newer dates, then higher FS_NO. For example, with saleNo 500, a
        // row with P_NO '500' wins over a different row whose FS_NO is 500.
        command.CommandText = @"SELECT F.FS_NO,COALESCE(F.P_NO,TO_CHAR(F.FS_NO)),F.FS_DATE,F.TYPE_OP,F.T_NO,
            COALESCE(F.CUST_NAME,'عميل نقدي'),COALESCE(F.MOBILNO,''),COALESCE(F.VATID,''),
            F.F_POX,COALESCE(P.P_NAME,TO_CHAR(F.F_POX)),COALESCE(U.U_NAME,U.US_NAME),
            CASE WHEN TO_CHAR(F.P_NO)=:P_NO THEN 0 ELSE 1 END MATCH_ORDER,COALESCE(F.DISCOUNT,0)
            FROM FWATIR_SALE F LEFT JOIN POX P ON P.P_NO=F.F_POX
            LEFT JOIN USERS U ON U.US_NO=COALESCE(F.US_NO,F.USER_NO)
            WHERE (TO_CHAR(F.P_NO)=:P_NO OR F.FS_NO=:FS_NO) AND F.TYPE_OP IN (1,2)
            AND (:ALL_BRANCHES=1 OR F.F_POX=:P) AND COALESCE(F.F_DELETE,1)=1
            ORDER BY MATCH_ORDER,F.FS_DATE DESC,F.FS_NO DESC LIMIT 1";
        // The same number is bound twice: as a string for the text P_NO comparison and as a bigint
        // for FS_NO.
        command.Parameters.Add("P_NO", NpgsqlTypes.NpgsqlDbType.Varchar).Value = saleNo.ToString();
        command.Parameters.Add("FS_NO", NpgsqlTypes.NpgsqlDbType.Bigint).Value = saleNo;
        // When posOnly is true, ALL_BRANCHES is 1 and the F_POX filter is lifted. Otherwise only
        // sales from the user's own F_POX match.
        command.Parameters.Add("ALL_BRANCHES", NpgsqlTypes.NpgsqlDbType.Integer).Value = posOnly ? 1 : 0;
        command.Parameters.Add("P", NpgsqlTypes.NpgsqlDbType.Bigint).Value = pos;
        await using var saleReader = await command.ExecuteReaderAsync(CommandBehavior.SingleRow, cancellationToken);
        // A null result means no matching sale, while an inactive user throws above.
        if (!await saleReader.ReadAsync(cancellationToken)) return null;
        var internalNo = Convert.ToInt64(saleReader.GetValue(0).ToString());
        var lines = new List<ReturnableSaleLine>();
        // TYPE_OP 1 maps to 0 and 2 to 1. MATCH_ORDER in column 11 is skipped. The lines list is
        // passed in empty and filled by the detail loop below.
        var sale = new ReturnableSale(
            internalNo,
            saleReader.GetValue(1).ToString()!,
            Convert.ToDateTime(saleReader.GetValue(2)),
            Convert.ToInt32(saleReader.GetValue(3).ToString()) == 1 ? 0 : 1,
            saleReader.IsDBNull(4) ? null : Convert.ToInt64(saleReader.GetValue(4).ToString()),
            saleReader.GetValue(5).ToString()!,
            saleReader.GetValue(6).ToString()!,
            saleReader.GetValue(7).ToString()!,
            Convert.ToInt64(saleReader.GetValue(8).ToString()),
            saleReader.GetValue(9).ToString()!,
            saleReader.IsDBNull(10) ? string.Empty : saleReader.GetValue(10).ToString()!,
            Convert.ToDecimal(saleReader.GetValue(12).ToString()),
            lines);
        // The sale reader is closed here because Npgsql allows only one open reader per
        // connection, and the detail command reuses this one.
        await saleReader.DisposeAsync();

        await using var detailCommand = connection.CreateCommand();
        // FACTOR is TOTAL/ADAD, or the barcode's TOTAL (default 1) when ADAD is zero.
        // Already-returned quantity sums type 3 and 4 sales whose REF_BACK equals this FS_NO, for
        // the same item and barcode. Null barcodes match as '-'. The fallback price is cost ×
        // factor × (100+tax)/100, so 10 × 1 × 115/100 gives 11.50.
        detailCommand.CommandText = @"SELECT D.IT_NO,COALESCE(D.BARCODE,TO_CHAR(D.IT_NO)),
            COALESCE(D.IT_NAME,''),COALESCE(A.AL_NAME,COALESCE(B.UNITS,'وحدة')),
            CASE WHEN COALESCE(D.ADAD,0)=0 THEN COALESCE(B.TOTAL,1) ELSE COALESCE(D.TOTAL,0)/D.ADAD END FACTOR,
            COALESCE(D.ADAD,0),COALESCE((SELECT SUM(RD.ADAD) FROM FWATIR_SALE RF JOIN TAFASIL_SALE RD ON RD.FS_NO=RF.FS_NO WHERE RF.TYPE_OP IN (3,4) AND RF.REF_BACK::text=CAST(:F AS text) AND COALESCE(RF.F_DELETE,1)=1 AND RD.IT_NO=D.IT_NO AND COALESCE(RD.BARCODE,'-')=COALESCE(D.BARCODE,'-')),0),
            COALESCE(D.TXT,ROUND(D.COST_BEFOR*(CASE WHEN COALESCE(D.ADAD,0)=0 THEN COALESCE(B.TOTAL,1) ELSE COALESCE(D.TOTAL,0)/D.ADAD END)*(100+COALESCE(D.TEXPERCENT,0))/100,2)),
            COALESCE(D.TEXPERCENT,0)
            FROM TAFASIL_SALE D LEFT JOIN BAR_ITEMS B ON B.IT_NO=D.IT_NO AND B.BAR_NO=D.BARCODE
            LEFT JOIN ALWAHDA A ON TO_CHAR(A.AL_NO)=B.UNITS WHERE D.FS_NO=:F ORDER BY COALESCE(D.M,0),D.IT_NO";
        detailCommand.Parameters.Add("F", NpgsqlTypes.NpgsqlDbType.Bigint).Value = internalNo;
        await using var detailReader = await detailCommand.ExecuteReaderAsync(cancellationToken);
        while (await detailReader.ReadAsync(cancellationToken))
        {
            var original = Convert.ToDecimal(detailReader.GetValue(5).ToString());
            var returned = Convert.ToDecimal(detailReader.GetValue(6).ToString());
            // If 5 were sold and 2 returned, 3 are available. If 6 were returned, the result
            // clamps to 0 and the line is skipped.
            var available = Math.Max(0, original - returned);
            if (available <= 0) continue;
            lines.Add(new ReturnableSaleLine(Convert.ToInt64(detailReader.GetValue(0).ToString()), detailReader.GetValue(1).ToString()!, detailReader.GetValue(2).ToString()!, detailReader.GetValue(3).ToString()!, Convert.ToDecimal(detailReader.GetValue(4).ToString()), original, returned, available, Convert.ToDecimal(detailReader.GetValue(7).ToString()), Convert.ToDecimal(detailReader.GetValue(8).ToString())));
        }
        // A sale whose lines are all fully returned still comes back, with an empty lines list.
        return sale;
    }
}
