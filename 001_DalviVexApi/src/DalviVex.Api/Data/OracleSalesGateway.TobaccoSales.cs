/*
 * Builds a tobacco-fee sales report for one user over a date range. It checks the form permission,
 * loads the user's activity number and manager flag, then runs one query and maps each row to
 * TobaccoSaleRow, computing the amounts in C#. All three steps share the connection opened here
 * and run in that order.
 */
using System.Globalization;
using System.Data;
using System.Data.Common;
using DalviVex.Api.Contracts;
using Npgsql;
using NpgsqlTypes;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway : IOracleSalesGateway
{
    public async Task<IReadOnlyList<TobaccoSaleRow>> GetTobaccoSalesReportAsync(
        long userNo,
        DateTime from,
        DateTime to,
        CancellationToken ct)
    {
        // Only the dates are compared, so a same-day range with a later start time is still
        // accepted.
        if (from.Date > to.Date)
            throw new ArgumentException("تاريخ البداية بعد تاريخ النهاية.");

        await using var connection = new NpgsqlConnection(_connectionString);
        await connection.OpenAsync(ct);
        await RequireFormPermissionAsync(connection, userNo, "kashf_foatir", "query", ct);
        long activityNo;
        bool manager;
        await using (var userCommand = connection.CreateCommand())
        {
            // A missing activity number falls back to 1, and a missing manager flag falls back to
            // 0, which means not a manager.
            userCommand.CommandText = "SELECT COALESCE(ACT_NO,1),COALESCE(MANAGER,0) FROM USERS WHERE US_NO=@user_no";
            userCommand.Parameters.AddWithValue("user_no", NpgsqlDbType.Bigint, userNo);
            await using var reader = await userCommand.ExecuteReaderAsync(CommandBehavior.SingleRow, ct);
            if (!await reader.ReadAsync(ct)) throw new UnauthorizedAccessException("USER_NOT_FOUND");
            activityNo = Convert.ToInt64(reader.GetValue(0), CultureInfo.InvariantCulture);
            manager = Convert.ToInt32(reader.GetValue(1), CultureInfo.InvariantCulture) == 1;
        }

        await using var command = connection.CreateCommand();
        command.CommandText = """
SELECT f.fs_no,COALESCE(f.p_no,f.fs_no::text),f.fs_date,
       COALESCE(f.cust_name,''),t.it_no,COALESCE(t.it_name,''),COALESCE(t.barcode,''),
       COALESCE(t.adad,t.total,0)::text,COALESCE(t.txt,0)::text,
       COALESCE(t.discount_line,0)::text,COALESCE(t.tobacco_fee,0)::text,
       COALESCE(t.texpercent,0)::text,COALESCE(u.u_name,u.us_name,'')
  FROM pritezo.fwatir_sale f
  JOIN pritezo.tafasil_sale t ON t.fs_no=f.fs_no
  LEFT JOIN pritezo.users u ON u.us_no=COALESCE(f.us_no,f.user_no)
 WHERE f.business_activity='shisha' AND f.type_op IN (1,2)
   AND COALESCE(f.f_delete,1)=1 AND t.tobacco_fee>0
   AND f.fs_date>=@from AND f.fs_date<@to
   AND (@manager OR COALESCE(f.act_no,@activity_no)=@activity_no)
 ORDER BY f.fs_date,f.fs_no,t.m
""";
        // The upper bound is the day after to and is used with <, so the whole end day is
        // included: 1 to 3 March covers 00:00 on 1 March up to, but not including, 00:00 on 4
        // March.
        command.Parameters.AddWithValue("from", NpgsqlDbType.Timestamp, from.Date);
        command.Parameters.AddWithValue("to", NpgsqlDbType.Timestamp, to.Date.AddDays(1));
        // Managers see every activity, while other users see rows whose act_no matches theirs or
        // is null.
        command.Parameters.AddWithValue("manager", NpgsqlDbType.Boolean, manager);
        command.Parameters.AddWithValue("activity_no", NpgsqlDbType.Bigint, activityNo);
        var rows = new List<TobaccoSaleRow>();
        await using var rd = await command.ExecuteReaderAsync(ct);
        while (await rd.ReadAsync(ct))
        {
            var quantity = ParseInvariantDecimal(rd, 7);
            var unitPrice = ParseInvariantDecimal(rd, 8);
            var lineDiscount = ParseInvariantDecimal(rd, 9);
            var fee = ParseInvariantDecimal(rd, 10);
            var taxRate = ParseInvariantDecimal(rd, 11);
            // tax holds the discounted line total, net holds quantity times fee, and value is the
            // tax share inside that total: quantity 2, price 57.5, no discount and rate 15 give
            // tax 115 and value 115 - 11500/115 = 15.
            var tax = Math.Round(quantity * unitPrice - lineDiscount, 2, MidpointRounding.AwayFromZero);
            var net = Math.Round(quantity * fee, 2, MidpointRounding.AwayFromZero);
            var value = taxRate <= 0 ? 0 : Math.Round(tax - tax * 100 / (100 + taxRate), 2, MidpointRounding.AwayFromZero);
            // The ids are converted from their string form, so the conversion does not depend on
            // the column's numeric type.
            rows.Add(new(Convert.ToInt64(rd.GetValue(0).ToString(), CultureInfo.InvariantCulture), rd.GetString(1), rd.GetDateTime(2), rd.GetString(3),
                Convert.ToInt64(rd.GetValue(4).ToString(), CultureInfo.InvariantCulture), rd.GetString(5), rd.GetString(6),
                quantity, unitPrice, tax, fee, net, taxRate, value, rd.GetString(12)));
        }
        // When no rows match, the result is an empty list rather than null.
        return rows;
    }
}
