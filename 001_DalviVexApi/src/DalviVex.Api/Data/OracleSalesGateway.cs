/*
 * Serves the voucher screens' database reads and writes over PostgreSQL through Npgsql. Every
 * public method opens its own connection and passes RequireFormPermissionAsync for the "sanad"
 * form before any other query. The receipt and payment root accounts stored in INIT_SANAD under
 * F_NO 1 and 2 drive the rest: SaveVoucherAccountRootsAsync replaces them in one serializable
 * transaction and reads them back. Account search and ValidateVoucherRestrictedAccountAsync filter
 * through VoucherAllowedAccountsSql, which binds :T to the voucher type. The two table locks keep
 * a root save and a restricted-account check from overlapping.
 */
using Npgsql; using DalviVex.Api.Contracts;
namespace DalviVex.Api.Data;
public sealed partial class OracleSalesGateway:IOracleSalesGateway{
 public async Task<AccountingVoucherSetup> GetAccountingVoucherSetupAsync(long userNo,CancellationToken ct){
  await using var cn=new NpgsqlConnection(_connectionString);await cn.OpenAsync(ct);
  await RequireFormPermissionAsync(cn,userNo,"sanad","query",ct);
  await using(var u=cn.CreateCommand()){u.CommandText="SELECT COALESCE(ACT_NO,1) FROM USERS WHERE US_NO=:U AND COALESCE(US_LOCK,0)=0 AND COALESCE(US_DELETE,0)=0";
  // A missing user, or one whose lock or delete flag is nonzero, returns no row, so the null
  // scalar throws ACTIVE_USER_NOT_FOUND; a null flag counts as 0.
  u.Parameters.Add("U",NpgsqlTypes.NpgsqlDbType.Bigint).Value=userNo;var a=(await u.ExecuteScalarAsync(ct))?.ToString() ?? throw new InvalidOperationException("ACTIVE_USER_NOT_FOUND");long activity=Convert.ToInt64(a);}
  var rows=new List<MasterLookup>();await using var q=cn.CreateCommand();q.CommandText="SELECT ACT_NO,COALESCE(ACT_NAME,TO_CHAR(ACT_NO)) FROM ACTIVITIES ORDER BY ACT_NO";
  await using var r=await q.ExecuteReaderAsync(ct);while(await r.ReadAsync(ct))rows.Add(new(Convert.ToInt64(r.GetValue(0).ToString()),r.GetValue(1).ToString(),null));
  // The default activity is set only when exactly one activity exists; with three activities it is
  // 0 and the caller must pick one.
  return new(rows.Count==1?rows[0].No:0,rows);
 }
 public async Task<IReadOnlyList<AccountingAccountLookup>> SearchAccountingAccountsAsync(long userNo,string? query,int voucherType,bool debitSide,CancellationToken ct){
  if(voucherType is not (1 or 2))throw new InvalidOperationException("VOUCHER_TYPE_INVALID");
  await using var cn=new NpgsqlConnection(_connectionString);await cn.OpenAsync(ct);
  await RequireFormPermissionAsync(cn,userNo,"sanad","query",ct);
  // Only the debit side of type 1 and the credit side of type 2 are narrowed to the allowed
  // accounts; the other side lists every leaf account.
  bool restrict=voucherType==1 && debitSide || voucherType==2 && !debitSide;var rows=new List<AccountingAccountLookup>();
  await using var c=cn.CreateCommand();
  // Lists only leaf accounts, those that no row names as parent, at most 80 of them; each balance
  // is the sum of debit minus credit over CHILD_KAID lines, and 0 when there are none.
  c.CommandText=(restrict?VoucherAllowedAccountsSql:"")+"SELECT A.ACC_NO,COALESCE(A.ACC_NAME,TO_CHAR(A.ACC_NO)),"
   +"COALESCE((SELECT SUM(COALESCE(K.MADIN,0)-COALESCE(K.DAIN,0)) FROM CHILD_KAID K WHERE K.HISAB_NO=A.ACC_NO),0) BALANCE "
   +"FROM ACC_TREE A WHERE NOT EXISTS(SELECT 1 FROM ACC_TREE C WHERE C.PARENT_ACC=A.ACC_NO) "
   +(restrict?"AND A.ACC_NO IN(SELECT ACC_NO FROM allowed) ":"")
   +"AND (:Q IS NULL OR TO_CHAR(A.ACC_NO) LIKE :L OR UPPER(COALESCE(A.ACC_NAME,'')) LIKE :L) ORDER BY A.ACC_NAME LIMIT 80";
  if(restrict)c.Parameters.Add("T",NpgsqlTypes.NpgsqlDbType.Integer).Value=voucherType;
  // :Q is tested only for null, so a blank query turns the filter off; a query of " ab " gives Q
  // "ab" and L "%AB%".
  c.Parameters.Add("Q",NpgsqlTypes.NpgsqlDbType.Text).Value=string.IsNullOrWhiteSpace(query)?DBNull.Value:query.Trim();
  c.Parameters.Add("L",NpgsqlTypes.NpgsqlDbType.Text).Value="%"+query?.Trim().ToUpperInvariant()+"%";
  // The sign of the balance picks the side label and the amount is reported unsigned: -150 becomes
  // 150 with the second label, and 0 takes the first.
  await using var r=await c.ExecuteReaderAsync(ct);while(await r.ReadAsync(ct)){decimal b=Convert.ToDecimal(r.GetValue(2).ToString());rows.Add(new(Convert.ToInt64(r.GetValue(0).ToString()),r.GetValue(1).ToString(),Math.Abs(b),b>=0?"مدين":"دائن"));}return rows;
 }
 public async Task<VoucherAccountRootSetup> GetVoucherAccountRootsAsync(long userNo,CancellationToken ct){
  await using var cn=new NpgsqlConnection(_connectionString);await cn.OpenAsync(ct);
  await RequireFormPermissionAsync(cn,userNo,"sanad","query",ct);
  return await ReadVoucherAccountRootsAsync(cn,null,ct);
 }
 /// <summary>
 /// The transaction is optional so the same read serves plain lookups and the read-back inside a
 /// save. Rows with F_NO 1 become receipt roots and the rest, which can only be F_NO 2, payment
 /// roots. The left join keeps a root whose account is absent and shows its number as the name.
 /// </summary>
 static async Task<VoucherAccountRootSetup> ReadVoucherAccountRootsAsync(NpgsqlConnection cn,NpgsqlTransaction? tx,CancellationToken ct){
  var receipts=new List<MasterLookup>();var payments=new List<MasterLookup>();
  await using var c=cn.CreateCommand();c.Transaction=tx;
  c.CommandText="SELECT I.F_NO,I.PARENT_ACC,COALESCE(A.ACC_NAME,TO_CHAR(I.PARENT_ACC)) FROM INIT_SANAD I LEFT JOIN ACC_TREE A ON A.ACC_NO=I.PARENT_ACC WHERE I.F_NO IN(1,2) ORDER BY I.F_NO,I.PARENT_ACC";
  await using var r=await c.ExecuteReaderAsync(ct);while(await r.ReadAsync(ct)){var row=new MasterLookup(Convert.ToInt64(r.GetValue(1).ToString()),r.GetValue(2).ToString(),null);if(Convert.ToInt32(r.GetValue(0).ToString())==1)receipts.Add(row);else payments.Add(row);}
  return new(receipts,payments);
 }
 /// <summary>
 /// Offers only accounts that have children, the same test the save applies, and also requires the
 /// manager flag.
 /// </summary>
 public async Task<IReadOnlyList<MasterLookup>> SearchVoucherAccountRootOptionsAsync(long userNo,string? query,CancellationToken ct){
  await using var cn=new NpgsqlConnection(_connectionString);await cn.OpenAsync(ct);
  await RequireFormPermissionAsync(cn,userNo,"sanad","query",ct);
  await RequireVoucherRootManagerAsync(cn,null,userNo,ct);
  var rows=new List<MasterLookup>();await using var c=cn.CreateCommand();
  c.CommandText="SELECT A.ACC_NO,COALESCE(A.ACC_NAME,TO_CHAR(A.ACC_NO)) FROM ACC_TREE A "
   +"WHERE EXISTS(SELECT 1 FROM ACC_TREE C WHERE C.PARENT_ACC=A.ACC_NO) "
   +"AND (:Q IS NULL OR TO_CHAR(A.ACC_NO) LIKE :L OR UPPER(COALESCE(A.ACC_NAME,'')) LIKE :L) ORDER BY A.ACC_NAME LIMIT 80";
  c.Parameters.Add("Q",NpgsqlTypes.NpgsqlDbType.Text).Value=string.IsNullOrWhiteSpace(query)?DBNull.Value:query.Trim();
  c.Parameters.Add("L",NpgsqlTypes.NpgsqlDbType.Text).Value="%"+query?.Trim().ToUpperInvariant()+"%";
  await using var r=await c.ExecuteReaderAsync(ct);
  while(await r.ReadAsync(ct))rows.Add(new(Convert.ToInt64(r.GetValue(0).ToString()),r.GetValue(1).ToString(),null));
  return rows;
 }
 public async Task<VoucherAccountRootSetup> SaveVoucherAccountRootsAsync(VoucherAccountRootRequest x,CancellationToken ct){
  // Counts are checked before duplicates are removed, so each list must hold 1 to 30 positive
  // numbers as sent, even when the numbers repeat.
  if(x.ReceiptRootNos is null || x.PaymentRootNos is null || x.ReceiptRootNos.Count==0 || x.PaymentRootNos.Count==0
   || x.ReceiptRootNos.Count>30 || x.PaymentRootNos.Count>30 || x.ReceiptRootNos.Any(n=>n<=0)
   || x.PaymentRootNos.Any(n=>n<=0))throw new InvalidOperationException("VOUCHER_ROOTS_INVALID");
  var receiptRoots=x.ReceiptRootNos.Distinct().ToArray();var paymentRoots=x.PaymentRootNos.Distinct().ToArray();
  await using var cn=new NpgsqlConnection(_connectionString);await cn.OpenAsync(ct);
  // EXCLUSIVE mode conflicts with the SHARE lock taken during restricted-account validation, so a
  // save and a validation wait for each other instead of interleaving.
  await using var tx=cn.BeginTransaction(System.Data.IsolationLevel.Serializable);
  try{
   await RequireFormPermissionAsync(cn,x.UserNo,"sanad","update",ct,tx);
   await RequireVoucherRootManagerAsync(cn,tx,x.UserNo,ct);
   await using(var l=cn.CreateCommand()){l.Transaction=tx;l.CommandText="LOCK TABLE INIT_SANAD IN EXCLUSIVE MODE";await l.ExecuteNonQueryAsync(ct);}
   // An account listed as both receipt and payment root is checked once but is still inserted
   // under both types.
   foreach(var no in receiptRoots.Concat(paymentRoots).Distinct()){
    await using var c=cn.CreateCommand();c.Transaction=tx;c.CommandText="SELECT EXISTS(SELECT 1 FROM ACC_TREE A WHERE A.ACC_NO=:N AND EXISTS(SELECT 1 FROM ACC_TREE C WHERE C.PARENT_ACC=A.ACC_NO))";c.Parameters.Add("N",NpgsqlTypes.NpgsqlDbType.Bigint).Value=no;
    // Only a number that exists and has at least one child passes; a leaf or an unknown number
    // aborts with that number in the message.
    if(await c.ExecuteScalarAsync(ct) is not true)throw new InvalidOperationException($"VOUCHER_ROOT_NOT_PARENT:{no}");
   }
   // The whole set for both types is replaced, so a root left out of the request is dropped.
   await using(var d=cn.CreateCommand()){d.Transaction=tx;d.CommandText="DELETE FROM INIT_SANAD WHERE F_NO IN(1,2)";await d.ExecuteNonQueryAsync(ct);}
   foreach(var row in receiptRoots.Select(n=>(type:1,acc:n)).Concat(paymentRoots.Select(n=>(type:2,acc:n)))){
    await using var c=cn.CreateCommand();c.Transaction=tx;c.CommandText="INSERT INTO INIT_SANAD(F_NO,PARENT_ACC) VALUES(:T,:N)";
    c.Parameters.Add("T",NpgsqlTypes.NpgsqlDbType.Integer).Value=row.type;c.Parameters.Add("N",NpgsqlTypes.NpgsqlDbType.Bigint).Value=row.acc;
    await c.ExecuteNonQueryAsync(ct);
   }
   // The read-back runs on the same transaction before commit, so the result reflects exactly the
   // rows this save wrote.
   var saved=await ReadVoucherAccountRootsAsync(cn,tx,ct);await tx.CommitAsync(ct);return saved;
  }catch{await tx.RollbackAsync(ct);throw;}
 }
 static async Task RequireVoucherRootManagerAsync(NpgsqlConnection cn,NpgsqlTransaction? tx,long userNo,CancellationToken ct){
  await using var c=cn.CreateCommand();c.Transaction=tx;c.CommandText="SELECT COALESCE(MANAGER,0) FROM USERS WHERE US_NO=:U AND COALESCE(US_LOCK,0)=0 AND COALESCE(US_DELETE,0)=0";
  c.Parameters.Add("U",NpgsqlTypes.NpgsqlDbType.Bigint).Value=userNo;
  // A missing or inactive user yields a null scalar, which is read as "0" and refused the same way
  // as a non-manager.
  if(Convert.ToInt32((await c.ExecuteScalarAsync(ct))?.ToString() ?? "0")!=1)throw new UnauthorizedAccessException("VOUCHER_ROOT_MANAGER_REQUIRED");
 }
 /// <summary>
 /// Needs an open transaction so the SHARE lock lasts until the caller commits. A type with no
 /// roots gives its own error, separate from an account outside the allowed set.
 /// </summary>
 static async Task ValidateVoucherRestrictedAccountAsync(NpgsqlConnection cn,NpgsqlTransaction tx,int voucherType,long accountNo,CancellationToken ct){
  await using(var l=cn.CreateCommand()){l.Transaction=tx;l.CommandText="LOCK TABLE INIT_SANAD IN SHARE MODE";await l.ExecuteNonQueryAsync(ct);}
  await using(var c=cn.CreateCommand()){c.Transaction=tx;c.CommandText="SELECT EXISTS(SELECT 1 FROM INIT_SANAD WHERE F_NO=:T)";c.Parameters.Add("T",NpgsqlTypes.NpgsqlDbType.Integer).Value=voucherType;
   if(await c.ExecuteScalarAsync(ct) is not true)throw new InvalidOperationException("VOUCHER_ACCOUNT_ROOTS_NOT_CONFIGURED");
  }
  await using var v=cn.CreateCommand();v.Transaction=tx;
  v.CommandText=VoucherAllowedAccountsSql+"SELECT EXISTS(SELECT 1 FROM allowed WHERE ACC_NO=:N)";
  v.Parameters.Add("T",NpgsqlTypes.NpgsqlDbType.Integer).Value=voucherType;v.Parameters.Add("N",NpgsqlTypes.NpgsqlDbType.Bigint).Value=accountNo;
  if(await v.ExecuteScalarAsync(ct) is not true)throw new InvalidOperationException("VOUCHER_RESTRICTED_ACCOUNT_INVALID");
 }
 public async Task<IReadOnlyList<AccountingVoucherRow>> SearchAccountingVouchersAsync(long userNo,string? query,CancellationToken ct){
  await using var cn=new NpgsqlConnection(_connectionString);await cn.OpenAsync(ct);
  await RequireFormPermissionAsync(cn,userNo,"sanad","query",ct);
  var rows=new List<AccountingVoucherRow>();await using var c=cn.CreateCommand();
  // COALESCE(S_DELETE,1)=1 keeps rows whose flag is null or 1. Only types 1 and 2 are returned,
  // newest S_NO first, 100 at most. A null voucher number reads as 0, a null activity as 1 and a
  // null amount as 0.
  c.CommandText="SELECT S.S_NO,COALESCE(S.SANAD_NO,0),S.S_TYPE,S.S_DATE,COALESCE(S.ACT_NO,1),S.MADIN,COALESCE(M.ACC_NAME,TO_CHAR(S.MADIN)),S.DAIN,COALESCE(D.ACC_NAME,TO_CHAR(S.DAIN)),COALESCE(S.COST,0),COALESCE(TO_CHAR(S.SHIK_NO),''),COALESCE(S.NOTE,''),COALESCE(U.U_NAME,U.US_NAME) FROM SANAD S LEFT JOIN ACC_TREE M ON M.ACC_NO=S.MADIN LEFT JOIN ACC_TREE D ON D.ACC_NO=S.DAIN LEFT JOIN USERS U ON U.US_NO=S.USER_NO WHERE COALESCE(S.S_DELETE,1)=1 AND S.S_TYPE IN(1,2) AND (:Q IS NULL OR TO_CHAR(S.S_NO) LIKE :L OR TO_CHAR(S.SANAD_NO) LIKE :L OR UPPER(COALESCE(S.NOTE,'')) LIKE :L OR UPPER(COALESCE(M.ACC_NAME,'')) LIKE :L OR UPPER(COALESCE(D.ACC_NAME,'')) LIKE :L) ORDER BY S.S_NO DESC LIMIT 100";
  c.Parameters.Add("Q",NpgsqlTypes.NpgsqlDbType.Text).Value=string.IsNullOrWhiteSpace(query)?DBNull.Value:query.Trim();
  c.Parameters.Add("L",NpgsqlTypes.NpgsqlDbType.Text).Value="%"+query?.Trim().ToUpperInvariant()+"%";
  await using var r=await c.ExecuteReaderAsync(ct);while(await r.ReadAsync(ct))rows.Add(new(Convert.ToInt64(r.GetValue(0).ToString()),Convert.ToInt64(r.GetValue(1).ToString()),Convert.ToInt32(r.GetValue(2).ToString()),r.GetDateTime(3),Convert.ToInt64(r.GetValue(4).ToString()),Convert.ToInt64(r.GetValue(5).ToString()),r.GetValue(6).ToString(),Convert.ToInt64(r.GetValue(7).ToString()),r.GetValue(8).ToString(),Convert.ToDecimal(r.GetValue(9).ToString()),r.GetValue(10).ToString(),r.GetValue(11).ToString(),r.GetValue(12).ToString()));return rows;
 }
}
