/*
 * Reads WhatsApp gateway settings from PostgreSQL and supplies small helpers that turn reader
 * columns and import values into numbers, text and dates. GetWhatsAppSettingsAsync first uses
 * GatewayColumnExistsAsync to see which optional columns exist and builds its query to fit. It
 * then reads the notification rules for the chosen row on the same connection. The reservation and
 * return line helpers treat stored prices as tax-inclusive: they compute a rounded gross amount
 * and then remove the tax to get the net.
 */
using Npgsql;
using NpgsqlTypes;
using System.Globalization;
using System.Data;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DalviVex.Api.Contracts;
namespace DalviVex.Api.Data;
public sealed partial class OracleSalesGateway:
IOracleSalesGateway
{
 public async Task<WhatsAppSettings>GetWhatsAppSettingsAsync(
  CancellationToken ct)
 {
  await using var c=new NpgsqlConnection(_connectionString);
  await c.OpenAsync(ct);
  // Any exception from the legacy settings step is swallowed, so the settings read still goes
  // ahead if that step fails.
  try{await EnsureLegacyWhatsAppSettingsAsync(c,null,ct);}catch{}
  // Missing columns are replaced by constants that act as defaults: a blank management phone,
  // management notification off, and actor notification on.
  var hasManagement=await GatewayColumnExistsAsync(c,"MANAGEMENT_MSISDN",ct);
  var defaultRecipient=await GatewayColumnExistsAsync(c,"DEFAULT_RECIPIENT_MSISDN",ct);
  var hasNotifyManagement=await GatewayColumnExistsAsync(c,"NOTIFY_MANAGEMENT",ct);
  var hasNotifyActor=await GatewayColumnExistsAsync(c,"NOTIFY_ACTOR",ct);
  await using var cmd=c.CreateCommand();
  // The ORDER BY puts rows with non-blank company code, sender and username first, then active
  // rows (a null IS_ACTIVE counts as active), then the highest CFG_ID. NULLs become a single
  // space, which the later Trim calls reduce to empty strings.
  cmd.CommandText=$@"SELECT CFG_ID,
       COALESCE(CAST(COMPANY_CODE AS VARCHAR(4000)),' '),
       COALESCE(CAST(SENDER_MSISDN AS VARCHAR(4000)),' '),
       COALESCE(CAST(USERNAME AS VARCHAR(4000)),' '),
       COALESCE(CAST(PASSWORD_HASH AS VARCHAR(4000)),' '),
       {(hasManagement?"COALESCE(CAST(MANAGEMENT_MSISDN AS VARCHAR(4000)),' ')":"CAST(' ' AS VARCHAR(4000))")},
       {(hasNotifyManagement?"COALESCE(NOTIFY_MANAGEMENT,0)":"0")},
       {(hasNotifyActor?"COALESCE(NOTIFY_ACTOR,1)":"1")},COALESCE(IS_ACTIVE,1),
       {(defaultRecipient?"COALESCE(CAST(DEFAULT_RECIPIENT_MSISDN AS VARCHAR(4000)),' ')":"CAST(' ' AS VARCHAR(4000))")}
  FROM WA_GATEWAY_CFG
 ORDER BY
       CASE WHEN NULLIF(TRIM(CAST(COMPANY_CODE AS TEXT)),'') IS NOT NULL
              AND NULLIF(TRIM(CAST(SENDER_MSISDN AS TEXT)),'') IS NOT NULL
              AND NULLIF(TRIM(CAST(USERNAME AS TEXT)),'') IS NOT NULL
            THEN 1 ELSE 0 END DESC,
       COALESCE(IS_ACTIVE,1) DESC,
       CFG_ID DESC
 LIMIT 1";
  await using var reader=await cmd.ExecuteReaderAsync(ct);
  // With no row, the caller gets unsaved defaults: a null id, disabled, actor notification on and
  // no rules.
  if(!await reader.ReadAsync(ct))
   return new(null,"","","","","","",false,false,"",false,true,new Dictionary<string,string>());
  // The value goes through ToString so any numeric provider type converts to long.
  var configId=Convert.ToInt64(reader.GetValue(0).ToString());
  var companyCode=reader.GetString(1).Trim();var senderValue=reader.GetString(2).Trim();var userName=reader.GetString(3).Trim();
  // The password hash is never returned. Only whether it is non-blank is kept, and the password
  // slot in the result is filled with an empty string.
  var passwordConfigured=reader.GetString(4).Trim().Length>0;var managementPhone=reader.GetString(5).Trim();
  var enabled=Convert.ToInt32(reader.GetValue(8))==1;
  var notifyManagement=Convert.ToInt32(reader.GetValue(6))==1;
  // Actor notification is on for any non-zero value, while enabled and management notification
  // need exactly 1.
  var notifyActor=Convert.ToInt32(reader.GetValue(7))!=0;var recipient=reader.GetString(9).Trim();
  // The first reader is disposed here, before the rule query runs, because Npgsql allows only one
  // open reader per connection.
  await reader.DisposeAsync();
  // Event types are matched ignoring case. A later row for the same event overwrites an earlier
  // one, and delivery modes are stored in upper case.
  var rules=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
  // If the rule query fails, the settings are still returned with whatever rules were read before
  // the failure.
  try{await using var ruleCommand=c.CreateCommand();
   ruleCommand.CommandText="SELECT EVENT_TYPE,DELIVERY_MODE FROM WA_NOTIFICATION_RULE WHERE CFG_ID=:I";
   ruleCommand.Parameters.Add("I",NpgsqlDbType.Numeric).Value=configId;
   await using var ruleReader=await ruleCommand.ExecuteReaderAsync(ct);
   while(await ruleReader.ReadAsync(ct))
    rules[ruleReader.GetString(0)]=ruleReader.GetString(1).ToUpperInvariant();
  }catch{}
  // The sender value fills two slots. The recipient falls back to the sender when it is blank.
  return new(configId,companyCode,senderValue,userName,"",senderValue,recipient.Length>0
   ?recipient:senderValue,
   enabled,passwordConfigured,managementPhone,notifyManagement,notifyActor,rules);
 }
 internal static decimal ToDecimalOrZero(object? value)
  =>(value is null or DBNull)?0:
   Convert.ToDecimal(value.ToString(),
    CultureInfo.InvariantCulture);
 /// <summary>
 /// A null value is sent as DBNull, so the parameter becomes SQL NULL.
 /// </summary>
 static void AddParameter(string n,NpgsqlDbType t,object? v,
  NpgsqlCommand c)
  =>c.Parameters.Add(n,t).Value=v??DBNull.Value;

 static decimal?ReadImportNumber(int index,string field,
  NpgsqlDataReader reader,
  List<string> issues,
  bool money=false)
 =>InvoiceRegisterNumeric.Read(reader,index,
  field,issues,money);
 /// <summary>
 /// decimal.MinValue is the marker for an unparseable cell and adds an error. Null adds a warning
 /// only when the field is required. A negative value adds an error. Each of these cases returns 0,
 /// so -5 gives an error and 0.
 /// </summary>
 static decimal CheckImportAmount(decimal?value,string label,
  List<string> errors,List<string> warnings,
  bool required=true)
 {
  if(value==decimal.MinValue){
   errors.Add(label+" ليس رقماً صحيحاً");
   return 0;
  }
  if(value==null){
   if(required)warnings.Add(label+
    " فارغ وتم استخدام صفر");
   return 0;
  }
  if(value<0){
   errors.Add(label+" لا يقبل قيمة سالبة");
   return 0;
  }
  return value.Value;
 }
 private sealed record CheckedImportRow(
  DalviVex.Api.Contracts.ItemImportInputRow Source,
  long CategoryNo,string CategoryName,
  long UnitNo,string UnitName,
  decimal Cost,decimal Retail,
  decimal Wholesale,decimal Tax,
  decimal Factor,string Status,
  string Message,bool GenerateBarcode);
 /// <summary>
 /// A row with external item " A1 " gets the key "ITEM:A1". A row with a blank item number falls
 /// back to its row number, for example "ROW:7".
 /// </summary>
 static string ImportRowKey(CheckedImportRow x)
 {
  return string.IsNullOrWhiteSpace(
   x.Source.ExternalItemNo)
   ?$"ROW:{x.Source.RowNumber}"
   :"ITEM:"+x.Source.ExternalItemNo.Trim();
 }
 static decimal ReadDecimalOrZero(int index,
  NpgsqlDataReader r)
 {
  return r.IsDBNull(index)?0:
   Convert.ToDecimal(r.GetValue(index));
 }
 /// <summary>
 /// Only the base price is used; the effective price and the discount are ignored. The quantity is
 /// rounded to 2 places before multiplying, then the product is rounded again. For example, price
 /// 10 and quantity 1.005 give a rounded quantity of 1.00 (banker's rounding) and a gross of 10.00.
 /// </summary>
 internal static decimal ReservationLineGross(
  (DalviVex.Api.Contracts.ReservationLineRequest request,
   string displayName,
   decimal baseSalePrice,
   decimal effectiveSalePrice,
   decimal taxRate,
   decimal lineDiscount)x)
  =>Math.Round(x.baseSalePrice*
   Math.Round(x.request.Quantity,2),2);
 /// <summary>
 /// Removes the tax from the tax-inclusive gross. A gross of 115 at a rate of 15 gives 115*100/115
 /// = 100.0000, rounded to 4 places.
 /// </summary>
 internal static decimal ReservationLineNet(
  (DalviVex.Api.Contracts.ReservationLineRequest request,
   string displayName,
   decimal baseSalePrice,
   decimal effectiveSalePrice,
   decimal taxRate,
   decimal lineDiscount)x)
  =>Math.Round(x.taxRate==0?ReservationLineGross(x)
   :ReservationLineGross(x)*100/(100+x.taxRate),4);
 /// <summary>
 /// Uses the same formula as ReservationLineGross.
 /// </summary>
 internal static decimal ReservationLineBaseGross(
  (DalviVex.Api.Contracts.ReservationLineRequest request,
   string displayName,
   decimal baseSalePrice,
   decimal effectiveSalePrice,
   decimal taxRate,
   decimal lineDiscount)x)
  =>Math.Round(x.baseSalePrice*
   Math.Round(x.request.Quantity,2),2);
 internal static decimal ReservationLineBaseNet(
  (DalviVex.Api.Contracts.ReservationLineRequest request,
   string displayName,
   decimal baseSalePrice,
   decimal effectiveSalePrice,
   decimal taxRate,
   decimal lineDiscount)x)
  =>Math.Round(x.taxRate==0?ReservationLineBaseGross(x)
   :ReservationLineBaseGross(x)*100/(100+x.taxRate),4);
 static string?ReadHeaderText(int index,NpgsqlDataReader hr)
  =>hr.IsDBNull(index)?null:
   hr.GetValue(index).ToString();

 static string?ReadDetailText(int index,NpgsqlDataReader dr)
  =>dr.IsDBNull(index)?null:
   dr.GetValue(index).ToString();

 static decimal?ReadDetailDecimal(int index,NpgsqlDataReader dr)
  =>dr.IsDBNull(index)?null:
   Convert.ToDecimal(dr.GetValue(index));

 static int?ReadDetailInt(int index,NpgsqlDataReader dr)
  =>dr.IsDBNull(index)?null:
   Convert.ToInt32(dr.GetValue(index));
 /// <summary>
 /// Unlike the reservation lines, the quantity is not rounded before multiplying. Only the product
 /// is rounded to 2 places.
 /// </summary>
 internal static decimal ReturnLineGross(
  (DalviVex.Api.Contracts.SaleReturnLineRequest line,
   string name,
   decimal stock,
   decimal price,
   decimal tax,
   decimal discount)x)
  =>Math.Round(x.line.Quantity*x.price,2);

 /// <summary>
 /// A gross of 23 at a tax of 15 gives 20.0000.
 /// </summary>
 internal static decimal ReturnLineNet(
  (DalviVex.Api.Contracts.SaleReturnLineRequest line,
   string name,
   decimal stock,
   decimal price,
   decimal tax,
   decimal discount)x)
  =>Math.Round(x.tax==0?ReturnLineGross(x)
   :ReturnLineGross(x)*100/(100+x.tax),4);
 static decimal?ReadNullableDecimal(int i,NpgsqlDataReader r)
  =>r.IsDBNull(i)?null:
   Convert.ToDecimal(r.GetValue(i).ToString());

 static DateTime?ReadNullableDate(int i,NpgsqlDataReader r)
  =>r.IsDBNull(i)?null:
   Convert.ToDateTime(r.GetValue(i));
 private sealed partial record PurchasePriced(
  DalviVex.Api.Contracts.PurchaseLine Line,
  string Name,
  decimal Factor,
  decimal OldStock,
  decimal OldCost,
  decimal Before,
  decimal Tax);
 /// <summary>
 /// Throws if the column is null or not a number. NumberStyles.Number accepts a sign and thousands
 /// separators, so "1,234.50" reads as 1234.50.
 /// </summary>
 internal static decimal ParseInvariantDecimal(
  NpgsqlDataReader r,int index)
  => decimal.Parse(
   r.GetString(index),
   System.Globalization.NumberStyles.Number,
   System.Globalization.CultureInfo.InvariantCulture);
 /// <summary>
 /// Null or non-numeric text gives 0, while ReadNullableInt64 gives null in those cases.
 /// </summary>
 internal static long ReadInt64OrZero(
  NpgsqlDataReader r,int i)
 =>long.TryParse(r.IsDBNull(i)?null:
  r.GetValue(i).ToString(),out var value)?value:0;
 internal static long?ReadNullableInt64(
  NpgsqlDataReader r,int i)
 =>long.TryParse(r.IsDBNull(i)?null:
  r.GetValue(i).ToString(),out var v)?v:null;
 /// <summary>
 /// The table and column names are compared in upper case, and only schemas on the current search
 /// path are checked.
 /// </summary>
 internal static async Task<bool>GatewayColumnExistsAsync(
  NpgsqlConnection cn,string name,
  CancellationToken token)
 {
  await using var check=cn.CreateCommand();
  check.CommandText=
@"SELECT EXISTS(
  SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS
   WHERE TABLE_SCHEMA = ANY(CURRENT_SCHEMAS(FALSE))
     AND UPPER(TABLE_NAME)='WA_GATEWAY_CFG'
     AND UPPER(COLUMN_NAME)=UPPER(:COLUMN_NAME))";
  check.Parameters.Add("COLUMN_NAME",
   NpgsqlDbType.Varchar).Value=name;
  return Convert.ToBoolean(await check.ExecuteScalarAsync(
   token));
 }
}
