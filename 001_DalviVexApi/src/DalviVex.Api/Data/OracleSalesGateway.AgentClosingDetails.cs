/*
 * Loads one agent closing header with the user's name, then adds to it the sale and voucher
 * operations in the header's number ranges, cash and network totals for cash sales, a monthly
 * target, a month-to-date achieved amount and guidance text. Every query runs in turn on the one
 * connection opened at the start. Each later step reads fields of the header built by the first
 * query, so that read must come first. The method returns null when the closing is not found or
 * the caller may not see it.
 */
using Npgsql;
using System.Data;
using DalviVex.Api.Contracts;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway : IOracleSalesGateway
{
    public async Task<AgentClosingDetails?> GetAgentClosingDetailsAsync(long userNo, long closingNo, CancellationToken ct = default)
    {
        await using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync(ct);

        await using var cmd = conn.CreateCommand();
        // The caller sees their own closing, or any closing if their USERS row has MANAGER or
        // STATE_JARD set to 1; otherwise no row comes back and the method returns null. The
        // COALESCE defaults (current local time, zeros) keep DBNull away from the conversions
        // below, since DBNull turns into an empty string that Convert cannot parse.
        cmd.CommandText = """
SELECT H.IDNO,H.US_NO,COALESCE(U.U_NAME,U.US_NAME),COALESCE(H.DT,LOCALTIMESTAMP),COALESCE(H.FSALE,0),COALESCE(H.LSALE,0),COALESCE(H.FSANAD,0),COALESCE(H.LSANAD,0),COALESCE(H.SALE_CASH,0),COALESCE(H.SALE_CREDIT,0),COALESCE(H.RETURN_SALE_CASH,0),COALESCE(H.RETURN_SALE_CREDIT,0),COALESCE(H.HAJZ_CASH,0),COALESCE(H.SANAD_IN,0) FROM HARAKA H JOIN USERS U ON U.US_NO=H.US_NO WHERE H.IDNO=:C AND (H.US_NO=:ACTOR OR EXISTS(SELECT 1 FROM USERS X WHERE X.US_NO=:ACTOR AND (COALESCE(X.MANAGER,0)=1 OR COALESCE(X.STATE_JARD,0)=1)))
""";
        cmd.Parameters.Add("C", NpgsqlTypes.NpgsqlDbType.Bigint).Value = closingNo;
        cmd.Parameters.Add("ACTOR", NpgsqlTypes.NpgsqlDbType.Bigint).Value = userNo;
        AgentClosingDetails? details=null;
        // SingleRow means only the first matching row is read.
        await using(var reader=await cmd.ExecuteReaderAsync(CommandBehavior.SingleRow,ct))
        {
            if(await reader.ReadAsync(ct))
            {
                // Values go through ToString before Convert, so any numeric type the driver
                // returns converts the same way.
                var f=Convert.ToInt64(reader.GetValue(0).ToString());
                var l=Convert.ToInt64(reader.GetValue(1).ToString());
                // The name is U_NAME, or US_NAME when U_NAME is null.
                var u=reader.GetValue(2).ToString()??string.Empty;
                details=new(f,l,u,Convert.ToDateTime(reader.GetValue(3)),Convert.ToInt64(reader.GetValue(4).ToString()),Convert.ToInt64(reader.GetValue(5).ToString()),Convert.ToInt64(reader.GetValue(6).ToString()),Convert.ToInt64(reader.GetValue(7).ToString()),Convert.ToDecimal(reader.GetValue(8).ToString()),Convert.ToDecimal(reader.GetValue(9).ToString()),Convert.ToDecimal(reader.GetValue(10).ToString()),Convert.ToDecimal(reader.GetValue(11).ToString()),Convert.ToDecimal(reader.GetValue(12).ToString()),Convert.ToDecimal(reader.GetValue(13).ToString()));
            }
        }
        if(details==null)return null;
        var ops=new List<AgentClosingOperation>();
        // Sales are listed only when the first number is positive and the range is not reversed; a
        // header with 0 leaves the list empty.
        if(details.FirstRecord>0&&details.LastRecord>=details.FirstRecord)
        {
            await using var opCmd=conn.CreateCommand();
            // The amount is AMOUNT+NETTAX unless that sum is 0; then it is the sum of line
            // cost×quantity×(1+tax%/100), rounded to 2 places. For example, one line of 10×3 at
            // 15% gives 34.50. Only invoices with F_DELETE null or 1 count, sorted by type and
            // then number.
            opCmd.CommandText="""
SELECT F.FS_NO,F.FS_DATE,CASE F.TYPE_OP WHEN 1 THEN 'مبيعات نقدية' WHEN 2 THEN 'مبيعات آجلة' WHEN 3 THEN 'مرتجع مبيعات نقدي' WHEN 4 THEN 'مرتجع مبيعات آجل' WHEN 9 THEN 'حجز كميات' ELSE 'عملية' END,COALESCE(F.CUST_NAME,COALESCE(T.T_NAME,'نقدي')),
       COALESCE(NULLIF(COALESCE(F.AMOUNT,0)+COALESCE(F.NETTAX,0),0),
           COALESCE((SELECT ROUND(SUM(COALESCE(D.COST_BEFOR,0)*COALESCE(D.TOTAL,0)*(1+COALESCE(D.TEXPERCENT,0)/100)),2) FROM TAFASIL_SALE D WHERE D.FS_NO=F.FS_NO),0))
FROM FWATIR_SALE F LEFT JOIN TYPE_ACCOUNT T ON T.T_NO=F.T_NO
WHERE COALESCE(F.US_NO,F.USER_NO)=:U AND F.FS_NO BETWEEN :F AND :L AND F.TYPE_OP IN(1,2,3,4,9) AND COALESCE(F.F_DELETE,1)=1 ORDER BY F.TYPE_OP,F.FS_NO
""";
            opCmd.Parameters.Add("U",NpgsqlTypes.NpgsqlDbType.Bigint).Value=details.UserNo;
            opCmd.Parameters.Add("F",NpgsqlTypes.NpgsqlDbType.Bigint).Value=details.FirstRecord;
            opCmd.Parameters.Add("L",NpgsqlTypes.NpgsqlDbType.Bigint).Value=details.LastRecord;
            // The constructor order is label, number, date, party, amount.
            await using var r=await opCmd.ExecuteReaderAsync(ct);while(await r.ReadAsync(ct))ops.Add(new(
                r.GetValue(2).ToString()!,Convert.ToInt64(r.GetValue(0).ToString()),Convert.ToDateTime(r.GetValue(1)),r.GetValue(3).ToString()!,Convert.ToDecimal(r.GetValue(4).ToString())));
        }
        // Vouchers use the same range rule on the receipt numbers.
        if(details.FirstReceipt>0&&details.LastReceipt>=details.FirstReceipt)
        {
            await using var may=conn.CreateCommand();
            // A voucher belongs to the user when the user's HISAB_NO is on either side. The
            // account name is looked up from DAIN for type 1 and from MADIN otherwise, and is
            // joined with the note by a dash when both exist.
            may.CommandText="""
SELECT S.S_NO,S.S_DATE,CASE S.S_TYPE WHEN 1 THEN 'سند قبض' WHEN 2 THEN 'سند صرف' ELSE 'سند' END,
       CASE WHEN T.T_NAME IS NULL THEN COALESCE(S.NOTE,'') WHEN S.NOTE IS NULL THEN T.T_NAME ELSE T.T_NAME||' — '||S.NOTE END,
       COALESCE(S.COST,0)
FROM SANAD S LEFT JOIN TYPE_ACCOUNT T ON T.T_NO=CASE WHEN S.S_TYPE=1 THEN S.DAIN ELSE S.MADIN END
WHERE S.S_NO BETWEEN :F AND :L AND COALESCE(S.S_DELETE,1)=1 AND S.S_TYPE IN(1,2)
  AND (S.MADIN IN(SELECT HISAB_NO FROM USERS WHERE US_NO=:U) OR S.DAIN IN(SELECT HISAB_NO FROM USERS WHERE US_NO=:U)) ORDER BY S.S_TYPE,S.S_NO
""";
            may.Parameters.Add("F",NpgsqlTypes.NpgsqlDbType.Bigint).Value=details.FirstReceipt;
            may.Parameters.Add("L",NpgsqlTypes.NpgsqlDbType.Bigint).Value=details.LastReceipt;
            may.Parameters.Add("U",NpgsqlTypes.NpgsqlDbType.Bigint).Value=details.UserNo;
            await using var r=await may.ExecuteReaderAsync(ct);while(await r.ReadAsync(ct))ops.Add(new(
                r.GetValue(2).ToString()!,Convert.ToInt64(r.GetValue(0).ToString()),Convert.ToDateTime(r.GetValue(1)),r.GetValue(3).ToString()!,Convert.ToDecimal(r.GetValue(4).ToString())));
        }
        // A zero reservation total is rebuilt from operations whose label equals the one the sales
        // query's CASE gives TYPE_OP 9, so the two literals must stay identical.
        if(details.Reservations==0)
            details=details with{Reservations=ops.Where(x=>x.OperationType=="حجز كميات").Sum(x=>x.Amount)};
        // These stay 0 when the sales range is not valid.
        decimal target=0,cash=0,network=0;int cashCount=0,networkCount=0;
        if(details.FirstRecord>0&&details.LastRecord>=details.FirstRecord)
        {
            await using var agg=conn.CreateCommand();
            // For cash sales (TYPE_OP 1) the document total is found as above. The cash part is
            // max(total−NETWORK, 0) and the network part is NETWORK clamped to [0, total]. With
            // total 100: NETWORK 30 gives 70 and 30, and NETWORK 130 gives 0 and 100. The counts
            // are invoices with a positive cash part and with a positive NETWORK.
            agg.CommandText="""
SELECT COALESCE(SUM(GREATEST(DOC_TOTAL-COALESCE(NETWORK,0),0)),0),
       COALESCE(SUM(LEAST(GREATEST(COALESCE(NETWORK,0),0),DOC_TOTAL)),0),
       COUNT(CASE WHEN GREATEST(DOC_TOTAL-COALESCE(NETWORK,0),0)>0 THEN 1 END),
       COUNT(CASE WHEN COALESCE(NETWORK,0)>0 THEN 1 END)
  FROM (
    SELECT F.*,
           COALESCE(NULLIF(COALESCE(F.AMOUNT,0)+COALESCE(F.NETTAX,0),0),
             COALESCE((SELECT ROUND(SUM(COALESCE(D.COST_BEFOR,0)*COALESCE(D.TOTAL,0)*(1+COALESCE(D.TEXPERCENT,0)/100)),2)
                         FROM TAFASIL_SALE D WHERE D.FS_NO=F.FS_NO),0)) DOC_TOTAL
      FROM FWATIR_SALE F
     WHERE COALESCE(F.US_NO,F.USER_NO)=:U AND F.FS_NO BETWEEN :F AND :L
       AND F.TYPE_OP=1 AND COALESCE(F.F_DELETE,1)=1
  ) X
""";
            agg.Parameters.Add("U",NpgsqlTypes.NpgsqlDbType.Bigint).Value=details.UserNo;
            agg.Parameters.Add("F",NpgsqlTypes.NpgsqlDbType.Bigint).Value=details.FirstRecord;
            agg.Parameters.Add("L",NpgsqlTypes.NpgsqlDbType.Bigint).Value=details.LastRecord;
            await using var r=await agg.ExecuteReaderAsync(CommandBehavior.SingleRow,ct);
            if(await r.ReadAsync(ct)){cash=Convert.ToDecimal(r.GetValue(0).ToString());network=Convert.ToDecimal(r.GetValue(1).ToString());cashCount=Convert.ToInt32(r.GetValue(2).ToString());networkCount=Convert.ToInt32(r.GetValue(3).ToString());}
        }
        // The target table may not exist; error 42P01 (undefined table) is swallowed and the
        // target stays 0.
        try
        {
            await using var sql=conn.CreateCommand();
            sql.CommandText="SELECT COALESCE(MAX(TARGET_AMOUNT),0) FROM SP_MONTHLY_TARGET WHERE USER_NO=:U AND TARGET_YEAR=:Y AND TARGET_MONTH=:M";
            sql.Parameters.Add("U",NpgsqlTypes.NpgsqlDbType.Bigint).Value=details.UserNo;
            sql.Parameters.Add("Y",NpgsqlTypes.NpgsqlDbType.Integer).Value=details.Date.Year;
            sql.Parameters.Add("M",NpgsqlTypes.NpgsqlDbType.Integer).Value=details.Date.Month;
            // A null scalar becomes "0", so target ends as 0.
            target=Convert.ToDecimal(await sql.ExecuteScalarAsync(ct)??"0");
        }
        catch (PostgresException e) when (e.SqlState == "42P01") { }
        await using(var achieved=conn.CreateCommand())
        {
            // Achieved is the sum of three parts, all from the first of the closing month through
            // the closing day: unrounded line totals of type 1 and type 9 invoices, plus receipt
            // vouchers (S_TYPE 1) filtered by USER_NO. Unlike the queries above, it has no AMOUNT
            // fallback.
            achieved.CommandText="""
SELECT COALESCE((SELECT SUM(X.V) FROM FWATIR_SALE F JOIN(SELECT FS_NO,SUM(COALESCE(COST_BEFOR,0)*COALESCE(TOTAL,0)*(1+COALESCE(TEXPERCENT,0)/100)) V FROM TAFASIL_SALE GROUP BY FS_NO)X ON X.FS_NO=F.FS_NO WHERE COALESCE(F.F_DELETE,1)=1 AND F.TYPE_OP=1 AND COALESCE(F.US_NO,F.USER_NO)=:U AND TRUNC(F.FS_DATE) BETWEEN TRUNC(:D1,'MM') AND TRUNC(:D1)),0)
     + COALESCE((SELECT SUM(X.V) FROM FWATIR_SALE F JOIN(SELECT FS_NO,SUM(COALESCE(COST_BEFOR,0)*COALESCE(TOTAL,0)*(1+COALESCE(TEXPERCENT,0)/100)) V FROM TAFASIL_SALE GROUP BY FS_NO)X ON X.FS_NO=F.FS_NO WHERE COALESCE(F.F_DELETE,1)=1 AND F.TYPE_OP=9 AND COALESCE(F.US_NO,F.USER_NO)=:U AND TRUNC(F.FS_DATE) BETWEEN TRUNC(:D1,'MM') AND TRUNC(:D1)),0)
     + COALESCE((SELECT SUM(S.COST) FROM SANAD S WHERE COALESCE(S.S_DELETE,1)=1 AND S.S_TYPE=1 AND S.USER_NO=:U AND TRUNC(S.S_DATE) BETWEEN TRUNC(:D1,'MM') AND TRUNC(:D1)),0)
  FROM DUAL
""";
            achieved.Parameters.Add("U",NpgsqlTypes.NpgsqlDbType.Bigint).Value=details.UserNo;
            // Only the date is passed, with kind set to Unspecified to fit the Timestamp parameter
            // type.
            achieved.Parameters.Add("D1",NpgsqlTypes.NpgsqlDbType.Timestamp).Value=DateTime.SpecifyKind(details.Date.Date,DateTimeKind.Unspecified);
            var achievedValue=Convert.ToDecimal(await achieved.ExecuteScalarAsync(ct)??"0");
            details=details with{Operations=ops,
                MonthlyTarget=target,CashCollected=cash,NetworkSales=network,CashPaymentCount=cashCount,NetworkPaymentCount=networkCount,
                MonthlyAchieved=achievedValue,
                TargetYear=details.Date.Year,TargetMonth=details.Date.Month};
            // Guidance is built last because it reads the finished record, including target and
            // achieved.
            var guidance=AgentClosingGuidance.Create(details);
            details=details with{GuidanceTitle=guidance.Title,GuidanceMessage=guidance.Message,GuidanceLevel=guidance.Level};
        }
        return details;
    }
}
