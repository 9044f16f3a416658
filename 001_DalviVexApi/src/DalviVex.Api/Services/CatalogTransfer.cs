/*
 * A hosted worker polls the platform every 30 seconds for catalog transfer jobs and runs them
 * against a PostgreSQL catalog. Each cycle opens a fresh DI scope and first pushes the company
 * settings, logging any failure. It then handles each polled job. An EXPORT job reads categories,
 * units and items with their barcodes, then uploads them. An IMPORT job downloads a payload,
 * deserializes it and inserts it inside one serializable transaction. Progress phases are reported
 * before each step, and a failed job reports a coded error phase without stopping the remaining
 * jobs.
 */
using System.Data;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Npgsql;

namespace DalviVex.Api;
public sealed class CatalogTransferWorker(IServiceProvider services, ILogger<CatalogTransferWorker> logger) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Yields first so the host's startup is not held by this method's synchronous part.
        await Task.Yield();
        // Cancellation during this initial wait throws out of ExecuteAsync and ends the worker
        // before any cycle runs.
        await Task.Delay(TimeSpan.FromSeconds(15), ct);
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // A new scope per cycle means scoped services are created and disposed once per
                // 30-second pass.
                using var scope = services.CreateScope();
                var platform = scope.ServiceProvider.GetRequiredService<PlatformIntegrationService>();
                var db = scope.ServiceProvider.GetRequiredService<CatalogTransferDatabase>();
                var oracle = scope.ServiceProvider.GetRequiredService<DalviVex.Api.Data.IOracleSalesGateway>();
                // Runs on every cycle before polling. A failure only logs a warning, so job
                // processing still goes ahead.
                try { await platform.SyncCompanyProfileAsync(await oracle.GetCompanySettingsAsync(ct), ct); }
                catch (Exception ex) { logger.LogWarning("Company profile sync deferred: {Message}", ex.Message); }
                // If polling throws HttpRequestException, the outer handler logs the platform as
                // offline and the cycle waits for the next pass.
                foreach (var job in await platform.PollCatalogJobsAsync(ct))
                {
                    try
                    {
                        // The action is matched case-insensitively. A job with any other action
                        // gets no progress report and no error.
                        if (job.Action.Equals("EXPORT", StringComparison.OrdinalIgnoreCase))
                        {
                            await platform.ReportCatalogProgressAsync(job.Id, "SOURCE_READING", null, ct);
                            var payload = await db.ExportAsync(ct);
                            await platform.ReportCatalogProgressAsync(job.Id, "SOURCE_UPLOADING", null, ct);
                            // The barcode count is the total across all items, not the number of
                            // items.
                            await platform.UploadCatalogAsync(job.Id, payload, payload.Categories.Count, payload.Units.Count, payload.Items.Count, payload.Items.Sum(x=>x.Barcodes.Count), ct);
                            logger.LogInformation("Catalog export {Job} uploaded", job.Id);
                        }
                        else if (job.Action.Equals("IMPORT", StringComparison.OrdinalIgnoreCase))
                        {
                            await platform.ReportCatalogProgressAsync(job.Id, "TARGET_DOWNLOADING", null, ct);
                            var payloadJson = await platform.DownloadCatalogAsync(job.Id, ct);
                            // Web defaults give camelCase, case-insensitive property matching. A
                            // JSON null deserializes to null and raises CATALOG_PAYLOAD_INVALID,
                            // which SafeCatalogError maps to INVALID_PAYLOAD.
                            var payload = JsonSerializer.Deserialize<CatalogPayload>(payloadJson.GetRawText(), new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? throw new InvalidOperationException("CATALOG_PAYLOAD_INVALID");
                            await platform.ReportCatalogProgressAsync(job.Id, "TARGET_IMPORTING", null, ct);
                            var result = await db.ImportAsync(payload, ct);
                            await platform.AcknowledgeCatalogAsync(job.Id, result.Imported, result.Skipped, result.Conflicts, result.Summary, ct);
                            logger.LogInformation("Catalog import {Job} completed", job.Id);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any action other than EXPORT, including an unknown one, reports
                        // TARGET_ERROR.
                        var phase = job.Action.Equals("EXPORT", StringComparison.OrdinalIgnoreCase) ? "SOURCE_ERROR" : "TARGET_ERROR";
                        // The failure report can itself fail offline. It is caught so the loop
                        // moves on to the next job.
                        try { await platform.ReportCatalogProgressAsync(job.Id, phase, SafeCatalogError(ex), ct); }
                        catch (Exception reportEx) { logger.LogWarning(reportEx, "Could not report catalog transfer failure {Job}", job.Id); }
                        logger.LogError(ex, "Catalog transfer job {Job} failed during {Action}", job.Id, job.Action);
                    }
                }
            }
            catch (HttpRequestException hex) { logger.LogWarning("Catalog transfer platform is offline: {Message}", hex.Message); }
            catch (Exception ex) { logger.LogError(ex, "Catalog transfer worker cycle failed"); }
            // This delay sits outside the try blocks, so cancellation here ends the loop instead
            // of being logged.
            await Task.Delay(TimeSpan.FromSeconds(30), ct);
        }
    }

    /// <summary>
    /// Maps exceptions to fixed coded messages so raw exception text is never sent to the platform.
    /// Arms are tested in order, and InvalidOperationException matches only the exact sentinel
    /// message thrown by the import path.
    /// </summary>
    private static string SafeCatalogError(Exception ex)
    {
        return ex switch
        {
            NpgsqlException => "DATABASE_ERROR: تعذر قراءة أو كتابة بيانات الأصناف.",
            HttpRequestException => "PLATFORM_CONNECTION_ERROR: تعذر الاتصال بمنصة PRITEZO.",
            TaskCanceledException => "OPERATION_TIMEOUT: انتهت مهلة تنفيذ العملية.",
            JsonException => "INVALID_PAYLOAD: حزمة بيانات الأصناف غير صالحة.",
            InvalidOperationException when ex.Message == "CATALOG_PAYLOAD_INVALID" => "INVALID_PAYLOAD: حزمة بيانات الأصناف غير صالحة.",
            _ => "UNEXPECTED_ERROR: تعذر إكمال عملية نقل الأصناف؛ راجع سجل الجهاز."
        };
    }
}
public sealed class CatalogTransferDatabase
{
    private readonly string _cs;
    /// <summary>
    /// A missing key throws when the class is resolved from the scope, which fails that whole
    /// worker cycle.
    /// </summary>
    public CatalogTransferDatabase(Microsoft.Extensions.Configuration.IConfiguration configuration) => _cs = configuration["PostgreSQL:ConnectionString"] ?? throw new InvalidOperationException("PostgreSQL connection is not configured.");
    public async Task<CatalogPayload> ExportAsync(CancellationToken ct)
    {
        // Every public method opens and disposes its own connection; none is shared between calls.
        await using var cn = new Npgsql.NpgsqlConnection(_cs); await cn.OpenAsync(ct);
        var categories = new List<CatalogLookup>();
        // A null name falls back to the number rendered as text, so names are never null.
        await using (var c = cn.CreateCommand()) { c.CommandText = "SELECT ta_no,COALESCE(ta_name,ta_no::text) FROM tasnif ORDER BY ta_no"; await using var r = await c.ExecuteReaderAsync(ct); while(await r.ReadAsync(ct)) categories.Add(new(r.GetInt64(0), r.GetString(1))); }
        var units = new List<CatalogLookup>();
        await using (var c = cn.CreateCommand()) { c.CommandText = "SELECT al_no,COALESCE(al_name,al_no::text) FROM alwahda ORDER BY al_no"; await using var r = await c.ExecuteReaderAsync(ct); while(await r.ReadAsync(ct)) units.Add(new(r.GetInt64(0), r.GetString(1))); }
        var map = new Dictionary<long, CatalogItem>();
        // The LEFT JOIN keeps items without barcodes, each with an empty barcode list. Ordering by
        // it_no then serial_no lets the first row build the item and later rows append barcodes.
        // Prices are the per-unit price times the pack factor plus tax. For example, price_1 2.5,
        // total 12 and texpercent 15 give 2.5*12*115/100 = 34.5. The wholesale price falls back to
        // price_1 when price_low is null.
        await using (var c = cn.CreateCommand()) { c.CommandText = "SELECT i.it_no,COALESCE(i.it_name,''),COALESCE(i.it_name_en,''),COALESCE(i.code_no,''),COALESCE(t.ta_name,''),COALESCE(i.texpercent,0),COALESCE(i.stateadded,1),COALESCE(i.t_cost,0),COALESCE(b.bar_no,''),COALESCE(u.al_name,''),COALESCE(b.total,1),COALESCE(b.def_state,0),ROUND(COALESCE(b.price_low,COALESCE(b.price_1,0))*COALESCE(b.total,1)*(100+COALESCE(i.texpercent,0))/100,4),ROUND(COALESCE(b.price_1,0)*COALESCE(b.total,1)*(100+COALESCE(i.texpercent,0))/100,4) FROM items i LEFT JOIN tasnif t ON t.ta_no=i.ta_no LEFT JOIN bar_items b ON b.it_no=i.it_no LEFT JOIN alwahda u ON u.al_no::text=b.units ORDER BY i.it_no,b.serial_no"; await using var r = await c.ExecuteReaderAsync(ct); while(await r.ReadAsync(ct)){ var id=r.GetInt64(0); if(!map.TryGetValue(id,out var item)){ item=new(id,r.GetString(1),r.GetString(2),r.GetString(3),r.GetString(4),r.GetDecimal(5),r.GetInt32(6)==1,r.GetDecimal(7),new()); map[id]=item;} if(!string.IsNullOrWhiteSpace(r.GetString(8))) item.Barcodes.Add(new(r.GetString(8),r.GetString(9),r.GetDecimal(10),r.GetInt32(11)==1,r.GetDecimal(12),r.GetDecimal(13)));} }
        return new CatalogPayload(2,categories,units,map.Values.ToList());
    }
    /// <summary>
    /// The inner join returns one flat row per barcode, so items without barcodes are left out.
    /// Within each item the default barcode sorts first. Cost is multiplied by the factor but not
    /// taxed, while both prices include tax.
    /// </summary>
    public async Task<IReadOnlyList<IReadOnlyList<object?>>> ExportImportRowsAsync(string? query, CancellationToken ct)
    {
        await using var cn = new Npgsql.NpgsqlConnection(_cs); await cn.OpenAsync(ct);
        var rows = new List<IReadOnlyList<object?>>();
        await using var c = cn.CreateCommand();
        c.CommandText = "SELECT i.it_no,COALESCE(b.bar_no,''),COALESCE(i.it_name,''),COALESCE(b.total,1),COALESCE(u.al_name,''),ROUND(COALESCE(i.t_cost,0)*COALESCE(b.total,1),4),ROUND(COALESCE(b.price_low,COALESCE(b.price_1,0))*COALESCE(b.total,1)*(100+COALESCE(i.texpercent,0))/100,4),ROUND(COALESCE(b.price_1,0)*COALESCE(b.total,1)*(100+COALESCE(i.texpercent,0))/100,4),COALESCE(i.texpercent,0),COALESCE(t.ta_name,'') FROM items i JOIN bar_items b ON b.it_no=i.it_no LEFT JOIN alwahda u ON u.al_no::text=b.units LEFT JOIN tasnif t ON t.ta_no=i.ta_no WHERE (@q='' OR upper(COALESCE(i.it_name,'')) LIKE upper(@like) OR upper(COALESCE(b.bar_no,'')) LIKE upper(@like) OR i.it_no::text LIKE @like) ORDER BY i.it_no,COALESCE(b.def_state,0) DESC,b.serial_no";
        // A null or blank query makes @q empty and returns every row. Otherwise the text "abc"
        // becomes "%abc%", and any % or _ typed by the user also acts as a wildcard.
        var text = (query ?? "").Trim(); c.Parameters.AddWithValue("q",text); c.Parameters.AddWithValue("like","%"+text+"%");
        await using var r = await c.ExecuteReaderAsync(ct);
        while(await r.ReadAsync(ct)) rows.Add(new object?[] { r.GetInt64(0),r.GetString(1),r.GetString(2),r.GetDecimal(3),r.GetString(4),r.GetDecimal(5),r.GetDecimal(6),r.GetDecimal(7),r.GetDecimal(8),r.GetString(9) });
        return rows;
    }
    public async Task<CatalogImportResult> ImportAsync(CatalogPayload payload, CancellationToken ct)
    {
        await using var cn = new Npgsql.NpgsqlConnection(_cs); await cn.OpenAsync(ct);
        // All category, unit, item and barcode inserts commit together or not at all.
        await using var tx = await cn.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        try
        {
            int imported=0,skipped=0,conflicts=0;
            // The smallest act_no, or 1 on an empty table, is stamped on new categories and items.
            long activity; await using(var c=cn.CreateCommand()){c.Transaction=tx;c.CommandText="SELECT COALESCE(MIN(act_no),1) FROM activities";activity=Convert.ToInt64(await c.ExecuteScalarAsync(ct));}
            // Categories are matched by name case-insensitively and existing rows are reused. The
            // map is keyed by name, so payload numbers are ignored.
            var categoryMap = new Dictionary<string,long>(StringComparer.OrdinalIgnoreCase); foreach(var row in payload.Categories){ var no=await LookupOrInsert(cn,tx,"tasnif","ta_no","ta_name",row.Name,"act_no",activity,ct); categoryMap[row.Name]=no; }
            var unitMap = new Dictionary<string,long>(StringComparer.OrdinalIgnoreCase); foreach(var row in payload.Units){ var no=await LookupOrInsert(cn,tx,"alwahda","al_no","al_name",row.Name,null,null,ct); unitMap[row.Name]=no; }
            foreach(var item in payload.Items)
            {
                // Items with no name or no barcodes count as conflicts and are not inserted.
                if(string.IsNullOrWhiteSpace(item.Name) || item.Barcodes.Count==0){conflicts++;continue;}
                // Codes are trimmed, blanks are dropped, and case-insensitive duplicates are
                // removed for the existence check below.
                var codes = item.Barcodes.Select(x=>x.Barcode.Trim()).Where(x=>x.Length>0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                if(codes.Count==0){conflicts++;continue;}
                // The item is skipped if any of its barcodes already exists in bar_items, compared
                // case-insensitively.
                bool exists=false; foreach(var code in codes){ await using var c=cn.CreateCommand(); c.Transaction=tx;c.CommandText="SELECT EXISTS(SELECT 1 FROM bar_items WHERE upper(bar_no)=upper(@b))";c.Parameters.AddWithValue("b",code); if((bool)await c.ExecuteScalarAsync(ct)){exists=true;break;} }
                // The item code is checked only when no barcode matched and the code is not blank.
                if(!exists && !string.IsNullOrWhiteSpace(item.Code)){ await using var c=cn.CreateCommand(); c.Transaction=tx;c.CommandText="SELECT EXISTS(SELECT 1 FROM items WHERE upper(coalesce(code_no,''))=upper(@c))";c.Parameters.AddWithValue("c",item.Code); exists=(bool)await c.ExecuteScalarAsync(ct); }
                if(exists){skipped++;continue;}
                // The new number is the current maximum plus one, so an empty items table starts
                // at 10001.
                long id; await using(var c=cn.CreateCommand()){c.Transaction=tx;c.CommandText="SELECT COALESCE(MAX(it_no),10000)+1 FROM items";id=Convert.ToInt64(await c.ExecuteScalarAsync(ct));}
                // The default barcode is the first one flagged IsDefault, else the first barcode.
                // Its unit is looked up by name, else the first mapped unit is used, else 1.
                var def = item.Barcodes.FirstOrDefault(x=>x.IsDefault) ?? item.Barcodes[0]; long unitNo=unitMap.TryGetValue(def.UnitName,out var un) ? un : unitMap.Values.FirstOrDefault(1);
                // An unmatched or missing category leaves catNo at 0, which is stored as NULL
                // below.
                categoryMap.TryGetValue(item.CategoryName??"",out var catNo);
                // A blank code falls back to the new item number as text. The cost fills both
                // t_cost and t_cost1. Only an explicit Active of false stores stateadded 0.
                await using(var c=cn.CreateCommand()){c.Transaction=tx;c.CommandText="INSERT INTO items(it_no,it_name,it_name_en,code_no,act_no,ta_no,sample,t_cost,t_cost1,hiegh,low,txt,texpercent,stateadded,disable_edit) VALUES(@i,@n,@e,@c,@a,@t,@u,@cost,@cost,0,0,0,@x,@s,0)";c.Parameters.AddWithValue("i",id);c.Parameters.AddWithValue("n",item.Name.Trim());c.Parameters.AddWithValue("e", string.IsNullOrWhiteSpace(item.EnglishName)?DBNull.Value:item.EnglishName);c.Parameters.AddWithValue("c",string.IsNullOrWhiteSpace(item.Code)?id.ToString():item.Code);c.Parameters.AddWithValue("a",activity);c.Parameters.AddWithValue("t",catNo==0?DBNull.Value:catNo);c.Parameters.AddWithValue("u",unitNo.ToString());c.Parameters.AddWithValue("cost",item.Cost);c.Parameters.AddWithValue("x",item.TaxPercent);c.Parameters.AddWithValue("s", item.Active==false?0:1);await c.ExecuteNonQueryAsync(ct);}
                foreach(var bar in item.Barcodes)
                {
                    // An unknown barcode unit falls back to the item's default unit, and a factor
                    // of zero or less is treated as 1.
                    long bunit=unitMap.TryGetValue(bar.UnitName,out var bu)?bu:unitNo; var factor=bar.Factor<=0?1:bar.Factor;
                    // Reverses the export formula. An inclusive price of 34.5 with tax 15 and
                    // factor 12 gives a denominator of 1.15*12 = 13.8, so the net unit price is
                    // 2.5. The denominator is zero only when tax is -100.
                    decimal denom=(100+item.TaxPercent)/100m*factor;
                    decimal retailNet=denom==0?0:bar.RetailInclusive/denom; decimal wholeNet=denom==0?0:bar.WholesaleInclusive/denom;
                    // serial_no is the table-wide maximum plus one, computed inside the insert.
                    // The retail net price fills total_price and price_1, and the wholesale net
                    // price fills price_low and total_price_low.
                    await using var c=cn.CreateCommand(); c.Transaction=tx;c.CommandText="INSERT INTO bar_items(it_no,bar_no,units,total,total_price,price_1,serial_no,def_state,price_low,total_price_low) VALUES(@i,@b,@u,@f,@r,@r,(SELECT COALESCE(MAX(serial_no),0)+1 FROM bar_items),@d,@w,@w)";c.Parameters.AddWithValue("i",id);c.Parameters.AddWithValue("b",bar.Barcode.Trim());c.Parameters.AddWithValue("u",bunit.ToString());c.Parameters.AddWithValue("f",factor);c.Parameters.AddWithValue("r",retailNet);c.Parameters.AddWithValue("w",wholeNet);c.Parameters.AddWithValue("d",bar.IsDefault?1:0);await c.ExecuteNonQueryAsync(ct);
                }
                imported++;
            }
            // Commit happens only after every item is processed. The returned summary carries the
            // same three counts as text.
            await tx.CommitAsync(ct);
            return new CatalogImportResult(imported,skipped,conflicts,$"تمت إضافة {imported}، تجاوز {skipped} موجود، تعارض {conflicts}.");
        }
        catch { await tx.RollbackAsync(ct); throw; }
    }
    /// <summary>
    /// Returns the number of the first row whose name matches case-insensitively. Otherwise it
    /// inserts the name with the maximum number plus one. The optional extra column (act_no for
    /// categories) is added only when extraCol is given. Table and column names are spliced into
    /// the SQL, while values go in as parameters.
    /// </summary>
    private static async Task<long> LookupOrInsert(Npgsql.NpgsqlConnection cn, NpgsqlTransaction tx,string table,string noCol,string nameCol,string name,string? extraCol,long? extra,CancellationToken ct)
    {
        // When no row matches, the scalar is null and the method falls through to the insert.
        await using(var q=cn.CreateCommand()){q.Transaction=tx;q.CommandText=$"SELECT {noCol} FROM {table} WHERE upper({nameCol})=upper(@n) LIMIT 1";q.Parameters.AddWithValue("n",name);if(await q.ExecuteScalarAsync(ct) is {} found)return Convert.ToInt64(found);}        
        long id; await using(var q=cn.CreateCommand()){q.Transaction=tx;q.CommandText="SELECT COALESCE(MAX("+noCol+"),0)+1 FROM "+table;id=Convert.ToInt64(await q.ExecuteScalarAsync(ct));}
        await using(var q=cn.CreateCommand()){q.Transaction=tx;q.CommandText=$"INSERT INTO {table}({noCol},{nameCol}{(extraCol==null?"":","+extraCol)}) VALUES(@i,@n{(extraCol==null?"":",@e")})";q.Parameters.AddWithValue("i",id);q.Parameters.AddWithValue("n",name);if(extraCol!=null)q.Parameters.AddWithValue("e",extra!.Value);await q.ExecuteNonQueryAsync(ct);}
        return id;
    }
}
