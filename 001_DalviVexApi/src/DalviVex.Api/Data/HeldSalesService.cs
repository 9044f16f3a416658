/*
 * Keeps point-of-sale drafts in PostgreSQL as held sales of two kinds: personal drafts that lapse
 * 24 hours after their last update, and restaurant table tabs keyed by table number that do not
 * lapse. Each public instance method opens its own connection through Open, which also creates or
 * extends the schema and soft-deletes stale personal drafts. Writes are optimistic: the caller
 * sends the revision it last read, a matching write increments it, and a mismatch returns no row
 * and becomes an exception. Activity and warehouse numbers are always read from the users row. The
 * static LockForPosting and Complete run inside a caller's transaction to lock, verify and then
 * stamp a row with its sale number.
 */
using System.Text.Json;
using Npgsql;
using DalviVex.Api.Contracts;
namespace DalviVex.Api.Data;
public sealed class HeldSalesService(IConfiguration configuration)
{
/// <summary>
/// Runs the whole DDL batch and the stale-draft purge on every open, so each call pays for them. On
/// failure the connection is disposed before rethrowing; on success the caller owns and disposes
/// it. The partial unique index allows one open row (no sale_no, not deleted) per activity,
/// warehouse and table number; personal drafts have a null table_no and fall outside it. The purge
/// also blanks the draft to an empty object.
/// </summary>
private async Task<NpgsqlConnection> Open(CancellationToken ct)
{
 var c=new NpgsqlConnection(configuration["PostgreSQL:ConnectionString"]);
 await c.OpenAsync(ct);
 try {
 await using var cmd=new NpgsqlCommand("""
CREATE TABLE IF NOT EXISTS public.pritezo_held_sales (
    id uuid PRIMARY KEY, user_no bigint NOT NULL, activity_no bigint NOT NULL,
    warehouse_no bigint NOT NULL, revision integer NOT NULL DEFAULT 1,
    draft jsonb NOT NULL, created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now(), sale_no bigint,
    deleted boolean NOT NULL DEFAULT false);
ALTER TABLE public.pritezo_held_sales ADD COLUMN IF NOT EXISTS table_no integer;
ALTER TABLE public.pritezo_held_sales ADD COLUMN IF NOT EXISTS order_count integer NOT NULL DEFAULT 0;
CREATE UNIQUE INDEX IF NOT EXISTS ux_pritezo_open_restaurant_table
    ON public.pritezo_held_sales(activity_no,warehouse_no,table_no)
    WHERE table_no IS NOT NULL AND sale_no IS NULL AND NOT deleted;
CREATE TABLE IF NOT EXISTS public.pritezo_table_order_cancellations (
    id uuid PRIMARY KEY, table_id uuid NOT NULL, table_no integer NOT NULL,
    activity_no bigint NOT NULL, warehouse_no bigint NOT NULL,
    actor_user_no bigint NOT NULL, reason varchar(500) NOT NULL,
    cancelled_all boolean NOT NULL, lines jsonb NOT NULL,
    created_at timestamptz NOT NULL DEFAULT now());
UPDATE public.pritezo_held_sales SET deleted=true,draft='{}'::jsonb
WHERE table_no IS NULL AND sale_no IS NULL AND NOT deleted
    AND updated_at <= now()-interval '24 hours';
""",c);
 await cmd.ExecuteNonQueryAsync(ct);
 return c;
 } catch { await c.DisposeAsync(); throw; }
}
/// <summary>
/// Has no body of its own: opening and disposing a connection runs the purge inside Open.
/// </summary>
public async Task PurgeExpired(CancellationToken ct)
{await using var _=await Open(ct);}
public async Task<object> Save(Guid id,HoldSaleRequest r,CancellationToken ct)
{
 // Rejects anything but an object whose lines array has 1 to 1000 entries and whose raw text is at
 // most 1,000,000 characters, so empty drafts are never stored.
 if(id==Guid.Empty||r.Revision<0||r.Draft.ValueKind!=JsonValueKind.Object||!r.Draft.TryGetProperty("lines",out var lines)||lines.ValueKind!=JsonValueKind.Array||lines.GetArrayLength()is<1 or>1000||r.Draft.GetRawText().Length>1000000)throw new ArgumentException("المسودة فارغة أو أكبر من الحد المسموح.");
 await using var c=await Open(ct);
 // Revision zero is the only create/recreate path. Normal autosave accepts
 // an unchanged-body revision read back by a lost response, so a reused frontend
 // counter cannot overwrite a later projection.
 await using var cmd=new NpgsqlCommand("""
INSERT INTO public.pritezo_held_sales AS h(id,user_no,activity_no,warehouse_no,draft)
SELECT @id,us_no,COALESCE(act_no,1),COALESCE(f_pox,0),@draft FROM users
WHERE us_no=@u AND COALESCE(us_lock,0)=0 AND COALESCE(us_delete,0)=0
  AND (@rev=0 OR EXISTS(SELECT 1 FROM public.pritezo_held_sales WHERE id=@id))
ON CONFLICT(id) DO UPDATE SET draft=EXCLUDED.draft,
  revision=CASE WHEN h.revision=@rev THEN h.revision+1 ELSE h.revision END,
  updated_at=CASE WHEN h.revision=@rev THEN now() ELSE h.updated_at END
WHERE h.user_no=EXCLUDED.user_no AND h.activity_no=EXCLUDED.activity_no
  AND h.warehouse_no=EXCLUDED.warehouse_no AND h.table_no IS NULL
  AND h.sale_no IS NULL AND NOT h.deleted
  AND h.updated_at > now()-interval '24 hours'
  AND (h.revision=@rev OR (h.revision=@rev+1 AND h.draft=EXCLUDED.draft))
RETURNING revision
""",c);
 // Example: a row is at revision 4 and the client sends 4, so it becomes 5 and 5 is returned. If
 // the response is lost and the same body is resent with 4, the row's revision equals rev+1 and
 // the drafts match, so the CASE keeps 5 and updated_at is untouched. A different body with 4
 // matches neither branch. With rev above zero and no such id, the EXISTS filter yields no row to
 // insert.
 cmd.Parameters.AddWithValue("id",id);cmd.Parameters.AddWithValue("u",r.UserNo);cmd.Parameters.AddWithValue("rev",r.Revision);cmd.Parameters.AddWithValue("draft",NpgsqlTypes.NpgsqlDbType.Jsonb,r.Draft.GetRawText());
 // A filtered insert, a failed conflict condition, or a locked or deleted user all return no row,
 // and the scalar is then null.
 var v=await cmd.ExecuteScalarAsync(ct);
 return v is null?throw new InvalidOperationException("انتهت صلاحية المسودة (24 ساعة)، أو تغيرت أو حُفظت من نافذة أخرى. أعد تحميل المعلقات."):new{id,revision=v};
}
/// <summary>
/// The join hides drafts whose stored activity or warehouse no longer matches the user's current
/// row. Results are newest first.
/// </summary>
public async Task<object> List(long userNo,CancellationToken ct)
{
 await using var c=await Open(ct);
 await using var cmd=new NpgsqlCommand("""
SELECT h.id,h.revision,h.draft::text,h.updated_at FROM public.pritezo_held_sales h
JOIN users u ON u.us_no=h.user_no AND COALESCE(u.act_no,1)=h.activity_no
  AND COALESCE(u.f_pox,0)=h.warehouse_no
WHERE h.user_no=@u AND h.table_no IS NULL AND h.sale_no IS NULL AND NOT h.deleted
  AND h.updated_at > now()-interval '24 hours'
  AND COALESCE(u.us_lock,0)=0 AND COALESCE(u.us_delete,0)=0
ORDER BY h.updated_at DESC
""",c);
 cmd.Parameters.AddWithValue("u",userNo);var rows=new List<object>();await using var reader=await cmd.ExecuteReaderAsync(ct);
 while(await reader.ReadAsync(ct))rows.Add(new{id=reader.GetGuid(0),revision=reader.GetInt32(1),draft=JsonSerializer.Deserialize<JsonElement>(reader.GetString(2)),updatedAt=reader.GetDateTime(3),expiresAt=reader.GetDateTime(3).AddHours(24)});
 return rows;
}
/// <summary>
/// Soft-deletes a personal draft only when the caller's revision matches and the row has no table
/// and no sale. Zero affected rows, including a locked user, becomes an exception.
/// </summary>
public async Task Delete(Guid id,long userNo,int revision,CancellationToken ct)
{
 await using var c=await Open(ct);
 await using var cmd=new NpgsqlCommand("UPDATE public.pritezo_held_sales h SET deleted=true,updated_at=now()\nFROM users u WHERE h.id=@id AND h.user_no=@u AND h.revision=@r AND h.sale_no IS NULL\n  AND h.table_no IS NULL\n  AND u.us_no=h.user_no AND COALESCE(u.act_no,1)=h.activity_no AND COALESCE(u.f_pox,0)=h.warehouse_no\n  AND COALESCE(u.us_lock,0)=0 AND COALESCE(u.us_delete,0)=0",c);
 cmd.Parameters.AddWithValue("id",id);cmd.Parameters.AddWithValue("u",userNo);cmd.Parameters.AddWithValue("r",revision);
 if(await cmd.ExecuteNonQueryAsync(ct)==0)throw new InvalidOperationException("تعذر حذف المسودة؛ ربما تغيرت أو حُفظت بالفعل.");
}

/// <summary>
/// The join is on the requesting user, not the row's creator, so every active user in the same
/// activity and warehouse sees every open table, ordered by number.
/// </summary>
public async Task<object> ListTables(long userNo,CancellationToken ct)
{
 await using var c=await Open(ct);
 await using var cmd=new NpgsqlCommand("""
SELECT h.id,h.table_no,h.revision,h.order_count,h.draft::text,h.created_at,h.updated_at
FROM public.pritezo_held_sales h
JOIN users u ON u.us_no=@u AND COALESCE(u.act_no,1)=h.activity_no
  AND COALESCE(u.f_pox,0)=h.warehouse_no
WHERE h.table_no IS NOT NULL AND h.sale_no IS NULL AND NOT h.deleted
  AND COALESCE(u.us_lock,0)=0 AND COALESCE(u.us_delete,0)=0
ORDER BY h.table_no
""",c);
 cmd.Parameters.AddWithValue("u",userNo);var rows=new List<object>();await using var reader=await cmd.ExecuteReaderAsync(ct);
 while(await reader.ReadAsync(ct))rows.Add(new{
    id=reader.GetGuid(0),tableNo=reader.GetInt32(1),revision=reader.GetInt32(2),orderCount=reader.GetInt32(3),
    draft=JsonSerializer.Deserialize<JsonElement>(reader.GetString(4)),createdAt=reader.GetDateTime(5),updatedAt=reader.GetDateTime(6)});
 return rows;
}

/// <summary>
/// Each call makes a new id and an empty tab at revision 1 with no orders. A second open of the
/// same table breaks the partial unique index, and SQL state 23505 is turned into a readable error.
/// </summary>
public async Task<object> OpenTable(int tableNo,long userNo,CancellationToken ct)
{
 if(tableNo is<1 or>999)throw new ArgumentException("رقم الطاولة يجب أن يكون من 1 إلى 999.");
 var id=Guid.NewGuid();
 var emptyDraft=JsonSerializer.Serialize(new{comments="",discount="",total="",lines=Array.Empty<object>(),restaurantTableNo=tableNo});
 await using var c=await Open(ct);
 await using var cmd=new NpgsqlCommand("""
INSERT INTO public.pritezo_held_sales
    (id,user_no,activity_no,warehouse_no,revision,draft,table_no,order_count)
SELECT @id,us_no,COALESCE(act_no,1),COALESCE(f_pox,0),1,@draft,@table,0
FROM users WHERE us_no=@u AND COALESCE(us_lock,0)=0 AND COALESCE(us_delete,0)=0
RETURNING revision
""",c);
 cmd.Parameters.AddWithValue("id",id);cmd.Parameters.AddWithValue("u",userNo);
 cmd.Parameters.AddWithValue("table",tableNo);cmd.Parameters.AddWithValue("draft",NpgsqlTypes.NpgsqlDbType.Jsonb,emptyDraft);
 // A null revision means the users filter matched nothing.
 try{var revision=await cmd.ExecuteScalarAsync(ct);return revision is null?throw new InvalidOperationException("المستخدم غير متاح لفتح طاولة."):new{id,tableNo,revision,orderCount=0};}
 catch(PostgresException e) when(e.SqlState=="23505"){throw new InvalidOperationException("هذه الطاولة مفتوحة بالفعل؛ اخترها من قائمة الطاولات.",e);}
}

/// <summary>
/// Closes a tab only if it has no recorded orders, an empty lines array and the expected revision.
/// The revision is not incremented, since the row leaves every open query.
/// </summary>
public async Task CloseEmptyTable(Guid id,int tableNo,long userNo,int revision,CancellationToken ct)
{
 await using var c=await Open(ct);
 await using var cmd=new NpgsqlCommand("""
UPDATE public.pritezo_held_sales h SET deleted=true,updated_at=now()
FROM users u WHERE h.id=@id AND h.table_no=@table AND h.revision=@rev
  AND h.order_count=0 AND jsonb_array_length(h.draft->'lines')=0
  AND h.sale_no IS NULL AND NOT h.deleted
  AND u.us_no=@u AND COALESCE(u.act_no,1)=h.activity_no
  AND COALESCE(u.f_pox,0)=h.warehouse_no
  AND COALESCE(u.us_lock,0)=0 AND COALESCE(u.us_delete,0)=0
""",c);
 cmd.Parameters.AddWithValue("id",id);cmd.Parameters.AddWithValue("table",tableNo);
 cmd.Parameters.AddWithValue("u",userNo);cmd.Parameters.AddWithValue("rev",revision);
 if(await cmd.ExecuteNonQueryAsync(ct)==0)throw new InvalidOperationException("لا يمكن إلغاء طاولة بها طلبات، أو تغيرت من جهاز آخر.");
}

// Adds one complete customer order to an occupied table without overwriting a
// different table. ACT/POX come from the user's row, never the browser.
public async Task<object> SaveTable(Guid id,int tableNo,HoldSaleRequest r,CancellationToken ct)
{
 // Beyond the draft limits of Save, the draft's restaurantTableNo must equal the table in the
 // call. A number that does not fit an int makes GetInt32 throw instead of failing the check.
 if(id==Guid.Empty||tableNo is<1 or>999||r.Revision<0||r.Draft.ValueKind!=JsonValueKind.Object||!r.Draft.TryGetProperty("restaurantTableNo",out var storedTable)||storedTable.ValueKind!=JsonValueKind.Number||storedTable.GetInt32()!=tableNo||!r.Draft.TryGetProperty("lines",out var lines)||lines.ValueKind!=JsonValueKind.Array||lines.GetArrayLength()is<1 or>1000||r.Draft.GetRawText().Length>1000000)
 throw new ArgumentException("رقم الطاولة أو الطلب غير صحيح.");
 await using var c=await Open(ct);
 // Only a revision-zero create may initialise a table.
 await using var cmd=new NpgsqlCommand("""
INSERT INTO public.pritezo_held_sales AS h
    (id,user_no,activity_no,warehouse_no,revision,draft,table_no,order_count)
SELECT @id,us_no,COALESCE(act_no,1),COALESCE(f_pox,0),1,@draft,@table,1
FROM users WHERE us_no=@u AND COALESCE(us_lock,0)=0 AND COALESCE(us_delete,0)=0
  AND (@rev=0 OR EXISTS(SELECT 1 FROM public.pritezo_held_sales WHERE id=@id))
ON CONFLICT(id) DO UPDATE SET draft=EXCLUDED.draft,
    revision=CASE WHEN h.revision=@rev THEN h.revision+1 ELSE h.revision END,
    order_count=CASE WHEN h.revision=@rev THEN h.order_count+1 ELSE h.order_count END,
    updated_at=CASE WHEN h.revision=@rev THEN now() ELSE h.updated_at END
WHERE h.table_no=@table AND h.activity_no=EXCLUDED.activity_no
  AND h.warehouse_no=EXCLUDED.warehouse_no
  AND ((h.revision=@rev
        AND jsonb_array_length(EXCLUDED.draft->'lines') > jsonb_array_length(h.draft->'lines')
        AND NOT EXISTS (
            SELECT 1 FROM jsonb_array_elements(h.draft->'lines')
                WITH ORDINALITY AS prior(line,n)
            WHERE prior.line IS DISTINCT FROM
                (EXCLUDED.draft->'lines')->((prior.n-1)::integer)))
    OR (h.revision=@rev+1 AND h.draft=EXCLUDED.draft))
  AND h.sale_no IS NULL AND NOT h.deleted
RETURNING revision,order_count
""",c);
 cmd.Parameters.AddWithValue("id",id);cmd.Parameters.AddWithValue("u",r.UserNo);cmd.Parameters.AddWithValue("rev",r.Revision);
 cmd.Parameters.AddWithValue("table",tableNo);cmd.Parameters.AddWithValue("draft",NpgsqlTypes.NpgsqlDbType.Jsonb,r.Draft.GetRawText());
 try
 {
  // No row from the reader means the insert was filtered or the conflict condition failed.
  await using var reader=await cmd.ExecuteReaderAsync(ct);
  return await reader.ReadAsync(ct)?new{id,tableNo,revision=reader.GetInt32(0),orderCount=reader.GetInt32(1)}:
   throw new InvalidOperationException("تغير حساب الطاولة من جهاز آخر؛ أعد فتح الطاولة قبل إضافة الطلب.");
 }
 catch(PostgresException e) when(e.SqlState=="23505"){throw new InvalidOperationException("هذه الطاولة مفتوحة بالفعل؛ افتحها من قائمة الطاولات.",e);}
}
public async Task<object> CancelTableOrder(Guid id,int tableNo,CancelTableOrderRequest request,CancellationToken ct)
{
 // The reason is trimmed and must be 3 to 500 characters. The revision must be positive because a
 // cancellable tab already exists. Explicit indexes are required unless CancelAll is set.
 var reason=request.Reason?.Trim()??"";if(id==Guid.Empty||tableNo is<1 or>999||request.Revision<=0||reason.Length is<3 or>500||request.LineIndexes is null||request.LineIndexes.Length>1000||(!request.CancelAll&&request.LineIndexes.Length==0))throw new ArgumentException("حدد الأصناف وسبب الإلغاء.");
 // Every step below shares one serializable transaction, and any exception rolls it back before
 // rethrowing.
 await using var connection=await Open(ct);await using var transaction=connection.BeginTransaction(System.Data.IsolationLevel.Serializable);
 try
 {
  long activity,warehouse;
  // Only a manager may cancel, and the tab is looked up under that manager's activity and
  // warehouse.
  await using(var actor=new NpgsqlCommand("SELECT COALESCE(ACT_NO,1),COALESCE(F_POX,0)\nFROM USERS WHERE US_NO=@u AND COALESCE(MANAGER,0)=1\n    AND COALESCE(US_LOCK,0)=0 AND COALESCE(US_DELETE,0)=0",connection,transaction))
  {
   actor.Parameters.AddWithValue("u",request.UserNo);await using var authReader=await actor.ExecuteReaderAsync(ct);
   if(!await authReader.ReadAsync(ct))throw new UnauthorizedAccessException("إلغاء طلبات الطاولات متاح لمدير النظام فقط.");
   activity=authReader.GetInt64(0);warehouse=authReader.GetInt64(1);
  }
  string rawDraft;
  // FOR UPDATE locks the row until commit, so the revision check below and the writes that follow
  // see the same draft.
  await using(var actor=new NpgsqlCommand("SELECT draft::text,revision FROM public.pritezo_held_sales\nWHERE id=@id AND table_no=@table AND activity_no=@activity\n    AND warehouse_no=@warehouse AND sale_no IS NULL AND NOT deleted\nFOR UPDATE",connection,transaction))
  {
   actor.Parameters.AddWithValue("id",id);actor.Parameters.AddWithValue("table",tableNo);
   actor.Parameters.AddWithValue("activity",activity);actor.Parameters.AddWithValue("warehouse",warehouse);
   await using var tableReader=await actor.ExecuteReaderAsync(ct);
   if(!await tableReader.ReadAsync(ct)||tableReader.GetInt32(1)!=request.Revision)throw new InvalidOperationException("تغير طلب الطاولة من جهاز آخر؛ أعد فتحها قبل الإلغاء.");
   rawDraft=tableReader.GetString(0);
  }
  var draft=System.Text.Json.Nodes.JsonNode.Parse(rawDraft)!.AsObject();
  var savedLines=draft["lines"]?.AsArray()??throw new InvalidOperationException("طلب الطاولة لا يحتوي أصنافًا.");
  if(savedLines.Count==0)throw new InvalidOperationException("طلب الطاولة فارغ.");
  // Duplicate indexes collapse in the set, and the next check rejects them by comparing counts
  // with the submitted array.
  var indexes=request.CancelAll?Enumerable.Range(0,savedLines.Count).ToHashSet():request.LineIndexes.ToHashSet();
  if(indexes.Count==0||indexes.Count!=request.LineIndexes.Length&&!request.CancelAll||indexes.Any(index=>index<0||index>=savedLines.Count))throw new ArgumentException("اختيار الأصناف المراد إلغاؤها غير صحيح.");
  // Naming every index explicitly counts as cancelling everything. Example: 3 lines and indexes
  // [0,1,2] give true, and the tab is deleted.
  var cancelledAll=indexes.Count==savedLines.Count;
  var cancelled=new System.Text.Json.Nodes.JsonArray();var remaining=new System.Text.Json.Nodes.JsonArray();
  for(var i=0;i<savedLines.Count;i++)
  {
   // Each line is cloned because a JsonNode that still has a parent cannot be added to another
   // array.
   var line=savedLines[i]?.DeepClone();
   if(indexes.Contains(i))cancelled.Add(line);else remaining.Add(line);
  }
  if(cancelledAll)
  {
   // Soft-deleting frees the table's slot in the partial unique index so the table can be
   // reopened.
   await using var update=new NpgsqlCommand("UPDATE public.pritezo_held_sales SET deleted=true,\n    revision=revision+1,updated_at=now() WHERE id=@id",connection,transaction);
   update.Parameters.AddWithValue("id",id);
   await update.ExecuteNonQueryAsync(ct);
  }
  else
  {
   draft["lines"]=remaining;
   // The total is recomputed from the remaining lines as the sum of unitPrice times quantity minus
   // the discount, floored at 0 and rounded to 2 places away from zero. Example: 2×12.50 plus
   // 1×3.335 is 28.335, a discount of "5" gives 23.335, stored as 23.34. order_count is left as it
   // was.
   var newTotal=remaining.Sum(line=>Amount(line?["unitPrice"])*Amount(line?["quantity"]));
   draft["total"]=Math.Round(Math.Max(0,newTotal-Amount(draft["discount"])),2,MidpointRounding.AwayFromZero);
   await using var update=new NpgsqlCommand("UPDATE public.pritezo_held_sales SET draft=@draft,\n    revision=revision+1,updated_at=now() WHERE id=@id",connection,transaction);
   update.Parameters.AddWithValue("id",id);
   update.Parameters.AddWithValue("draft",NpgsqlTypes.NpgsqlDbType.Jsonb,draft.ToJsonString());
   await update.ExecuteNonQueryAsync(ct);
  }
  // The log row holds only the cancelled lines and commits or rolls back together with the update.
  await using(var log=new NpgsqlCommand("INSERT INTO public.pritezo_table_order_cancellations\n    (id,table_id,table_no,activity_no,warehouse_no,actor_user_no,\n     reason,cancelled_all,lines)\nVALUES(@id,@tableId,@tableNo,@activity,@warehouse,@actor,\n       @reason,@all,@lines)",connection,transaction))
  {
   log.Parameters.AddWithValue("id",Guid.NewGuid());log.Parameters.AddWithValue("tableId",id);
   log.Parameters.AddWithValue("tableNo",tableNo);log.Parameters.AddWithValue("activity",activity);
   log.Parameters.AddWithValue("warehouse",warehouse);log.Parameters.AddWithValue("actor",request.UserNo);
   log.Parameters.AddWithValue("reason",reason);log.Parameters.AddWithValue("all",cancelledAll);
   log.Parameters.AddWithValue("lines",NpgsqlTypes.NpgsqlDbType.Jsonb,cancelled.ToJsonString());
   await log.ExecuteNonQueryAsync(ct);
  }
  await transaction.CommitAsync(ct);
  // request.Revision+1 matches the increment applied, since the locked row held exactly that
  // revision.
  return new{cancelledAll,revision=request.Revision+1,cancelled,remainingItems=remaining.Count,tableNo,reason};
 }
 catch{await transaction.RollbackAsync(ct);throw;}
}
/// <summary>
/// Reads a JSON number or numeric string in invariant culture with sign, decimal point and
/// thousands separators allowed. A missing or unparseable node counts as 0.
/// </summary>
private static decimal Amount(System.Text.Json.Nodes.JsonNode? node)=>decimal.TryParse(node?.ToString(),System.Globalization.NumberStyles.Number,System.Globalization.CultureInfo.InvariantCulture,out var n)?n:0;

// Lock the held row before creating a sale; a table's saved lines must match
// the submitted ones.
public static async Task LockForPosting(NpgsqlConnection c,NpgsqlTransaction tx,Guid id,int revision,long user,long activity,long warehouse,IReadOnlyList<SaleLineRequest> submittedLines,CancellationToken ct)
{await using var cmd=new NpgsqlCommand("SELECT revision,table_no,draft::text FROM public.pritezo_held_sales WHERE id=@id\nAND (user_no=@u OR table_no IS NOT NULL)\nAND activity_no=@a AND warehouse_no=@w AND sale_no IS NULL AND NOT deleted\nAND (table_no IS NOT NULL OR updated_at > clock_timestamp()-interval '24 hours') FOR UPDATE",c,tx);
 // A personal draft must belong to the user and be under 24 hours old by clock_timestamp, the
 // actual time of the check. A table row is accepted from any user in the same activity and
 // warehouse and has no age limit. For tables, the stored lines must equal the submitted list in
 // count and, position by position, in product id, barcode and quantity.
 cmd.Parameters.AddWithValue("id",id);cmd.Parameters.AddWithValue("u",user);cmd.Parameters.AddWithValue("a",activity);
 cmd.Parameters.AddWithValue("w",warehouse);await using var reader=await cmd.ExecuteReaderAsync(ct);
 if(!await reader.ReadAsync(ct)||reader.GetInt32(0)!=revision)throw new InvalidOperationException("انتهت صلاحية المسودة (24 ساعة)، أو تغيرت أو حُفظت من نافذة أخرى.");
 // Compare the lines that the cashier screen submitted. Array positions must
 // match; additions or changes to any submitted position are rejected.
 if(!reader.IsDBNull(1)){using var document=JsonDocument.Parse(reader.GetString(2));var lines=document.RootElement.GetProperty("lines");if(lines.GetArrayLength()!=submittedLines.Count)throw new InvalidOperationException("تغير طلب الطاولة بعد إرساله؛ أعد فتح الطاولة قبل إصدار الفاتورة.");for(var i=0;i<submittedLines.Count;i++){var line=lines[i];var submitted=submittedLines[i];var product=line.GetProperty("product");if(product.GetProperty("id").GetInt64()!=submitted.ItemNo||product.GetProperty("barcode").GetString()!=submitted.Barcode
   // Quantity and, when one was requested, the unit price must match.
   ||line.GetProperty("quantity").GetDecimal()!=submitted.Quantity||submitted.RequestedUnitPrice is decimal submittedPrice&&line.GetProperty("unitPrice").GetDecimal()!=submittedPrice)throw new InvalidOperationException("لا يمكن تغيير أصناف طلب أُرسل للطاولة. افتحها من جديد وراجع الطلب.");}}}
/// <summary>
/// Filters only on id. The ownership and revision checks are those of LockForPosting, whose row
/// lock lasts for the whole transaction when both run on it. Setting sale_no removes the row from
/// every open-row query and frees its table number.
/// </summary>
public static async Task Complete(NpgsqlConnection c,NpgsqlTransaction tx,Guid id,long saleNo,CancellationToken ct)
{await using var cmd=new NpgsqlCommand("UPDATE public.pritezo_held_sales SET sale_no=@s,updated_at=now() WHERE id=@id",c,tx);cmd.Parameters.AddWithValue("id",id);cmd.Parameters.AddWithValue("s",saleNo);await cmd.ExecuteNonQueryAsync(ct);}
}
