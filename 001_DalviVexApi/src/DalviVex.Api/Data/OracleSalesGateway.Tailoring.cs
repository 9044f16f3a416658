/*
 * Stores the single-row invoice report preferences, lists failed ZATCA submission attempts, and
 * manages tailoring field definitions and per-customer person profiles in PostgreSQL, plus
 * positional row readers for parties and companies. Each public method opens its own connection.
 * Tailoring calls first pass SQL gate checks that the user is active and that a TYPE_REPORT row
 * has business activity 'tailoring'; customer-scoped calls also check access to the customer.
 * Measurement and specification keys are validated against pritezo.tailoring_fields before a
 * profile is written as jsonb.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Npgsql;
using NpgsqlTypes;
using DalviVex.Api.Contracts;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.Http;
using PdfSharp.Pdf;
using PdfSharp.Drawing;
using PdfSharp.Drawing.Layout;
namespace DalviVex.Api.Data;
public sealed partial class OracleSalesGateway:IOracleSalesGateway{
 /// <summary>
 /// Copies must be between 0 and 20, and MaxSale must be null or non-negative. An activity outside
 /// the eight listed values, including null, becomes "retail". If TYPE_REPORT already has rows, the
 /// UPDATE has no WHERE clause, so it rewrites every row; otherwise one row is inserted. Only an
 /// explicit false stores 0 for the nullable flags, so AskBeforePrint = null stores 1. Any failure
 /// rolls the transaction back and rethrows.
 /// </summary>
 public async Task<InvoiceReportSettings> SaveInvoiceReportSettingsAsync(InvoiceReportSettingsSaveRequest x,CancellationToken ct){if(x.Copies<0||x.Copies>20) throw new InvalidOperationException("INVALID_INVOICE_COPY_COUNT");if(x.MaxSale is < 0) throw new InvalidOperationException("INVALID_MAX_SALE");await using var cn=new NpgsqlConnection(_connectionString);await cn.OpenAsync(ct);await EnsureInvoiceReportPreferenceColumnsAsync(cn,ct);await using var tx=await cn.BeginTransactionAsync(System.Data.IsolationLevel.ReadCommitted,ct);try{var activity=new[]{"retail","restaurant","shisha","salon","auto_parts","jewelry","tailoring","pharmacy"}.Contains(x.BusinessActivity?.ToLowerInvariant())?x.BusinessActivity!.ToLowerInvariant():"retail";await using(var count=cn.CreateCommand()){count.Transaction=tx;count.CommandText="SELECT COUNT(*) FROM TYPE_REPORT";var exists=Convert.ToInt32((await count.ExecuteScalarAsync(ct))?.ToString())>0;await using var c=cn.CreateCommand();c.Transaction=tx;c.CommandText=exists?"UPDATE TYPE_REPORT SET TNAME=:N,CNT=:C,ASKME=:A,PAY_MENU=:P,MAXSALE=:M,SHOW_SAVE_MESSAGE=:S,AUTO_NEW_INVOICE=:I,SHOW_SALE_MODE=:L,BUSINESS_ACTIVITY=:B":"INSERT INTO TYPE_REPORT(TNAME,CNT,ASKME,PAY_MENU,MAXSALE,SHOW_SAVE_MESSAGE,AUTO_NEW_INVOICE,SHOW_SALE_MODE,BUSINESS_ACTIVITY) VALUES(:N,:C,:A,:P,:M,:S,:I,:L,:B)";c.Parameters.Add("N",NpgsqlDbType.Varchar).Value=(object?)x.ReportName?.Trim()??DBNull.Value;c.Parameters.Add("C",NpgsqlDbType.Integer).Value=x.Copies;c.Parameters.Add("A",NpgsqlDbType.Integer).Value=x.AskBeforePrint==false?0:1;c.Parameters.Add("P",NpgsqlDbType.Integer).Value=x.ShowPaymentMenu==false?0:1;c.Parameters.Add("M",NpgsqlDbType.Numeric).Value=(object?)x.MaxSale??DBNull.Value;c.Parameters.Add("S",NpgsqlDbType.Integer).Value=x.ShowSaveMessage==false?0:1;c.Parameters.Add("I",NpgsqlDbType.Integer).Value=x.AutoNewInvoice==false?0:1;c.Parameters.Add("L",NpgsqlDbType.Integer).Value=x.ShowSaleModeSelector==false?0:1;c.Parameters.Add("B",NpgsqlDbType.Varchar).Value=activity;await c.ExecuteNonQueryAsync(ct);}await tx.CommitAsync(ct);}catch{await tx.RollbackAsync(ct);throw;}
  // Reads the settings back after commit, so the caller gets the stored values rather than the
  // request.
  return await GetInvoiceReportSettingsAsync(ct);}
 /// <summary>
 /// Adds the three preference columns with default 1 when they are absent. IF NOT EXISTS makes the
 /// call repeatable, and it runs before the transaction opens because the UPDATE and INSERT name
 /// these columns.
 /// </summary>
 private static async Task EnsureInvoiceReportPreferenceColumnsAsync(NpgsqlConnection cn,CancellationToken ct)=>await Exec(cn,@"ALTER TABLE TYPE_REPORT
 ADD COLUMN IF NOT EXISTS SHOW_SAVE_MESSAGE INTEGER NOT NULL DEFAULT 1,
 ADD COLUMN IF NOT EXISTS AUTO_NEW_INVOICE INTEGER NOT NULL DEFAULT 1,
 ADD COLUMN IF NOT EXISTS SHOW_SALE_MODE INTEGER NOT NULL DEFAULT 1",ct);
 /// <summary>
 /// Returns only FAILED attempts, newest ID first, capped at 500. The search text is the uppercased
 /// error code, message and invoice number, matched with LIKE %query%. A null query concatenates to
 /// "%%", so it matches every failed row. Column three is the constant 'ZATCA_WORKER', and column
 /// six is a label built from the invoice and attempt numbers.
 /// </summary>
 public async Task<IReadOnlyList<ZatcaErrorRow>> GetZatcaErrorsAsync(string query,CancellationToken ct){await using var cn=new NpgsqlConnection(_connectionString);await cn.OpenAsync(ct);var rows=new List<ZatcaErrorRow>();await using var c=cn.CreateCommand();c.CommandText="SELECT A.ID,A.STARTED_AT,'ZATCA_WORKER',COALESCE(A.ERROR_CODE,''),COALESCE(A.ERROR_MESSAGE,''),CONCAT('فاتورة ',A.INVOICE_NO,' - محاولة ',A.ATTEMPT_NO) FROM ZATCA_SUBMISSION_ATTEMPTS A WHERE A.RESULT_STATUS='FAILED' AND UPPER(COALESCE(A.ERROR_CODE,'')||' '||COALESCE(A.ERROR_MESSAGE,'')||' '||A.INVOICE_NO::text) LIKE :Q ORDER BY A.ID DESC LIMIT 500";c.Parameters.Add("Q",NpgsqlDbType.Varchar).Value="%"+query?.Trim().ToUpperInvariant()+"%";await using var r=await c.ExecuteReaderAsync(ct);while(await r.ReadAsync(ct))rows.Add(new(Convert.ToInt64(r.GetValue(0).ToString()),r.IsDBNull(1)?null:r.GetDateTime(1),r.GetValue(2).ToString(),r.GetValue(3).ToString(),r.GetValue(4).ToString(),r.GetValue(5).ToString()));return rows;}
 /// <summary>
 /// Maps a form name, case-insensitively, to its table, key column, name column and a SQL
 /// expression for the state. Activities use the constant "0"; any other name throws
 /// UNSUPPORTED_MASTER_FORM.
 /// </summary>
 private static (string Table,string No,string Name,string State) SimpleMaster(string formName)=>formName.ToLowerInvariant() switch {"activities"=>("ACTIVITIES","ACT_NO","ACT_NAME","0"),"customer_group"=>("CUTOMER_GROUP","CG_NO","CG_NAME","COALESCE(DEFAULT_STATE,0)"),_=>throw new InvalidOperationException("UNSUPPORTED_MASTER_FORM")};
 /// <summary>
 /// Reads 22 columns by ordinal, so the SELECT column order must match the PartyRow constructor
 /// order. Only columns 9, 12 and 21 may be NULL. The others go through ToString and Convert, which
 /// accepts whatever numeric type the provider returns.
 /// </summary>
 private static PartyRow ReadParty(NpgsqlDataReader r)=>new(Convert.ToInt64(r.GetValue(0).ToString()),r.GetValue(1).ToString(),Convert.ToInt32(r.GetValue(2).ToString()),r.GetValue(3).ToString(),r.GetValue(4).ToString(),r.GetValue(5).ToString(),r.GetValue(6).ToString(),r.GetValue(7).ToString(),Convert.ToInt64(r.GetValue(8).ToString()),r.IsDBNull(9)?null:Convert.ToInt64(r.GetValue(9).ToString()),Convert.ToDecimal(r.GetValue(10).ToString()),Convert.ToDecimal(r.GetValue(11).ToString()),r.IsDBNull(12)?null:Convert.ToInt32(r.GetValue(12).ToString()),r.GetValue(13).ToString(),r.GetValue(14).ToString(),r.GetValue(15).ToString(),r.GetValue(16).ToString(),r.GetValue(17).ToString(),r.GetValue(18).ToString(),r.GetValue(19).ToString(),r.GetValue(20).ToString(),r.IsDBNull(21)?null:Convert.ToInt64(r.GetValue(21).ToString()));
 /// <summary>
 /// Reads 18 columns by ordinal. Column 4 is converted to long, and the last column becomes true
 /// only when it equals 1.
 /// </summary>
 private static CompanySettings ReadCompany(NpgsqlDataReader r)=>new(r.GetValue(0).ToString(),r.GetValue(1).ToString(),r.GetValue(2).ToString(),r.GetValue(3).ToString(),Convert.ToInt64(r.GetValue(4).ToString()),r.GetValue(5).ToString(),r.GetValue(6).ToString(),r.GetValue(7).ToString(),r.GetValue(8).ToString(),r.GetValue(9).ToString(),r.GetValue(10).ToString(),r.GetValue(11).ToString(),r.GetValue(12).ToString(),r.GetValue(13).ToString(),r.GetValue(14).ToString(),r.GetValue(15).ToString(),r.GetValue(16).ToString(),Convert.ToInt32(r.GetValue(17).ToString())==1);
 /// <summary>
 /// Allows at most 50 entries, each value above 0, at most 500, and with no more than two decimal
 /// places. For example, 12.345 rounds to 12.34, differs, and is rejected, while 12.5 passes. Each
 /// key must be the field_key of a numeric measurement field. The query does not filter on active,
 /// so keys of inactive fields are still accepted.
 /// </summary>
 private static async Task ValidateTailoringMeasurementsAsync(NpgsqlConnection connection,IReadOnlyDictionary<string,decimal> measurements,CancellationToken ct){
  if(measurements.Count>50||measurements.Any(x=>x.Value<=0m||x.Value>500m||decimal.Round(x.Value,2)!=x.Value)) throw new InvalidOperationException("TAILORING_MEASUREMENTS_INVALID");
  // An empty set is valid and skips the database query.
  if(measurements.Count==0)return;
  // Ordinal comparison makes the key check case-sensitive, so "Chest" does not match "chest".
  var allowed=new HashSet<string>(StringComparer.Ordinal);
  await using var command=connection.CreateCommand();
  command.CommandText="SELECT field_key FROM pritezo.tailoring_fields WHERE section='measurement' AND value_type='number'";
  await using var reader=await command.ExecuteReaderAsync(ct);
  while(await reader.ReadAsync(ct))allowed.Add(reader.GetString(0));
  if(measurements.Keys.Any(key=>!allowed.Contains(key)))throw new InvalidOperationException("TAILORING_MEASUREMENTS_INVALID");
 }
 /// <summary>
 /// Null or empty specifications are valid. Otherwise there may be at most 50 entries, each value
 /// at most 300 characters, and each key must be a field in the 'specification' section, with any
 /// value_type.
 /// </summary>
 private static async Task ValidateTailoringSpecificationsAsync(NpgsqlConnection connection,IReadOnlyDictionary<string,string>? specifications,CancellationToken ct){
  if(specifications==null||specifications.Count==0)return;
  if(specifications.Count>50||specifications.Any(x=>x.Value.Length>300))throw new InvalidOperationException("TAILORING_SPECIFICATIONS_INVALID");
  var allowed=new HashSet<string>(StringComparer.Ordinal);
  await using var command=connection.CreateCommand();
  command.CommandText="SELECT field_key FROM pritezo.tailoring_fields WHERE section='specification'";
  await using var reader=await command.ExecuteReaderAsync(ct);
  while(await reader.ReadAsync(ct))allowed.Add(reader.GetString(0));
  if(specifications.Keys.Any(key=>!allowed.Contains(key)))throw new InvalidOperationException("TAILORING_SPECIFICATIONS_INVALID");
 }
 /// <summary>
 /// Passes only when the user exists, is neither locked nor deleted (NULL counts as 0), has MANAGER
 /// = 1 when manager is true, and some TYPE_REPORT row resolves to 'tailoring' (NULL counts as
 /// 'retail'). Every failure gives the same error code.
 /// </summary>
 private static async Task RequireTailoringActivityAsync(NpgsqlConnection connection,long userNo,bool manager,CancellationToken ct){
  await using var command=connection.CreateCommand();
  command.CommandText=@"SELECT COUNT(*) FROM USERS U
 WHERE U.US_NO=:U AND COALESCE(U.US_LOCK,0)=0 AND COALESCE(U.US_DELETE,0)=0
   AND (:MANAGER=0 OR COALESCE(U.MANAGER,0)=1)
   AND EXISTS(SELECT 1 FROM TYPE_REPORT R WHERE COALESCE(R.BUSINESS_ACTIVITY,'retail')='tailoring')";
  command.Parameters.Add("U",NpgsqlDbType.Bigint).Value=userNo;
  command.Parameters.Add("MANAGER",NpgsqlDbType.Integer).Value=manager?1:0;
  var count=await command.ExecuteScalarAsync(ct);
  if(Convert.ToInt64(count)==0)throw new InvalidOperationException("TAILORING_ACTIVITY_OR_PERMISSION_REQUIRED");
 }
 /// <summary>
 /// Non-manager gate. includeInactive sets :ALL = 1, which returns inactive rows too. Results are
 /// ordered by sort_order, then field_key.
 /// </summary>
 public async Task<IReadOnlyList<TailoringFieldDefinition>> GetTailoringFieldsAsync(long userNo,bool includeInactive,CancellationToken ct){await using var connection=new NpgsqlConnection(_connectionString);await connection.OpenAsync(ct);await RequireTailoringActivityAsync(connection,userNo,false,ct);
  var result=new List<TailoringFieldDefinition>();await using var command=connection.CreateCommand();
  command.CommandText="SELECT field_key,label_ar,label_en,section,value_type,unit_label,options::text,sort_order,active\n  FROM pritezo.tailoring_fields WHERE active OR :ALL=1 ORDER BY sort_order,field_key";
  command.Parameters.Add("ALL",NpgsqlDbType.Integer).Value=includeInactive?1:0;
  await using var reader=await command.ExecuteReaderAsync(ct);
  while(await reader.ReadAsync(ct))result.Add(new(reader.GetString(0),reader.GetString(1),reader.GetString(2),reader.GetString(3),reader.GetString(4),reader.IsDBNull(5)?null:reader.GetString(5),JsonSerializer.Deserialize<List<string>>(reader.GetString(6))??[],reader.GetInt32(7),reader.GetBoolean(8)));
  return result;}
 /// <summary>
 /// The customer must be a TYPE_ACCOUNT row with TYPE_NO 3. The user is allowed by
 /// ALLOW_ALL_CUSTOMERS, or by owning the account through USER_NO, or by an active sales-rep group
 /// assignment for the customer's group with no DATE_TO. That assignment's ACT_NO must equal the
 /// user's, and a NULL ACT_NO matches any. The tailoring activity check is repeated here, and no
 /// manager flag is required.
 /// </summary>
 private static async Task RequireTailoringCustomerAsync(NpgsqlConnection connection,long userNo,long customerNo,CancellationToken ct){
  await using var command=connection.CreateCommand();
  command.CommandText=@"SELECT COUNT(*)
  FROM USERS U
  JOIN TYPE_ACCOUNT T ON T.T_NO=:C AND T.TYPE_NO=3
 WHERE U.US_NO=:U AND COALESCE(U.US_LOCK,0)=0 AND COALESCE(U.US_DELETE,0)=0
   AND (COALESCE(U.ALLOW_ALL_CUSTOMERS,0)=1 OR T.USER_NO=U.US_NO
        OR EXISTS(SELECT 1 FROM SALES_REP_GROUP S WHERE S.US_NO=U.US_NO
            AND S.CG_NO=T.CG_NO AND COALESCE(S.ACTIVE_STATE,0)=1
            AND S.DATE_TO IS NULL AND COALESCE(S.ACT_NO,U.ACT_NO)=U.ACT_NO))
   AND EXISTS(SELECT 1 FROM TYPE_REPORT R WHERE COALESCE(R.BUSINESS_ACTIVITY,'retail')='tailoring')";
  command.Parameters.Add("C",NpgsqlDbType.Bigint).Value=customerNo;
  command.Parameters.Add("U",NpgsqlDbType.Bigint).Value=userNo;
  if(Convert.ToInt64(await command.ExecuteScalarAsync(ct))==0) throw new InvalidOperationException("TAILORING_CUSTOMER_NOT_AVAILABLE");
 }

 /// <summary>
 /// Only the customer gate runs here, which already includes the tailoring activity check.
 /// </summary>
 public async Task<IReadOnlyList<TailoringPerson>> GetTailoringPeopleAsync(long userNo,long customerNo,CancellationToken ct){
  await using var connection=new NpgsqlConnection(_connectionString);await connection.OpenAsync(ct);
  await RequireTailoringCustomerAsync(connection,userNo,customerNo,ct);
  var result=new List<TailoringPerson>();
  await using var command=connection.CreateCommand();
  command.CommandText="SELECT person_no,customer_no,person_name,relation_name,measurement_unit,measurements::text,specifications::text FROM pritezo.tailoring_people WHERE customer_no=:C ORDER BY person_no";
  command.Parameters.Add("C",NpgsqlDbType.Bigint).Value=customerNo;
  await using var reader=await command.ExecuteReaderAsync(ct);
  while(await reader.ReadAsync(ct))result.Add(new(reader.GetInt64(0),reader.GetInt64(1),reader.GetString(2),reader.IsDBNull(3)?null:reader.GetString(3),reader.GetString(4),JsonSerializer.Deserialize<Dictionary<string,decimal>>(reader.GetString(5))??[],JsonSerializer.Deserialize<Dictionary<string,string>>(reader.GetString(6))??[]));
  return result;
 }
 /// <summary>
 /// PersonNo 0 inserts a new profile; any other value updates that person, but only within the
 /// given customer.
 /// </summary>
 public async Task<TailoringPerson> SaveTailoringPersonAsync(TailoringPersonSaveRequest request,CancellationToken ct){
  await using var connection=new NpgsqlConnection(_connectionString);await connection.OpenAsync(ct);
  await RequireTailoringActivityAsync(connection,request.UserNo,false,ct);await RequireTailoringCustomerAsync(connection,request.UserNo,request.CustomerNo,ct);
  var name=request.PersonName.Trim();var relation=string.IsNullOrWhiteSpace(request.RelationName)?null:request.RelationName.Trim();var unit=request.MeasurementUnit.Trim().ToLowerInvariant();
  // After trimming, the name must be 2 to 200 characters and the relation at most 100. A blank
  // relation becomes null, and the unit must be "cm" or "inch", so " INCH " is accepted as "inch".
  if(name.Length is<2 or>200||relation!=null&&relation.Length>100||unit is not("cm" or "inch"))throw new InvalidOperationException("TAILORING_PERSON_PROFILE_INVALID");
  // Copies the request dictionary so validation and storage work on one snapshot. A missing set
  // becomes an empty one and is stored as {}.
  var measurements=request.Measurements==null?new Dictionary<string,decimal>():new Dictionary<string,decimal>(request.Measurements);
  await ValidateTailoringMeasurementsAsync(connection,measurements,ct);
  // Null stays null here, so validation accepts it; the write and the returned record turn it into
  // an empty dictionary.
  var specifications=request.Specifications==null?null:new Dictionary<string,string>(request.Specifications);
  await ValidateTailoringSpecificationsAsync(connection,specifications,ct);
  await using var check=connection.CreateCommand();
  // Names are unique per customer, case-insensitively. On update the person's own row is excluded,
  // so saving an unchanged name does not count as a duplicate.
  check.CommandText=request.PersonNo==0
   ?"SELECT COUNT(*) FROM pritezo.tailoring_people WHERE customer_no=:C AND lower(person_name)=lower(:N)"
   :"SELECT COUNT(*) FROM pritezo.tailoring_people WHERE customer_no=:C AND lower(person_name)=lower(:N) AND person_no<>:P";
  check.Parameters.Add("C",NpgsqlDbType.Bigint).Value=request.CustomerNo;check.Parameters.Add("N",NpgsqlDbType.Varchar).Value=name;
  if(request.PersonNo!=0)check.Parameters.Add("P",NpgsqlDbType.Bigint).Value=request.PersonNo;
  if(Convert.ToInt64(await check.ExecuteScalarAsync(ct))!=0)throw new InvalidOperationException("TAILORING_PERSON_NAME_DUPLICATE");
  long personNo;
  // RETURNING person_no gives the new key on insert and the existing key on update through
  // ExecuteScalarAsync.
  await using(var command=connection.CreateCommand()){command.CommandText=request.PersonNo==0
   ?"INSERT INTO pritezo.tailoring_people(customer_no,person_name,relation_name,measurement_unit,measurements,specifications,created_by,updated_at,updated_by) VALUES(:C,:N,:R,:U,CAST(:M AS jsonb),CAST(:S AS jsonb),:US,now(),:US) RETURNING person_no":
   "UPDATE pritezo.tailoring_people SET person_name=:N,relation_name=:R,measurement_unit=:U,measurements=CAST(:M AS jsonb),specifications=CAST(:S AS jsonb),updated_at=now(),updated_by=:US WHERE person_no=:P AND customer_no=:C RETURNING person_no";
  // The insert uses :US for both created_by and updated_by, so one parameter fills both. :P is
  // added only for updates, the only statement that references it.
  command.Parameters.Add("C",NpgsqlDbType.Bigint).Value=request.CustomerNo;command.Parameters.Add("N",NpgsqlDbType.Varchar).Value=name;command.Parameters.Add("R",NpgsqlDbType.Varchar).Value=(object?)relation??DBNull.Value;command.Parameters.Add("U",NpgsqlDbType.Varchar).Value=unit;command.Parameters.Add("M",NpgsqlDbType.Jsonb).Value=JsonSerializer.Serialize(measurements);command.Parameters.Add("S",NpgsqlDbType.Jsonb).Value=JsonSerializer.Serialize(specifications??[]);command.Parameters.Add("US",NpgsqlDbType.Bigint).Value=request.UserNo;if(request.PersonNo!=0)command.Parameters.Add("P",NpgsqlDbType.Bigint).Value=request.PersonNo;personNo=Convert.ToInt64(await command.ExecuteScalarAsync(ct));}
  // The result is built from the normalized request values, not re-read from the table.
  return new TailoringPerson(personNo,request.CustomerNo,name,relation,unit,measurements,specifications??[]);
 }
}
