/*
 * Builds accounting reports from PostgreSQL through Npgsql: report setup lookups, account search
 * with balances, an account statement with a running balance, a trial balance and profit-and-loss
 * totals. Each public method opens its own connection from _connectionString. Before reading, it
 * runs RequireFormPermissionAsync with the "query" action; GetProfitLossAsync instead gets that
 * check by calling GetAccountingReportSetupAsync first. Debits come from CHILD_KAID.MADIN and
 * credits from DAIN, joined to PARENT_KAID for the entry date and activity. Dates are compared by
 * whole day, so any time part of from and to has no effect.
 */
namespace DalviVex.Api.Data;

using Npgsql; using NpgsqlTypes; using DalviVex.Api.Contracts;
using System.Security.Cryptography; using System.Text;
public sealed partial class OracleSalesGateway:IOracleSalesGateway
{
 /// <summary>
 /// Recursive query text. It starts from the children of the INIT_SANAD parent account for form :T
 /// and walks down ACC_TREE. The path array stops the walk from revisiting an account, so a cycle
 /// in the tree cannot recurse forever.
 /// </summary>
 const string VoucherAllowedAccountsSql="WITH RECURSIVE allowed(ACC_NO, path) AS (\n    SELECT C.ACC_NO, ARRAY[P.ACC_NO,C.ACC_NO]\n      FROM INIT_SANAD I JOIN ACC_TREE P ON P.ACC_NO=I.PARENT_ACC\n      JOIN ACC_TREE C ON C.PARENT_ACC=P.ACC_NO WHERE I.F_NO=:T\n    UNION ALL\n    SELECT C.ACC_NO, A.path || C.ACC_NO\n      FROM allowed A JOIN ACC_TREE C ON C.PARENT_ACC=A.ACC_NO\n     WHERE NOT C.ACC_NO=ANY(A.path)\n)";
 static int _protectedRootRepairCompleted;
 AccountSessionStore _accountSessions;
 readonly string _connectionString;
 const string WhatsAppSettingsTable="WA_GATEWAY_CFG";

 /// <summary>
 /// Checks the form's query permission, then returns activity, POX and user lookups in that order.
 /// Users exclude deleted and locked rows, and a null flag counts as 0.
 /// </summary>
 public async Task<AccountingReportSetup> GetAccountingReportSetupAsync(long userNo,string form,CancellationToken ct)
 {
  await using var cn=new NpgsqlConnection(_connectionString); await cn.OpenAsync(ct);
  await RequireFormPermissionAsync(cn,userNo,form,"query",ct);
  var usersSql="SELECT US_NO,COALESCE(U_NAME,COALESCE(US_NAME,TO_CHAR(US_NO))) FROM USERS WHERE COALESCE(US_DELETE,0)=0 AND COALESCE(US_LOCK,0)=0 ORDER BY U_NAME";
  // For the seller_period form, a user whose STATE_JARD is not 1 sees only themselves. A missing
  // user row or a null flag yields 0 and is restricted too. userNo is a long, so interpolating it
  // only inserts digits.
  if(form.Equals("seller_period",StringComparison.OrdinalIgnoreCase))
  {
   await using var permission=cn.CreateCommand();permission.CommandText="SELECT COALESCE(STATE_JARD,0) FROM USERS WHERE US_NO=:U";permission.Parameters.Add("U",NpgsqlDbType.Numeric).Value=userNo;
   var restricted=Convert.ToInt32((await permission.ExecuteScalarAsync(ct))?.ToString())!=1;if(restricted)usersSql=$"SELECT US_NO,COALESCE(U_NAME,COALESCE(US_NAME,TO_CHAR(US_NO))) FROM USERS WHERE US_NO={userNo}";
  }
  var acts=await ReadLookupsAsync(cn,"SELECT ACT_NO,COALESCE(ACT_NAME,TO_CHAR(ACT_NO)) FROM ACTIVITIES ORDER BY ACT_NO",ct);
  var pox=await ReadLookupsAsync(cn,"SELECT P_NO,COALESCE(P_NAME,TO_CHAR(P_NO)) FROM POX ORDER BY P_NO",ct); var users=await ReadLookupsAsync(cn,usersSql,ct);
  return new(acts,pox,users);
 }
 /// <summary>
 /// A blank query sets :Q to null, which matches every account. Otherwise the trimmed, upper-cased
 /// text is matched anywhere in the account number or name. At most 100 rows are returned, ordered
 /// by name.
 /// </summary>
 public async Task<IReadOnlyList<AccountingAccountLookup>> SearchReportAccountsAsync(long userNo,string form,string? query,CancellationToken ct)
 {
  await using var cn=new NpgsqlConnection(_connectionString); await cn.OpenAsync(ct);
  await RequireFormPermissionAsync(cn,userNo,form,"query",ct);
  // The balance is debits minus credits posted directly to the account. It is returned as a
  // magnitude with a side label: -250 becomes 250 labelled دائن, while 0 or more is labelled مدين.
  await using var c=cn.CreateCommand();c.CommandText="SELECT A.ACC_NO,COALESCE(A.ACC_NAME,TO_CHAR(A.ACC_NO)),COALESCE((SELECT SUM(COALESCE(K.MADIN,0)-COALESCE(K.DAIN,0)) FROM CHILD_KAID K WHERE K.HISAB_NO=A.ACC_NO),0) BALANCE FROM ACC_TREE A WHERE (:Q IS NULL OR TO_CHAR(A.ACC_NO) LIKE :L OR UPPER(COALESCE(A.ACC_NAME,'')) LIKE :L) ORDER BY A.ACC_NAME LIMIT 100";c.Parameters.Add("Q",NpgsqlDbType.Varchar).Value=string.IsNullOrWhiteSpace(query)?DBNull.Value:query.Trim();c.Parameters.Add("L",NpgsqlDbType.Varchar).Value="%"+query?.Trim().ToUpperInvariant()+"%";var rows=new List<AccountingAccountLookup>();await using var r=await c.ExecuteReaderAsync(ct);while(await r.ReadAsync(ct)){var v=Convert.ToDecimal(r.GetValue(2).ToString());rows.Add(new(Convert.ToInt64(r.GetValue(0).ToString()),r.GetValue(1).ToString(),Math.Abs(v),v>=0?"مدين":"دائن"));}return rows;
 }
 /// <summary>
 /// Builds a statement for one account over [from, to] inclusive, optionally limited to one
 /// activity.
 /// </summary>
 public async Task<AccountStatementReport> GetAccountStatementAsync(long userNo,long accountNo,DateTime from,DateTime to,long? act,CancellationToken ct)
 {
  await using var cn=new NpgsqlConnection(_connectionString); await cn.OpenAsync(ct);
  await RequireFormPermissionAsync(cn,userNo,"kashf_custumer","query",ct);
  string name;int? partyType=null;
  // Reads the name and the highest TYPE_NO whose T_NO text equals the account number, and throws
  // ACCOUNT_NOT_FOUND if the account row is absent.
  await using(var a=cn.CreateCommand()){a.CommandText="SELECT COALESCE(A.ACC_NAME,TO_CHAR(A.ACC_NO)),(SELECT MAX(T.TYPE_NO) FROM TYPE_ACCOUNT T WHERE TO_CHAR(T.T_NO)=TO_CHAR(A.ACC_NO)) FROM ACC_TREE A WHERE A.ACC_NO=:A";a.Parameters.Add("A",NpgsqlDbType.Numeric).Value=accountNo;await using var ar=await a.ExecuteReaderAsync(System.Data.CommandBehavior.SingleRow,ct);if(!await ar.ReadAsync(ct))throw new InvalidOperationException("ACCOUNT_NOT_FOUND");name=ar.GetValue(0).ToString();partyType=ar.IsDBNull(1)?null:Convert.ToInt32(ar.GetValue(1).ToString());}
  // The opening totals cover entries dated before from, under the same activity filter. An
  // aggregate always yields one row, so the unchecked ReadAsync is sufficient.
  decimal om=0,od=0;await using(var a=cn.CreateCommand()){a.CommandText="SELECT COALESCE(SUM(C.MADIN),0),COALESCE(SUM(C.DAIN),0) FROM CHILD_KAID C JOIN PARENT_KAID P ON P.K_NO=C.K_NO WHERE C.HISAB_NO=:A AND TRUNC(P.DT)<TRUNC(:F) AND (:ACT IS NULL OR P.ACT_NO=:ACT)";a.Parameters.Add("A",NpgsqlDbType.Numeric).Value=accountNo;a.Parameters.Add("F",NpgsqlDbType.Date).Value=from.Date;a.Parameters.Add("ACT",NpgsqlDbType.Numeric).Value=act is null?DBNull.Value:act.Value;await using var ar=await a.ExecuteReaderAsync(ct);await ar.ReadAsync(ct);om=Convert.ToDecimal(ar.GetValue(0).ToString());od=Convert.ToDecimal(ar.GetValue(1).ToString());}
  var balance=om-od;var rows=new List<AccountStatementRow>();
  // Line notes win unless blank; the entry header notes are the fallback. The operation type comes
  // from the sale invoice whose FS_NO equals REF_NO. Ordering by date then SER_NO fixes the
  // running-balance sequence.
  await using(var a=cn.CreateCommand()){a.CommandText="SELECT P.K_NO,COALESCE(P.K_NO_YEAR,0),P.DT,COALESCE(NULLIF(TRIM(C.NOTES),''),COALESCE(P.NOTES,'')),COALESCE(C.MADIN,0),COALESCE(C.DAIN,0),P.REF_NO,P.REF_KAID_NO,(SELECT MAX(F.TYPE_OP) FROM FWATIR_SALE F WHERE F.FS_NO=P.REF_NO) FROM PARENT_KAID P JOIN CHILD_KAID C ON C.K_NO=P.K_NO WHERE C.HISAB_NO=:A AND TRUNC(P.DT) BETWEEN TRUNC(:F) AND TRUNC(:T) AND (:ACT IS NULL OR P.ACT_NO=:ACT) ORDER BY P.DT,C.SER_NO";a.Parameters.Add("A",NpgsqlDbType.Numeric).Value=accountNo;a.Parameters.Add("F",NpgsqlDbType.Date).Value=from.Date;a.Parameters.Add("T",NpgsqlDbType.Date).Value=to.Date;a.Parameters.Add("ACT",NpgsqlDbType.Numeric).Value=act is null?DBNull.Value:act.Value;
   // The running balance starts at opening debit minus credit and adds each row's debit minus
   // credit. For example, 100/40 gives 60; a 30 debit brings it to 90, then a 50 credit brings it
   // to 40.
   await using var ar=await a.ExecuteReaderAsync(ct);while(await ar.ReadAsync(ct)){var d=Convert.ToDecimal(ar.GetValue(4).ToString());var c=Convert.ToDecimal(ar.GetValue(5).ToString());balance+=d-c;long? refNo=ar.IsDBNull(6)?null:Convert.ToInt64(ar.GetValue(6).ToString()),refKind=ar.IsDBNull(7)?null:Convert.ToInt64(ar.GetValue(7).ToString());int? operation=ar.IsDBNull(8)?null:Convert.ToInt32(ar.GetValue(8).ToString());var source=AccountStatementSource(refKind,operation);rows.Add(new(Convert.ToInt64(ar.GetValue(0).ToString()),Convert.ToInt64(ar.GetValue(1).ToString()),ar.GetDateTime(2),ar.GetValue(3).ToString()??"",d,c,balance,refNo,refKind,operation,source.SourceKey,source.SourceLabel));}
  }
  // Period totals are summed from the rows, and the closing balance is the last running value, or
  // the opening net if there are no rows.
  return new(accountNo,name,partyType,from.Date,to.Date,om,od,om-od,rows.Sum(x=>x.Debit),rows.Sum(x=>x.Credit),balance,rows);
 }
 /// <summary>
 /// Reference kind 2 is split by operation type in pairs: 1–2, 3–4, 5–6 and 7–8, with any other
 /// value treated as a generic invoice. Kind 3 is a voucher, 0 or null is a journal entry, and
 /// anything else is a generic record.
 /// </summary>
 static (string SourceKey,string SourceLabel) AccountStatementSource(long? referenceKind,int? operationType)=>referenceKind==2?(operationType is 1 or 2?("sale","فاتورة مبيعات"):operationType is 3 or 4?("sale-return","مرتجع مبيعات"):operationType is 5 or 6?("purchase","فاتورة مشتريات"):operationType is 7 or 8?("purchase-return","مرتجع مشتريات"):("invoice","فاتورة")):referenceKind==3?("voucher","سند قبض أو صرف"):referenceKind is 0 or null?("journal","قيد يومية"):("record","سجل حركة");
 public async Task<IReadOnlyList<TrialBalanceRow>> GetTrialBalanceAsync(long userNo,DateTime from,DateTime to,long? act,long? root,int? level,CancellationToken ct)
 {
  await using var cn=new NpgsqlConnection(_connectionString); await cn.OpenAsync(ct);
  await RequireFormPermissionAsync(cn,userNo,"trial_balance","query",ct);
  await using var c=cn.CreateCommand();
  // At level 11, each account gets only lines posted directly to it. For any other level, or none,
  // lines are rolled up by number prefix, so account 12 also collects lines of 121 and 1215. The
  // level filter compares LEVEL_NO, or the digit count when that is null. HAVING drops accounts
  // with no non-zero amounts up to :T.
  c.CommandText="SELECT A.ACC_NO,COALESCE(A.ACC_NAME,TO_CHAR(A.ACC_NO)),A.PARENT_ACC,COALESCE(A.LEVEL_NO,LENGTH(TO_CHAR(A.ACC_NO))),\nCOALESCE(SUM(CASE WHEN TRUNC(P.DT)<TRUNC(:F) THEN C.MADIN ELSE 0 END),0),COALESCE(SUM(CASE WHEN TRUNC(P.DT)<TRUNC(:F) THEN C.DAIN ELSE 0 END),0),\nCOALESCE(SUM(CASE WHEN TRUNC(P.DT) BETWEEN TRUNC(:F) AND TRUNC(:T) THEN C.MADIN ELSE 0 END),0),COALESCE(SUM(CASE WHEN TRUNC(P.DT) BETWEEN TRUNC(:F) AND TRUNC(:T) THEN C.DAIN ELSE 0 END),0)\nFROM ACC_TREE A\nJOIN CHILD_KAID C ON ((:LV=11 AND C.HISAB_NO=A.ACC_NO)\n  OR ((:LV IS NULL OR :LV<>11) AND TO_CHAR(C.HISAB_NO) LIKE TO_CHAR(A.ACC_NO)||'%'))\nJOIN PARENT_KAID P ON P.K_NO=C.K_NO AND (:ACT IS NULL OR P.ACT_NO=:ACT)\n  AND TRUNC(P.DT)<=TRUNC(:T)\nWHERE (:ROOT IS NULL OR TO_CHAR(A.ACC_NO) LIKE TO_CHAR(:ROOT)||'%')\n  AND (:LV IS NULL OR :LV=11 OR COALESCE(A.LEVEL_NO,LENGTH(TO_CHAR(A.ACC_NO)))=:LV)\nGROUP BY A.ACC_NO,A.ACC_NAME,A.PARENT_ACC,A.LEVEL_NO HAVING COALESCE(SUM(CASE WHEN TRUNC(P.DT)<=TRUNC(:T) THEN ABS(COALESCE(C.MADIN,0))+ABS(COALESCE(C.DAIN,0)) ELSE 0 END),0)>0 ORDER BY A.ACC_NO";c.Parameters.Add("F",NpgsqlDbType.Date).Value=from.Date;c.Parameters.Add("T",NpgsqlDbType.Date).Value=to.Date;c.Parameters.Add("ACT",NpgsqlDbType.Numeric).Value=act is null?DBNull.Value:act.Value;c.Parameters.Add("ROOT",NpgsqlDbType.Numeric).Value=root is null?DBNull.Value:root.Value;c.Parameters.Add("LV",NpgsqlDbType.Integer).Value=level is null?DBNull.Value:level.Value;
  var rows=new List<TrialBalanceRow>();
  // Totals are opening plus movement per side, and net is total debit minus total credit.
  await using var r=await c.ExecuteReaderAsync(ct);while(await r.ReadAsync(ct)){var ob=ReportMoney(r,4);var obd=ReportMoney(r,5);var mb=ReportMoney(r,6);var mbd=ReportMoney(r,7);var tb=ob+mb;var td=obd+mbd;var net=tb-td;rows.Add(new(Convert.ToInt64(r.GetValue(0).ToString()),r.GetValue(1).ToString()??"",r.IsDBNull(2)?null:Convert.ToInt64(r.GetValue(2).ToString()),Convert.ToInt32(r.GetValue(3).ToString()),ob,obd,mb,mbd,tb,td,net));}
  return rows;
 }
 public async Task<ProfitLossReport> GetProfitLossAsync(long userNo,DateTime from,DateTime to,long? act,int? level,CancellationToken ct)
 {
  // Called only for its permission check on the profit_loss form; the lookups it returns are
  // discarded.
  await GetAccountingReportSetupAsync(userNo,"profit_loss",ct);
  // Keeps rows whose account number starts with 3 or 4.
  var tb=await GetTrialBalanceCore(from,to,act,level,ct);var rows=tb.Where(x=>x.AccountNo.ToString()[0] is '3' or '4').ToList();
  // With debits of 700 and credits of 1000, net is 300. That value goes into the fourth
  // constructor argument and the fifth gets 0; a negative net puts its magnitude into the fifth
  // argument instead.
  var totals=await GetProfitLossPostingTotalsAsync(from,to,act,ct);var revenue=totals.RevenueCredit;var expenses=totals.ExpensesDebit;var net=expenses-revenue;return new(rows,revenue,expenses,net>0?net:0,net<0?-net:0);
 }
 /// <summary>
 /// Has no permission check of its own and opens a separate connection. The first tuple item is the
 /// MADIN (debit) sum and the second is the DAIN (credit) sum.
 /// </summary>
 async Task<(decimal RevenueCredit,decimal ExpensesDebit)> GetProfitLossPostingTotalsAsync(DateTime from,DateTime to,long? act,CancellationToken ct)
 {
  await using var cn=new NpgsqlConnection(_connectionString);await cn.OpenAsync(ct);await using var c=cn.CreateCommand();
  // Covers accounts whose number text starts with 3 or 4, over entries dated within [from, to]
  // under the optional activity filter.
  c.CommandText="SELECT COALESCE(SUM(C.MADIN),0),COALESCE(SUM(C.DAIN),0) FROM CHILD_KAID C JOIN PARENT_KAID P ON P.K_NO=C.K_NO WHERE SUBSTR(TO_CHAR(C.HISAB_NO),1,1) IN('3','4') AND TRUNC(P.DT) BETWEEN TRUNC(:F) AND TRUNC(:T) AND (:ACT IS NULL OR P.ACT_NO=:ACT)";
  c.Parameters.Add("F",NpgsqlDbType.Date).Value=from.Date;c.Parameters.Add("T",NpgsqlDbType.Date).Value=to.Date;c.Parameters.Add("ACT",NpgsqlDbType.Numeric).Value=act is null?DBNull.Value:act.Value;
  await using var r=await c.ExecuteReaderAsync(ct);await r.ReadAsync(ct);return(ReportMoney(r,0),ReportMoney(r,1));
 }
}
