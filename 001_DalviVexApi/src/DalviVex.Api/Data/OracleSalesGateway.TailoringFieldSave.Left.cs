/*
 * Validates and normalizes a tailoring field definition, then inserts it or overwrites the row
 * with the same key in pritezo.tailoring_fields and returns the stored values. Every check on the
 * request runs before the connection opens, so bad input never reaches the database. On that
 * connection the activity check and then the state check run before the single upsert.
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
 public async Task<TailoringFieldDefinition> SaveTailoringFieldAsync(TailoringFieldSaveRequest request,CancellationToken ct){
  // The key must start with a lowercase letter and be 2 to 99 characters in all, using only
  // lowercase letters, digits and underscores: "sleeve_length" passes, while "Sleeve Length" and
  // "s" fail.
  if(!System.Text.RegularExpressions.Regex.IsMatch(request.FieldKey,@"^[a-z][a-z0-9_]{1,98}$"))throw new InvalidOperationException("TAILORING_FIELD_KEY_INVALID");
  var labelAr=request.LabelAr.Trim();var labelEn=request.LabelEn.Trim();
  // Labels are trimmed before the length test, so "  ab " counts as 2 characters and passes.
  if(labelAr.Length is < 2 or > 100||labelEn.Length is<2 or>100)throw new InvalidOperationException("TAILORING_FIELD_LABEL_INVALID");
  var section=request.Section.Trim().ToLowerInvariant();var valueType=request.ValueType.Trim().ToLowerInvariant();
  if(!new[]{"customer","measurement","specification"}.Contains(section))throw new InvalidOperationException("TAILORING_FIELD_SECTION_INVALID");
  if(!new[]{"text","number","date","choice"}.Contains(valueType))throw new InvalidOperationException("TAILORING_FIELD_TYPE_INVALID");
  if(request.SortOrder is<0 or>1000000)throw new InvalidOperationException("TAILORING_FIELD_ORDER_INVALID");
  // Options are trimmed, blank entries are dropped and exact duplicates are removed before the
  // limits apply: [" A ","A","","B"] becomes ["A","B"]. A choice field needs at least one option
  // left; other types may keep an empty list.
  var options=(request.Options??[]).Select(x=>x.Trim()).Where(x=>!string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.Ordinal).ToList();if(options.Count>100||options.Any(x=>x.Length>150))throw new InvalidOperationException("TAILORING_FIELD_OPTIONS_INVALID");if(valueType=="choice"&&options.Count==0)throw new InvalidOperationException("TAILORING_FIELD_OPTIONS_INVALID");
  // A blank unit is stored as NULL rather than as an empty string.
  var unit=string.IsNullOrWhiteSpace(request.UnitLabel)?null:request.UnitLabel.Trim();if(unit!=null&&unit.Length>30)throw new InvalidOperationException("TAILORING_FIELD_UNIT_INVALID");
  await using var connection=new NpgsqlConnection(_connectionString);await connection.OpenAsync(ct);await RequireTailoringActivityAsync(connection,request.UserNo,true,ct);
  // For an update the key must already exist exactly once. For a new field no row may use either
  // the key or the sort order. An update is therefore not stopped from taking a sort order that
  // another field already holds.
  await using var check=connection.CreateCommand();check.CommandText=request.Exists?"SELECT COUNT(*) FROM pritezo.tailoring_fields WHERE field_key=:K":"SELECT COUNT(*) FROM pritezo.tailoring_fields WHERE field_key=:K OR sort_order=:O";check.Parameters.Add("K",NpgsqlDbType.Varchar).Value=request.FieldKey;if(!request.Exists)check.Parameters.Add("O",NpgsqlDbType.Integer).Value=request.SortOrder;if(Convert.ToInt64(await check.ExecuteScalarAsync(ct))!=(request.Exists?1L:0L))throw new InvalidOperationException("TAILORING_FIELD_STATE_INVALID");
  // ON CONFLICT turns an insert of an existing key into an overwrite of every column except the
  // key.
  await using var upsert=connection.CreateCommand();upsert.CommandText="INSERT INTO pritezo.tailoring_fields(field_key,label_ar,label_en,section,value_type,unit_label,options,sort_order,active) VALUES(:K,:A,:E,:S,:T,:U,CAST(:O AS jsonb),:SO,:ACT) ON CONFLICT(field_key) DO UPDATE SET label_ar=EXCLUDED.label_ar,label_en=EXCLUDED.label_en,section=EXCLUDED.section,value_type=EXCLUDED.value_type,unit_label=EXCLUDED.unit_label,options=EXCLUDED.options,sort_order=EXCLUDED.sort_order,active=EXCLUDED.active";
  upsert.Parameters.Add("K",NpgsqlDbType.Varchar).Value=request.FieldKey;upsert.Parameters.Add("A",NpgsqlDbType.Varchar).Value=labelAr;upsert.Parameters.Add("E",NpgsqlDbType.Varchar).Value=labelEn;upsert.Parameters.Add("S",NpgsqlDbType.Varchar).Value=section;upsert.Parameters.Add("T",NpgsqlDbType.Varchar).Value=valueType;upsert.Parameters.Add("U",NpgsqlDbType.Varchar).Value=(object?)unit??DBNull.Value;upsert.Parameters.Add("O",NpgsqlDbType.Jsonb).Value=JsonSerializer.Serialize(options);upsert.Parameters.Add("SO",NpgsqlDbType.Integer).Value=request.SortOrder;upsert.Parameters.Add("ACT",NpgsqlDbType.Boolean).Value=request.Active;await upsert.ExecuteNonQueryAsync(ct);
  // Echoes the normalized values that were written, not a re-read of the row.
  return new TailoringFieldDefinition(request.FieldKey,labelAr,labelEn,section,valueType,unit,options,request.SortOrder,request.Active);
 }
}
