/*
 * Loads one saved sale for a user as a single record built from four queries on one connection,
 * run in order. The user query must come first, because its branch and all-branches flag limit the
 * header search. The header's SaleNo then keys the optional tailoring-order query and the line
 * query. The method throws if the user is not active and returns null if no header matches, in
 * which case no later query runs.
 */
using System.Text.Json;
using Npgsql;
using NpgsqlTypes;
using DalviVex.Api.Contracts;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway:IOracleSalesGateway
{
    public async Task<SavedSale?> GetSavedSaleAsync(long userNo,long saleNo,
        CancellationToken cancellationToken)
    {
        // One connection serves all four commands in sequence and is disposed when the method
        // returns.
        await using var c=new NpgsqlConnection(_connectionString);
        await c.OpenAsync(cancellationToken);
        long branch;
        bool allBranches;
        await using(var cmd=c.CreateCommand())
        {
            cmd.CommandText=
                "SELECT COALESCE(F_POX,0),COALESCE(STATE_JARD,0) FROM USERS WHERE US_NO=:U AND COALESCE(US_LOCK,0)=0 AND COALESCE(US_DELETE,0)=0";
            cmd.Parameters.Add("U",NpgsqlDbType.Bigint).Value=userNo;
            var reader=await cmd.ExecuteReaderAsync(System.Data.CommandBehavior.SingleRow,
                cancellationToken);
            await using(reader)
            {
                // No row means the user is missing, locked (US_LOCK not 0) or deleted (US_DELETE
                // not 0).
                if(!await reader.ReadAsync(cancellationToken))
                    throw new InvalidOperationException("ACTIVE_USER_NOT_FOUND");
                branch=Convert.ToInt64(reader.GetValue(0));
                // Only a STATE_JARD of exactly 1 lifts the branch limit; any other value restricts
                // the search to the user's F_POX branch.
                allBranches=Convert.ToInt64(reader.GetValue(1))==1;
            }
        }
        SavedSale? sale;
        await using(var cmd=c.CreateCommand())
        {
            // The header can match by P_NO text or by FS_NO. The ORDER BY ranks P_NO matches
            // first, then the newest date, so LIMIT 1 picks, say, P_NO '500' over another row
            // whose FS_NO is 500. COALESCE(F_DELETE,1)=1 keeps rows whose F_DELETE is null or 1.
            cmd.CommandText=
                """
                SELECT F.FS_NO,COALESCE(F.P_NO,TO_CHAR(F.FS_NO)),F.FS_DATE,F.TYPE_OP,F.T_NO,
                       COALESCE(F.CUST_NAME,'عميل نقدي'),COALESCE(F.MOBILNO,''),COALESCE(F.VATID,''),
                       COALESCE(F.DISCOUNT,0),C.CONSUMER_NAME,C.NATIONALITY,C.IDENTITY_TYPE,
                       C.IDENTITY_NUMBER,C.ADDRESS,O.SHOW_EXTRA_DETAILS
                  FROM FWATIR_SALE F
                  LEFT JOIN pritezo.jewelry_sale_consumers C ON C.SALE_NO=F.FS_NO
                  LEFT JOIN pritezo.jewelry_sale_invoice_options O ON O.SALE_NO=F.FS_NO
                 WHERE (TO_CHAR(F.P_NO)=:P_NO OR F.FS_NO=:FS_NO)
                   AND F.TYPE_OP IN (1,2)
                   AND (:ALL_BRANCHES=1 OR F.F_POX=:P)
                   AND COALESCE(F.F_DELETE,1)=1
                 ORDER BY CASE WHEN TO_CHAR(F.P_NO)=:P_NO THEN 0 ELSE 1 END,
                          F.FS_DATE DESC,F.FS_NO DESC
                 LIMIT 1
                """;
            // The same number is bound twice: as text to compare with TO_CHAR(P_NO), and as bigint
            // for FS_NO.
            cmd.Parameters.Add("P_NO",NpgsqlDbType.Varchar).Value=saleNo.ToString();
            cmd.Parameters.Add("FS_NO",NpgsqlDbType.Bigint).Value=saleNo;
            // Bound as 0 or 1 because the SQL tests :ALL_BRANCHES=1.
            cmd.Parameters.Add("ALL_BRANCHES",NpgsqlDbType.Integer).Value=allBranches?1:0;
            cmd.Parameters.Add("P",NpgsqlDbType.Bigint).Value=branch;
            var reader=await cmd.ExecuteReaderAsync(System.Data.CommandBehavior.SingleRow,
                cancellationToken);
            await using(reader)
            {
                // The consumer and option columns come from LEFT JOINs, so they stay null when a
                // sale has no such row.
                string? StrH(int i)=>reader.IsDBNull(i)?null:reader.GetString(i);
                if(!await reader.ReadAsync(cancellationToken))return null;
                var no=Convert.ToInt64(reader.GetValue(0));
                // TYPE_OP is limited to 1 or 2 by the WHERE clause, so it maps to 0 for 1 and to 1
                // for 2.
                sale=new(no,reader.GetValue(1).ToString()??"",Convert.ToDateTime(reader.GetValue(2)),
                    Convert.ToInt32(reader.GetValue(3))==1?0:1,
                    reader.IsDBNull(4)?null:Convert.ToInt64(reader.GetValue(4)),
                    reader.GetValue(5).ToString()??"",reader.GetValue(6).ToString()??"",
                    reader.GetValue(7).ToString()??"",Convert.ToDecimal(reader.GetValue(8)),
                    StrH(9),StrH(10),StrH(11),
                    StrH(12),StrH(13),
                    reader.IsDBNull(14)?null:reader.GetBoolean(14),[]);
            }
        }
        await using(var cmd=c.CreateCommand())
        {
            // to_regclass yields null for a missing table, so the tailoring-order query only runs
            // where that table exists and cannot fail for lack of it.
            cmd.CommandText="SELECT to_regclass('pritezo.tailoring_sale_orders') IS NOT NULL";
            if((bool)(await cmd.ExecuteScalarAsync(cancellationToken)??false))
            {
                await using var order=c.CreateCommand();
                order.CommandText=
                    "SELECT delivery_date,deposit_amount FROM pritezo.tailoring_sale_orders WHERE sale_no=:S";
                order.Parameters.Add("S",NpgsqlDbType.Bigint).Value=sale.SaleNo;
                await using var r=await order.ExecuteReaderAsync(
                    System.Data.CommandBehavior.SingleRow,cancellationToken);
                // With no order row, the tailoring fields keep the values set in the constructor
                // above.
                if(await r.ReadAsync(cancellationToken))
                    sale=sale with{TailoringDeliveryDate=r.IsDBNull(0)?null:r.GetDateTime(0),
                        TailoringDeposit=r.GetDecimal(1)};
            }
        }
        var lines=new List<SavedSaleLine>();
        await using(var cmd=c.CreateCommand())
        {
            // The unit value is TOTAL/ADAD, or the barcode's TOTAL (default 1) when ADAD is 0. The
            // stored TXT wins over the computed amount. For example, TOTAL 30 and ADAD 3 give 10;
            // with COST_BEFOR 2 and TEXPERCENT 15, the amount is ROUND(2*10*115/100,2) = 23.00.
            cmd.CommandText=
                """
                SELECT D.IT_NO,COALESCE(D.BARCODE,TO_CHAR(D.IT_NO)),COALESCE(D.IT_NAME,''),
                       COALESCE(A.AL_NAME,COALESCE(B.UNITS,'وحدة')),
                       CASE WHEN COALESCE(D.ADAD,0)=0 THEN COALESCE(B.TOTAL,1)
                            ELSE COALESCE(D.TOTAL,0)/D.ADAD END,
                       COALESCE(D.ADAD,0),
                       COALESCE(D.TXT,ROUND(D.COST_BEFOR*(CASE WHEN COALESCE(D.ADAD,0)=0
                           THEN COALESCE(B.TOTAL,1) ELSE COALESCE(D.TOTAL,0)/D.ADAD END)
                           *(100+COALESCE(D.TEXPERCENT,0))/100,2)),
                       COALESCE(D.TEXPERCENT,0),
                       J.KARAT,J.PIECES,J.WEIGHT_GRAMS,J.INCLUSIVE_TOTAL,
                       J.METAL_TYPE,J.ITEM_CONDITION,J.MAKER_MARK,J.OTHER_WEIGHT_GRAMS,
                       J.STONE_NAME,J.STONE_KIND,J.STONE_WEIGHT_CARATS,J.STONE_WEIGHT_GRAMS,
                       J.STONE_COLOR,J.STONE_CUT,J.STONE_CLARITY,J.STONE_DEFECTS,J.STONE_CERTIFICATE,
                       TS.PERSON_NO,TS.PERSON_NAME,TS.MEASUREMENT_UNIT,
                       TS.MEASUREMENTS::text,TS.SPECIFICATIONS::text,TS.FIELD_DEFINITIONS::text,
                       COALESCE(D.TOBACCO_FEE,0)
                  FROM TAFASIL_SALE D
                  LEFT JOIN BAR_ITEMS B ON B.IT_NO=D.IT_NO AND B.BAR_NO=D.BARCODE
                  LEFT JOIN ALWAHDA A ON TO_CHAR(A.AL_NO)=B.UNITS
                  LEFT JOIN pritezo.jewelry_sale_lines J ON J.SALE_NO=D.FS_NO AND J.LINE_NO=COALESCE(D.M,0)
                  LEFT JOIN pritezo.tailoring_sale_lines TS ON TS.SALE_NO=D.FS_NO AND TS.LINE_NO=COALESCE(D.M,0)
                 WHERE D.FS_NO=:F
                 ORDER BY COALESCE(D.M,0),D.IT_NO
                """;
            cmd.Parameters.Add("F",NpgsqlDbType.Bigint).Value=sale.SaleNo;
            await using var r=await cmd.ExecuteReaderAsync(cancellationToken);
            // StrO turns null into an empty string, unlike StrH above, so the jewelry text fields
            // are never null.
            string StrO(int i)=>r.IsDBNull(i)?"":r.GetString(i);
            int? IntO(int i)=>r.IsDBNull(i)?null:Convert.ToInt32(r.GetValue(i));
            decimal? DecO(int i)=>r.IsDBNull(i)?null:Convert.ToDecimal(r.GetValue(i));
            while(await r.ReadAsync(cancellationToken))
            {
                lines.Add(new(Convert.ToInt64(r.GetValue(0)),r.GetValue(1).ToString()??"",
                    r.GetValue(2).ToString()??"",r.GetValue(3).ToString()??"",
                    Convert.ToDecimal(r.GetValue(4)),Convert.ToDecimal(r.GetValue(5)),
                    Convert.ToDecimal(r.GetValue(6)),Convert.ToDecimal(r.GetValue(7)),
                    IntO(8),IntO(9),DecO(10),DecO(11),StrO(12),StrO(13),StrO(14),
                    DecO(15),StrO(16),StrO(17),DecO(18),DecO(19),StrO(20),StrO(21),StrO(22),
                    StrO(23),StrO(24),
                    r.IsDBNull(27)?null:new TailoringLineDetails(r.IsDBNull(25)?null:Convert.ToInt64(r.GetValue(25)),
                        StrO(26),r.GetString(27),
                        JsonSerializer.Deserialize<Dictionary<string,decimal>>(r.GetString(28))??[],
                        JsonSerializer.Deserialize<Dictionary<string,string>>(r.GetString(29))??[],
                        JsonSerializer.Deserialize<List<TailoringFieldDefinition>>(
                            r.GetString(30),new System.Text.Json.JsonSerializerOptions(
                                System.Text.Json.JsonSerializerDefaults.Web))??[]),
                    Convert.ToDecimal(r.GetValue(31))));
            }
        }
        // The header's empty line list is replaced by the rows read above, in line-number then
        // item order.
        return sale with{Lines=lines};
    }
}
