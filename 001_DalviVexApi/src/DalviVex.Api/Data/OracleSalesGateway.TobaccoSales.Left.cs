/*
 * Returns per-item tobacco sales rows for a date range, after checking that the user exists, has a
 * POS and holds the query right on sale_report_view. The check and the report run in sequence on
 * one connection. Each failing check throws before the report query runs.
 */
using System.Runtime.CompilerServices;
using System.Text;
using Npgsql;
using NpgsqlTypes;
using DalviVex.Api.Contracts;
namespace DalviVex.Api.Data;
public sealed partial class OracleSalesGateway(string connectionString) : IOracleSalesGateway
{
    /// <summary>
    /// Connection string from the primary constructor; each call opens its own connection with it.
    /// </summary>
    private readonly string _connectionString = connectionString;

    public async Task<IReadOnlyList<TobaccoSaleRow>> GetTobaccoSalesAsync(DateTime from,DateTime to,long userNo,CancellationToken ct)
    {
        await using var cn=new NpgsqlConnection(_connectionString);
        await cn.OpenAsync(ct);
        await using(var cmd=cn.CreateCommand())
        {
            // VALIDATE_USER_FORM must return 1, and any other value throws
            // UnauthorizedAccessException. A missing user or a null POS_NO throws
            // InvalidOperationException instead.
            cmd.CommandText="SELECT POS_NO,VALIDATE_USER_FORM(:P_US_NO,'sale_report_view','query') FROM USERS WHERE US_NO=:P_US_NO";
            cmd.Parameters.Add(new NpgsqlParameter("P_US_NO",NpgsqlDbType.Numeric){Value=userNo});
            await using var reader=await cmd.ExecuteReaderAsync(ct);
            if(!await reader.ReadAsync(ct))throw new InvalidOperationException("User was not found.");
            if(reader.IsDBNull(0))throw new InvalidOperationException("User has no POS assignment.");
            if(Convert.ToInt64(reader.GetValue(1))!=1L)throw new UnauthorizedAccessException("sale_report_view permission required.");
        }
        var rows=new List<TobaccoSaleRow>();
        await using(var cmd=cn.CreateCommand())
        {
            // VAT is taken out of the tax-inclusive amount as amount*14/114, rounded: an amount of
            // 228 gives a VAT of 28 and a net price of 200. Items with no group match get a null
            // category, and a missing FIRSTNAME shows as "Item " followed by the number.
            cmd.CommandText="""
                SELECT g.gr_99998 AS category,i.no AS item_no,COALESCE(FIRSTNAME,'Item '||i.no::text) AS item_name,
                       COALESCE(s.qty,0)::int AS quantity,COALESCE(ROUND(amount,0),0)::bigint AS sales_amount,
                       COALESCE(ROUND(amount*14/114,0),0)::bigint AS vat,COALESCE(ROUND(amount,0)-ROUND(amount*14/114,0),0)::bigint AS net_price,
                       p.sell_date
                FROM pos_sales_totals p JOIN dalvivex_items s ON s.mybranch_no=p.mybranch_no AND s.pos_no=p.pos_no AND s.sell_no=p.sell_no
                JOIN item i ON i.no=s.item_no LEFT JOIN gr_main g ON g.gr_99998=i.p3 LEFT JOIN item_desc d ON d.no=i.no
                WHERE p.sell_date::date BETWEEN @from::date AND @to::date
                ORDER BY i.no
                """;
            // Both ends are cut to whole days and BETWEEN includes them, so a from and to on the
            // same date return that whole day.
            cmd.Parameters.Add(new NpgsqlParameter("from",NpgsqlDbType.Date){Value=from.Date});
            cmd.Parameters.Add(new NpgsqlParameter("to",NpgsqlDbType.Date){Value=to.Date});
            cmd.Prepare();
            await using var reader=await cmd.ExecuteReaderAsync(ct);
            while(await reader.ReadAsync(ct))
            {
                // The read order must match the SELECT list. Only the category may be null; every
                // other column is read as non-null.
                rows.Add(new TobaccoSaleRow(reader.IsDBNull(0)?null:reader.GetInt64(0),reader.GetInt64(1),reader.GetString(2),reader.GetInt32(3),reader.GetInt64(4),reader.GetInt64(5),reader.GetInt64(6),reader.GetDateTime(7)));
            }
        }
        return rows;
    }
}
