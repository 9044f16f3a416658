/*
 * Makes sure, once per run of the hosted service, that the Auto Parts menu, its four lookup
 * windows and the managers' permissions on those windows exist in PostgreSQL. One script in one
 * transaction does this. Each insert is guarded by NOT EXISTS, so running it again adds only what
 * is still missing. Any failure is logged and not retried by this class, so the host keeps
 * starting.
 */
using Npgsql;

namespace DalviVex.Api.Data;

/// <summary>
/// Ensures the Auto Parts menu, the windows whose permissions the auto-parts lookups check (auto_parts_brands, _models,
/// _origins, _qualities) and the managers' permissions on them exist in the attached database.
/// </summary>
public sealed class AutoPartsNavigationBootstrap(IConfiguration configuration, ILogger<AutoPartsNavigationBootstrap> logger) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // BackgroundService runs ExecuteAsync up to its first await during host start; yielding
        // first keeps the connection and locking work off the startup path.
        await Task.Yield();
        try
        {
            await using var cn = new NpgsqlConnection(configuration["PostgreSQL:ConnectionString"]);
            await cn.OpenAsync(ct);
            await using var tx = await cn.BeginTransactionAsync(ct);
            await using var command = cn.CreateCommand();
            command.Transaction = tx;
            // The exclusive lock makes concurrent runs wait, so none reads the same
            // MAX(ad_no)/MAX(win_no) and then inserts it. With no GROUP BY, the first SELECT
            // yields one aggregate row, and HAVING removes that row once an 'Auto Parts' form
            // exists. Windows are numbered MAX(win_no)+1, +2 and so on in w_no order, and window
            // names are compared in lower case. Every non-deleted manager gets view, query, insert
            // and update, but not delete, on each window they have no row for.
            command.CommandText = """
LOCK TABLE ad_form, app_window IN EXCLUSIVE MODE;
INSERT INTO ad_form(ad_no,ad_name,ad_name_e)
SELECT COALESCE(MAX(ad_no),0)+1,'قطع غيار السيارات','Auto Parts' FROM ad_form
HAVING NOT EXISTS(SELECT 1 FROM ad_form WHERE ad_name_e='Auto Parts');
INSERT INTO app_window(win_no,ad_no,w_no,w_namea,w_namee)
SELECT (SELECT COALESCE(MAX(win_no),0) FROM app_window)+row_number() OVER (ORDER BY s.w_no),
       (SELECT MIN(ad_no) FROM ad_form WHERE ad_name_e='Auto Parts'),s.w_no,s.w_namea,s.w_namee
  FROM (VALUES (1,'ماركات السيارات','auto_parts_brands'),(2,'موديلات السيارات','auto_parts_models'),
               (3,'بلد المنشأ','auto_parts_origins'),(4,'درجات الجودة','auto_parts_qualities')) s(w_no,w_namea,w_namee)
 WHERE NOT EXISTS(SELECT 1 FROM app_window w WHERE lower(w.w_namee)=s.w_namee);
INSERT INTO pr_users(us_no,ad_no,win_no,w_view,w_query,w_insert,w_update,w_delete)
SELECT u.us_no,w.ad_no,w.win_no,1,1,1,1,0 FROM app_window w CROSS JOIN users u
 WHERE lower(w.w_namee) IN ('auto_parts_brands','auto_parts_models','auto_parts_origins','auto_parts_qualities')
   AND COALESCE(u.manager,0)=1 AND COALESCE(u.us_delete,0)=0
   AND NOT EXISTS(SELECT 1 FROM pr_users p WHERE p.us_no=u.us_no AND p.win_no=w.win_no);
""";
            await command.ExecuteNonQueryAsync(ct);
            await tx.CommitAsync(ct);
        }
        catch (Exception ex)
        {
            // The transaction is never committed on this path, so it is rolled back when disposed
            // and the database is left as it was before the run.
            logger.LogWarning(ex, "Auto parts navigation bootstrap deferred");
        }
    }
}
