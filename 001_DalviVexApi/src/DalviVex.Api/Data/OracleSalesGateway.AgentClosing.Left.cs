/*
 * Builds the agent cash-closing dashboard and the breakdown of one past closing from invoice and
 * voucher tables. Both methods key on HARAKA rows, whose LSALE and LSANAD hold document-number
 * bounds per agent. The dashboard totals the documents numbered after the agent's latest HARAKA
 * row. The details list the documents between the previous row's bounds and the chosen row's
 * bounds. Access rules are enforced by returning null: a caller whose MANAGER flag is not 1 only
 * sees their own data.
 */
using System.Text;
using System.Data;
using System.Globalization;
using Npgsql;
using NpgsqlTypes;
using DalviVex.Api.Contracts;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway : IOracleSalesGateway
{
    /// <summary>
    /// Returns null, rather than throwing, when the caller is missing, locked or deleted, or is a
    /// non-manager asking for another agent.
    /// </summary>
    public async Task<AgentClosingDashboard?> GetAgentClosingDashboardAsync(long userNo, long? selectedUserNo, CancellationToken cancellationToken)
    {
        await using var connection = new NpgsqlConnection(_connectionString);
        await connection.OpenAsync(cancellationToken);
        // Both commands run inside one read-committed transaction on this connection.
        await using var tx = connection.BeginTransaction(IsolationLevel.ReadCommitted);
        await using(var user=connection.CreateCommand())
        {
            user.Transaction=tx;
            user.CommandText="SELECT COALESCE(MANAGER,0) FROM USERS WHERE US_NO=:U AND COALESCE(US_LOCK,0)=0 AND COALESCE(US_DELETE,0)=0";
            user.Parameters.Add("U",NpgsqlDbType.Numeric).Value=userNo;
            var value=await user.ExecuteScalarAsync(cancellationToken);
            // A missing active user yields a null scalar and ends the call with null.
            if(value is null)return null;
            var isManager=Convert.ToInt64(value.ToString())==1;
            // Managers may pick any agent. A non-manager's selectedUserNo must be null or their
            // own number.
            if(!isManager && selectedUserNo is not null && selectedUserNo!=userNo)return null;
        }
        var target=selectedUserNo??userNo;
        await using var command=connection.CreateCommand();
        command.Transaction=tx;
        // The agents CTE keeps every unlocked, undeleted non-manager plus the target, so a manager
        // chosen as target still appears. LAST_SALE and LAST_RECEIPT come from the user's HARAKA
        // row with the highest IDNO, or 0 when there is none. Only FWATIR_SALE rows with FS_NO
        // above LAST_SALE are joined. DOC_TOTAL is AMOUNT+NETTAX; when that sum is 0 or null, it
        // is the detail lines' COST_BEFOR*TOTAL*(1+TEXPERCENT/100) rounded to 2. For example, cost
        // 10, total 3 and rate 15 give 34.50.
        command.CommandText="""
WITH agents AS (
  SELECT u.US_NO US_NO,u.USER_NAME,COALESCE(u.F_POX,w.DEFULT_P,0) POS_NO,COALESCE(u.HISAB_NO,c.HISAB_NO,0) CREDIT_CASH_HISAB,
         COALESCE(h.LSALE,0) LAST_SALE,COALESCE(h.LSANAD,0) LAST_RECEIPT,
         COALESCE(a.ARNAME,'') CASH_NAME,COALESCE(w.ARNAME,w.NAME,'') POS_NAME,COALESCE(c.ARNAME,'') CREDIT_CASH_NAME
    FROM USERS u LEFT JOIN HARAKA h ON h.US_NO=u.US_NO AND h.IDNO=(SELECT MAX(IDNO) FROM HARAKA H2 WHERE H2.US_NO=u.US_NO)
    LEFT JOIN POS_USERS pu ON pu.USERS_NO=u.US_NO AND pu.POS_NO=u.F_POX AND COALESCE(pu.DELETE_ROW,0)=0
    LEFT JOIN WAREHOSE_TYPES w ON w.W_NO=u.F_POX
    LEFT JOIN INIT_CREDIET c ON c.C_NO=w.DEFULT_C
    LEFT JOIN ACCOUNTS a ON a.ACT_NO=c.HISAB_NO
   WHERE COALESCE(u.US_LOCK,0)=0 AND COALESCE(u.US_DELETE,0)=0 AND (COALESCE(u.MANAGER,0)=0 OR u.US_NO=:SELECTED)
)
SELECT agents.*,
       COALESCE((SELECT MIN(FS_NO) FROM FWATIR_SALE WHERE COALESCE(US_NO,USER_NO)=agents.US_NO AND TYPE_OP IN(1,2,3,4,9) AND COALESCE(F_DELETE,1)=1 AND FS_NO>agents.LAST_SALE),0),
       COALESCE((SELECT MAX(FS_NO) FROM FWATIR_SALE WHERE COALESCE(US_NO,USER_NO)=agents.US_NO AND TYPE_OP IN(1,2,3,4,9) AND COALESCE(F_DELETE,1)=1 AND FS_NO>agents.LAST_SALE),0),
       COUNT(CASE WHEN s.TYPE_OP IN(1,2) THEN 1 END),COUNT(CASE WHEN s.TYPE_OP IN(3,4) THEN 1 END),
       COALESCE(SUM(CASE WHEN s.TYPE_OP=1 THEN s.DOC_TOTAL ELSE 0 END),0),COALESCE(SUM(CASE WHEN s.TYPE_OP=2 THEN s.DOC_TOTAL ELSE 0 END),0),
       COALESCE(SUM(CASE WHEN s.TYPE_OP=3 THEN s.DOC_TOTAL ELSE 0 END),0),COALESCE(SUM(CASE WHEN s.TYPE_OP=4 THEN s.DOC_TOTAL ELSE 0 END),0),
       COALESCE(SUM(CASE WHEN s.TYPE_OP=9 AND s.TW_NO IS NOT NULL AND s.P_NO IS NOT NULL THEN s.DOC_TOTAL ELSE 0 END),0),
       COALESCE(SUM(CASE WHEN s.TYPE_OP=1 THEN GREATEST(s.DOC_TOTAL-COALESCE(s.NETWORK,0),0) ELSE 0 END),0),
       COALESCE(SUM(CASE WHEN s.TYPE_OP=1 THEN LEAST(GREATEST(COALESCE(s.NETWORK,0),0),s.DOC_TOTAL) ELSE 0 END),0),
       COUNT(CASE WHEN s.TYPE_OP=1 AND GREATEST(s.DOC_TOTAL-COALESCE(s.NETWORK,0),0)>0 THEN 1 END),
       COUNT(CASE WHEN s.TYPE_OP=1 AND COALESCE(s.NETWORK,0)>0 THEN 1 END)
  FROM agents LEFT JOIN (
    SELECT COALESCE(F.US_NO,F.USER_NO) US_NO,F.TYPE_OP,F.FS_NO,F.NETWORK,F.TW_NO,F.P_NO,
      COALESCE(NULLIF(COALESCE(F.AMOUNT,0)+COALESCE(F.NETTAX,0),0),
        COALESCE((SELECT ROUND(SUM(COALESCE(D.COST_BEFOR,0)*COALESCE(D.TOTAL,0)*(1+COALESCE(D.TEXPERCENT,0)/100)),2) FROM TAFASIL_SALE D WHERE D.FS_NO=F.FS_NO),0)) DOC_TOTAL
      FROM FWATIR_SALE F WHERE F.TYPE_OP IN(1,2,3,4,9) AND COALESCE(F.F_DELETE,1)=1
  ) s ON s.US_NO=agents.US_NO AND s.FS_NO>agents.LAST_SALE
 GROUP BY agents.US_NO,agents.USER_NAME,agents.POS_NO,agents.CREDIT_CASH_HISAB,agents.LAST_SALE,agents.LAST_RECEIPT,agents.CASH_NAME,agents.POS_NAME,agents.CREDIT_CASH_NAME
 ORDER BY agents.USER_NAME
""";
        // SELECTED is the target and is used only to keep that user in agents even when they are a
        // manager.
        command.Parameters.Add("SELECTED",NpgsqlDbType.Numeric).Value=target;
        // When the target's row does not come back, defaultAgent stays userNo and name stays
        // empty.
        var history=new List<AgentClosingHistory>();var summaries=new List<AgentClosingSummary>();string name="";long defaultAgent=userNo;
        await using(var result=await command.ExecuteReaderAsync(cancellationToken))while(await result.ReadAsync(cancellationToken))
        {
            // Columns 0 to 8 come from agents.*, and columns 9 to 21 are the computed columns in
            // SELECT order.
            var agentNo=Convert.ToInt64(result.GetValue(0).ToString());
            var posNo=Convert.ToInt64(result.GetValue(2).ToString());
            var lastReceipt=Convert.ToInt64(result.GetValue(5).ToString());
            var cashName=result.GetString(6);var posName=result.GetString(7);var creditCashName=result.GetString(8);
            var fromDocument=Convert.ToInt64(result.GetValue(9).ToString());
            var toDocument=Convert.ToInt64(result.GetValue(10).ToString());
            var saleCount=Convert.ToInt32(result.GetValue(11).ToString());
            var returnCount=Convert.ToInt32(result.GetValue(12).ToString());
            var cashSales=Convert.ToDecimal(result.GetValue(13).ToString());
            var creditSales=Convert.ToDecimal(result.GetValue(14).ToString());
            var cashReturns=Convert.ToDecimal(result.GetValue(15).ToString());
            var creditReturns=Convert.ToDecimal(result.GetValue(16).ToString());
            // Column 17 sums TYPE_OP 9 documents that have both TW_NO and P_NO. Any positive sum
            // sets the reservation flag on the history item.
            var reservations=Convert.ToDecimal(result.GetValue(17).ToString());
            // For TYPE_OP 1, the cash column is DOC_TOTAL minus NETWORK floored at 0, and the
            // network column is NETWORK clamped to the range 0 to DOC_TOTAL. A total of 100 with
            // NETWORK 30 gives 70 and 30; with NETWORK 130 it gives 0 and 100.
            var cash=Convert.ToDecimal(result.GetValue(18).ToString());
            var network=Convert.ToDecimal(result.GetValue(19).ToString());
            var cashPaymentCount=Convert.ToInt32(result.GetValue(20).ToString());
            var networkPaymentCount=Convert.ToInt32(result.GetValue(21).ToString());
            var canClose=toDocument>0;
            var sales=cashSales+creditSales;
            var returns=cashReturns+creditReturns;
            // When every DOC_TOTAL is 0 or more, cash plus network equals the TYPE_OP 1 total, so
            // the history total reduces to cash sales plus credit sales. A fromDocument of 0
            // becomes null.
            var item=new AgentClosingHistory(agentNo,result.GetString(1),posNo,cashName,posName,creditCashName,lastReceipt>0,fromDocument>0?fromDocument:null,toDocument,null,saleCount,returnCount,canClose,cash,creditSales,network,cash+creditSales+network,0m,returns,sales-returns,cashPaymentCount,networkPaymentCount,reservations>0,creditSales);
            // Only the target's row enters history and sets the returned name.
            if(agentNo==target){name=item.UserName;defaultAgent=agentNo;history.Add(item);}
            // Summaries take every agent that can close, not only the target.
            if(canClose)summaries.Add(new AgentClosingSummary(fromDocument,toDocument,saleCount,returnCount,cashSales,creditSales,cashReturns,creditReturns,reservations,0m,0,0,sales,returns,sales-returns,canClose){CashCollected=cash,NetworkSales=network,CashPaymentCount=cashPaymentCount,NetworkPaymentCount=networkPaymentCount});
        }
        return new AgentClosingDashboard(defaultAgent,target,name,summaries,history);
    }

    /// <summary>
    /// Returns null when the closing number is unknown, or when the closing belongs to another
    /// agent and the caller's MANAGER flag is not 1.
    /// </summary>
    public async Task<AgentClosingDetails?> GetAgentClosingDetailsAsync(long userNo, long closingNo, CancellationToken ct)
    {
        await using var cn=new NpgsqlConnection(_connectionString);
        await cn.OpenAsync(ct);
        long agentUser;
        DateTime date;
        decimal cashSales=0,receipts=0,returns=0,networkSales=0;
        await using(var header=cn.CreateCommand())
        {
            header.CommandText="SELECT US_NO,DT,SALE_CASH,SANAD_IN,RETURN_SALE_CASH,COALESCE(NETWORK_SALE_CASH,0) FROM HARAKA WHERE IDNO=:I";
            header.Parameters.Add("I",NpgsqlDbType.Numeric).Value=closingNo;
            await using var r=await header.ExecuteReaderAsync(CommandBehavior.SingleRow,ct);
            if(!await r.ReadAsync(ct))return null;
            agentUser=Convert.ToInt64(r.GetValue(0).ToString());
            date=Convert.ToDateTime(r.GetValue(1).ToString());
            cashSales=Convert.ToDecimal(r.GetValue(2).ToString());
            receipts=Convert.ToDecimal(r.GetValue(3).ToString());
            returns=Convert.ToDecimal(r.GetValue(4).ToString());
            networkSales=Convert.ToDecimal(r.GetValue(5).ToString());
        }
        if(agentUser!=userNo)await using(var allowed=cn.CreateCommand())
        {
            allowed.CommandText="SELECT COALESCE(MANAGER,0) FROM USERS WHERE US_NO=:U";
            allowed.Parameters.Add("U",NpgsqlDbType.Numeric).Value=userNo;
            // Convert.ToInt64 of a null string gives 0, so a caller with no USERS row also fails
            // this check.
            if(Convert.ToInt64((await allowed.ExecuteScalarAsync(ct))?.ToString())!=1)return null;
        }
        // The name is empty when the agent's user row is gone.
        var name="";await using(var nameCommand=cn.CreateCommand()){nameCommand.CommandText="SELECT USER_NAME FROM USERS WHERE US_NO=:U";nameCommand.Parameters.Add("U",NpgsqlDbType.Numeric).Value=agentUser;name=(await nameCommand.ExecuteScalarAsync(ct))?.ToString()??"";}
        var lines=new List<AgentClosingDetailLine>();await using(var command=cn.CreateCommand())
        {
            // The prev CTE takes the highest LSALE and LSANAD among the agent's other HARAKA rows
            // dated on or before this closing. A line is kept when its OP_NO is above prev's bound
            // and at most the closing's own bound, using sale bounds for TYPE 1 to 4 and 9 and
            // receipt bounds otherwise. With prev LSALE 100 and closing LSALE 140, invoices 101 to
            // 140 are listed. Returns (types 3 and 4) are negated, and a voucher is negated when
            // its DAIN is the agent's HISAB_NO.
            command.CommandText="""
WITH closed AS(SELECT US_NO,DT LAST_DATE,LSALE,LSANAD FROM HARAKA WHERE IDNO=:I AND US_NO=:U),
prev AS(SELECT COALESCE(MAX(h.LSALE),0) LAST_SALE,COALESCE(MAX(h.LSANAD),0) LAST_RECEIPT FROM HARAKA h JOIN closed c ON c.US_NO=h.US_NO WHERE h.DT<=c.LAST_DATE AND h.IDNO<>:I),
mov AS(
SELECT COALESCE(F.US_NO,F.USER_NO) US_NO,F.TYPE_OP TYPE,'مبيعات' MOVEMENT,F.BILL_NO REF,F.FS_NO OP_NO,T.AC_NAME PARTY,F.DATEF DT,COALESCE(F.MEMO,'') DETAILS,COALESCE(F.AMOUNT,0) CASH,COALESCE(F.MADFOC,0) CARD,COALESCE(F.TOTAL_DESCOUNT,0) DISCOUNT,COALESCE(F.AMOUNT,0) NET,COALESCE(F.TOTAL_COST,0) COST FROM FWATIR_SALE F LEFT JOIN ACCOUNTS T ON T.ACT_NO=F.CUST_NO WHERE F.TYPE_OP=1
UNION ALL SELECT COALESCE(F.US_NO,F.USER_NO),F.TYPE_OP,'مبيعات آجلة',F.BILL_NO,F.FS_NO,T.AC_NAME,F.DATEF,COALESCE(F.MEMO,''),0,0,COALESCE(F.TOTAL_DESCOUNT,0),COALESCE(F.AMOUNT,0),COALESCE(F.TOTAL_COST,0) FROM FWATIR_SALE F LEFT JOIN ACCOUNTS T ON T.ACT_NO=F.CUST_NO WHERE F.TYPE_OP=2
UNION ALL SELECT COALESCE(F.US_NO,F.USER_NO),3,'مردود مبيعات نقدي',F.BILL_NO,F.FS_NO,T.AC_NAME,F.DATEF,COALESCE(F.MEMO,''),-COALESCE(F.AMOUNT,0),0,0,-COALESCE(F.AMOUNT,0),-COALESCE(F.TOTAL_COST,0) FROM FWATIR_SALE F LEFT JOIN ACCOUNTS T ON T.ACT_NO=F.CUST_NO WHERE F.TYPE_OP=3
UNION ALL SELECT COALESCE(F.US_NO,F.USER_NO),4,'مردود مبيعات آجل',F.BILL_NO,F.FS_NO,T.AC_NAME,F.DATEF,COALESCE(F.MEMO,''),0,0,0,-COALESCE(F.AMOUNT,0),-COALESCE(F.TOTAL_COST,0) FROM FWATIR_SALE F LEFT JOIN ACCOUNTS T ON T.ACT_NO=F.CUST_NO WHERE F.TYPE_OP=4
UNION ALL SELECT COALESCE(S.US_NO,S.USER_NO),S.S_TYPE,CASE WHEN S.S_TYPE=1 THEN 'مقبوضات' ELSE 'مدفوعات' END,S.S_NO,S.S_NO,T.AC_NAME,S.DAT,COALESCE(S.TEXT_BODY,''),CASE WHEN S.DAIN IN(SELECT HISAB_NO FROM USERS WHERE US_NO=:U) THEN -COALESCE(S.COST,0) ELSE COALESCE(S.COST,0) END,0,0,CASE WHEN S.DAIN IN(SELECT HISAB_NO FROM USERS WHERE US_NO=:U) THEN -COALESCE(S.COST,0) ELSE COALESCE(S.COST,0) END,0 FROM SANAD S JOIN closed c ON c.US_NO=COALESCE(S.US_NO,S.USER_NO) LEFT JOIN ACCOUNTS T ON T.ACT_NO=CASE WHEN S.S_TYPE=1 THEN S.DAIN WHEN S.MADIN IN(SELECT HISAB_NO FROM USERS WHERE US_NO=c.US_NO) THEN S.DAIN ELSE S.MADIN END
WHERE S.S_DELETE=1 AND S.S_TYPE IN(1,2) AND S.DAT<=c.LAST_DATE AND(S.MADIN IN(SELECT HISAB_NO FROM USERS WHERE US_NO=c.US_NO) OR S.DAIN IN(SELECT HISAB_NO FROM USERS WHERE US_NO=c.US_NO))
) SELECT TYPE,MOVEMENT,REF,OP_NO,PARTY,DT,DETAILS,CASH,CARD,DISCOUNT,NET,COST FROM mov WHERE US_NO=:U
AND OP_NO > CASE WHEN TYPE IN(1,2,3,4,9) THEN (SELECT LAST_SALE FROM prev) ELSE (SELECT LAST_RECEIPT FROM prev) END
AND OP_NO <= CASE WHEN TYPE IN(1,2,3,4,9) THEN (SELECT LSALE FROM closed) ELSE (SELECT LSANAD FROM closed) END
ORDER BY DT,OP_NO
""";
            command.Parameters.Add("I",NpgsqlDbType.Numeric).Value=closingNo;
            // U is bound to the closing's own agent rather than the caller, so a manager sees that
            // agent's lines.
            command.Parameters.Add("U",NpgsqlDbType.Numeric).Value=agentUser;
            await using var reader=await command.ExecuteReaderAsync(ct);
            while(await reader.ReadAsync(ct))
            {
                var net=Convert.ToDecimal(reader.GetValue(10).ToString());
                var cost=Convert.ToDecimal(reader.GetValue(11).ToString());
                // The line total is CASH plus CARD. The last two values are NET again and NET
                // minus COST.
                lines.Add(new AgentClosingDetailLine(Convert.ToInt32(reader.GetValue(0).ToString()),reader.GetString(1),reader.GetString(2),Convert.ToInt64(reader.GetValue(3).ToString()),reader.IsDBNull(4)?"":reader.GetString(4),Convert.ToDateTime(reader.GetValue(5).ToString()),reader.GetString(6),Convert.ToDecimal(reader.GetValue(7).ToString()),Convert.ToDecimal(reader.GetValue(8).ToString()),Convert.ToDecimal(reader.GetValue(9).ToString()),net,Convert.ToDecimal(reader.GetValue(7).ToString())+Convert.ToDecimal(reader.GetValue(8).ToString()),net,net-cost));
            }
        }
        // invoices sums line totals per Type 1 to 4, and money sums Net per Type 1 and 2. A Type
        // absent from the lines reads as 0 in the lookups below.
        var invoices=lines.Where(x=>x.Type is 1 or 2 or 3 or 4).GroupBy(x=>x.Type).Select(x=>new AgentClosingGroup(x.Key,x.Count(),x.Sum(y=>y.Total))).ToList();
        var money=lines.Where(x=>x.Type is 1 or 2).GroupBy(x=>x.Type).Select(x=>new AgentClosingGroup(x.Key,x.Count(),x.Sum(y=>y.Net))).ToList();
        var purchases=lines.Where(x=>x.Type is 5 or 6).GroupBy(x=>x.Type).Select(x=>new AgentClosingGroup(x.Key,x.Count(),x.Sum(y=>y.Net))).ToList();
        var sales=invoices.FirstOrDefault(x=>x.Type==1)?.Total??0;var salesReturn=invoices.FirstOrDefault(x=>x.Type==3)?.Total??0;
        var receiptsReceived=money.FirstOrDefault(x=>x.Type==1)?.Total??0;var paymentsMade=money.FirstOrDefault(x=>x.Type==2)?.Total??0;
        // documentsActual is sales minus salesReturn plus receiptsReceived minus paymentsMade,
        // taken from those group sums.
        var documentsActual=sales-salesReturn+receiptsReceived-paymentsMade;
        // The header's SANAD_IN, RETURN_SALE_CASH, SALE_CASH and NETWORK_SALE_CASH are returned
        // alongside the figures computed from the lines.
        return new AgentClosingDetails(closingNo,agentUser,name,date,invoices,money,purchases,lines,sales,salesReturn,receiptsReceived,paymentsMade,documentsActual,sales-salesReturn,receipts,paymentsMade,cashSales,returns,networkSales);
    }
}
