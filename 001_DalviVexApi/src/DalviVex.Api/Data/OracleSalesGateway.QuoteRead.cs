/*
 * Loads one quote for a given user: a header row from RATE and its item rows from ITEM_RATE, both
 * read over a single connection. The header query runs first and gates the rest: when no row
 * matches, the method returns null and no lines are read. The line query runs only after the
 * header reader is disposed, since a connection carries one open reader at a time. The results are
 * combined into a QuoteDetails.
 */
using System.Data;
using Npgsql;
using NpgsqlTypes;
using DalviVex.Api.Contracts;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway : IOracleSalesGateway
{
    public async Task<QuoteDetails?> GetQuoteAsync(long userNo, long quoteNo, CancellationToken cancellationToken)
    {
        await using var connection = new NpgsqlConnection(_connectionString);
        await connection.OpenAsync(cancellationToken);

        string no;
        DateTime dt;
        long? tableNo;
        string cust, mobile, vat, notes;
        SaleMode mode;
        decimal amount;

        await using (var command = connection.CreateCommand())
        {
            // Matches only live rows (a null F_DELETE counts as 1) of type 1 or 2 owned by the
            // user. A missing P_NO yields "R" plus the quote number, e.g. "R42". The amount is
            // AMOUNT plus NETTAX, with nulls as 0.
            command.CommandText = """
                SELECT COALESCE(P_NO,'R'||FS_NO),FS_DATE,T_NO,COALESCE(CUST_NAME,''),COALESCE(MOBILNO,''),COALESCE(VATID,''),TYPE_OP,COALESCE(NOTES,''),COALESCE(AMOUNT,0)+COALESCE(NETTAX,0) FROM RATE WHERE FS_NO=:F AND US_NO=:U AND COALESCE(F_DELETE,1)=1 AND TYPE_OP IN(1,2)
                """;
            command.Parameters.Add("F", NpgsqlDbType.Bigint).Value = quoteNo;
            command.Parameters.Add("U", NpgsqlDbType.Bigint).Value = userNo;
            await using var reader = await command.ExecuteReaderAsync(CommandBehavior.SingleRow, cancellationToken);

            if (await reader.ReadAsync(cancellationToken))
            {
                no = reader.GetValue(0).ToString()!;
                dt = Convert.ToDateTime(reader.GetValue(1));
                tableNo = reader.IsDBNull(2) ? null : Convert.ToInt64(reader.GetValue(2).ToString());
                cust = reader.GetValue(3).ToString()!;
                mobile = reader.GetValue(4).ToString()!;
                vat = reader.GetValue(5).ToString()!;
                // TYPE_OP 1 maps to Retail, and the query lets only 2 reach the other branch.
                mode = Convert.ToInt32(reader.GetValue(6).ToString()) == 1 ? SaleMode.Retail : SaleMode.Wholesale;
                notes = reader.GetValue(7).ToString()!;
                amount = Convert.ToDecimal(reader.GetValue(8).ToString());
            }
            else
            {
                return null;
            }
        }

        var lines = new List<QuoteLine>();
        await using (var line = connection.CreateCommand())
        {
            // With no TXT, the price is COST_BEFOR times the barcode's unit total plus tax, e.g.
            // 10 × 6 × 115/100 = 69.00. The unit total is 1 if no barcode matches, and matching
            // ignores case.
            line.CommandText = """
                SELECT D.IT_NO,COALESCE(D.BARCODE,''),D.IT_NAME,COALESCE(D.ADAD,1),ROUND(COALESCE(D.TXT,(D.COST_BEFOR*COALESCE(B.TOTAL,1))*(100+COALESCE(D.TEXPERCENT,0))/100),2),COALESCE(D.TEXPERCENT,0) FROM ITEM_RATE D LEFT JOIN BAR_ITEMS B ON B.IT_NO=D.IT_NO AND UPPER(B.BAR_NO)=UPPER(D.BARCODE) WHERE D.FS_NO=:F ORDER BY D.M
                """;
            // Lines are filtered by quote number alone, because the header query has already
            // checked that the quote belongs to the user.
            line.Parameters.Add("F", NpgsqlDbType.Bigint).Value = quoteNo;
            await using var lineReader = await line.ExecuteReaderAsync(cancellationToken);
            while (await lineReader.ReadAsync(cancellationToken))
            {
                lines.Add(new(
                    Convert.ToInt64(lineReader.GetValue(0).ToString()),
                    lineReader.GetValue(1).ToString()!,
                    lineReader.GetValue(2).ToString()!,
                    Convert.ToDecimal(lineReader.GetValue(3).ToString()),
                    Convert.ToDecimal(lineReader.GetValue(4).ToString()),
                    Convert.ToDecimal(lineReader.GetValue(5).ToString())));
            }
        }

        return new QuoteDetails(quoteNo, no, dt, tableNo, cust, mobile, vat, mode, notes, amount, lines);
    }
}
