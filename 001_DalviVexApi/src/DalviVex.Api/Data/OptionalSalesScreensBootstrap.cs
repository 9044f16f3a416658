/*
 * Runs once as a hosted background service and applies its menu changes to PostgreSQL inside a
 * single transaction. ExecuteAsync locks AD_FORM and APP_WINDOW, adds or updates five screens
 * through AddScreenAsync, removes retired screens, then commits. Any exception is logged as a
 * warning, and the transaction is disposed without a commit, so none of the changes remain. The
 * last two helpers adjust existing reservation screens and their permission rows.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Npgsql;
using NpgsqlTypes;

namespace DalviVex.Api.Data;

public sealed class OptionalSalesScreensBootstrap : BackgroundService
{
    private Microsoft.Extensions.Configuration.IConfiguration _configuration;
    private ILogger<OptionalSalesScreensBootstrap> _logger;

    public OptionalSalesScreensBootstrap(
        Microsoft.Extensions.Configuration.IConfiguration configuration,
        ILogger<OptionalSalesScreensBootstrap> logger)
    {
        _configuration = configuration;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(System.Threading.CancellationToken ct)
    {
        // Yielding first lets ExecuteAsync return to the host before any database work, so
        // application startup does not wait on the connection.
        await Task.Yield();
        try
        {
            await using NpgsqlConnection connection = new NpgsqlConnection(_configuration["PostgreSQL:ConnectionString"]);
            await connection.OpenAsync(ct);
            await using NpgsqlTransaction transaction = connection.BeginTransaction();
            // The exclusive lock lasts until commit or rollback. It blocks other writers, so the
            // MAX()+1 numbering in AddScreenAsync cannot hand out the same AD_NO or WIN_NO twice
            // while this runs.
            await using (NpgsqlCommand lockMenus = new("LOCK TABLE AD_FORM, APP_WINDOW IN EXCLUSIVE MODE", connection, transaction)) await lockMenus.ExecuteNonQueryAsync(ct);
            // The integer becomes the window's W_NO display order, for example 92 here.
            await AddScreenAsync(connection, transaction, "تهيئة النظام", "إعدادات ربط واتساب", "whatsapp_settings", 92, ct);
            await AddScreenAsync(connection, transaction, "الحسابات والتقارير", "حركة اليوم", "cash_movement", 95, ct);
            await AddScreenAsync(connection, transaction, "تهيئة النظام", "إدارة تحديثات النظام", "system_updates", 96, ct);
            await AddScreenAsync(connection, transaction, "الفواتير", "أمر صرف مخزني", "stock_issue", 71, ct);
            await AddScreenAsync(connection, transaction, "الفواتير", "أمر توريد مخزني", "stock_receipt", 72, ct);
            // Removal runs after the additions, in the same transaction, so a failure in any step
            // undoes every step.
            await RemoveRetiredSalesScreensAsync(connection, transaction, ct);
            await transaction.CommitAsync(ct);
        }
        catch (Exception ex)
        {
            // Failures are not rethrown, so the service ends quietly and the app keeps running;
            // the bootstrap simply tries again on the next start.
            _logger.LogWarning(
                ex,
                "Optional sales screens bootstrap deferred");
        }
    }

    /// <summary>
    /// Permission rows are deleted before the windows, because they are found by joining to
    /// APP_WINDOW. If the windows went first, the EXISTS would match nothing and orphaned PR_USERS
    /// rows would remain.
    /// </summary>
    private static async Task RemoveRetiredSalesScreensAsync(
        NpgsqlConnection cn,
        NpgsqlTransaction tx,
        System.Threading.CancellationToken ct)
    {
        // The names are lower-case because they are compared against LOWER(W_NAMEE).
        string[] forms = [
            "fwatir_sale_flexible",
            "conversion_hajz",
            "conversion_hajzme",
            "reservation_management",
            "reservation_followup"
        ];
        await using (var permissions = cn.CreateCommand())
        {
            permissions.Transaction = tx;
            // COALESCE turns a null W_NAMEE into '', which matches none of the listed names.
            permissions.CommandText = """
DELETE FROM PR_USERS P
 WHERE EXISTS (
       SELECT 1 FROM APP_WINDOW W
        WHERE W.WIN_NO=P.WIN_NO AND W.AD_NO=P.AD_NO
          AND LOWER(COALESCE(W.W_NAMEE,''))=ANY(:FORMS))
""";
            permissions.Parameters.Add("FORMS", NpgsqlDbType.Array | NpgsqlDbType.Text).Value = forms;
            await permissions.ExecuteNonQueryAsync(ct);
        }
        await using var windows = cn.CreateCommand();
        windows.Transaction = tx;
        windows.CommandText = """
DELETE FROM APP_WINDOW WHERE LOWER(COALESCE(W_NAMEE,''))=ANY(:FORMS)
""";
        windows.Parameters.Add("FORMS", NpgsqlDbType.Array | NpgsqlDbType.Text).Value = forms;
        await windows.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Works as an idempotent upsert. It finds or creates the group, finds the window by form name
    /// and either inserts or updates it, then grants manager rights. Running it again updates rows
    /// instead of duplicating them.
    /// </summary>
    private static async Task AddScreenAsync(
        NpgsqlConnection cn,
        NpgsqlTransaction tx,
        string groupName,
        string title,
        string formName,
        int order,
        System.Threading.CancellationToken ct)
    {
        long groupNo;
        await using (var cmd = cn.CreateCommand())
        {
            cmd.Transaction=tx;
            // For the group "الفواتير", the group number comes from the window named fwatir_in
            // instead of from AD_FORM by name. MIN picks the lowest match when several exist.
            cmd.CommandText = groupName == "الفواتير"
                ? "SELECT MIN(AD_NO) FROM APP_WINDOW WHERE LOWER(COALESCE(W_NAMEE,''))='fwatir_in'"
                : "SELECT MIN(AD_NO) FROM AD_FORM WHERE AD_NAME=:N";
            cmd.Parameters.Add("N",NpgsqlDbType.Text).Value=groupName;
            object? raw=await cmd.ExecuteScalarAsync(ct);
            // When no group is found, a new AD_NO is MAX+1. For example, a maximum of 14 gives 15,
            // and an empty table gives 1 through COALESCE. The form name is stored as AD_NAME_E.
            if(raw is null or DBNull){
                await using var cmd2=cn.CreateCommand();cmd2.Transaction=tx;
                cmd2.CommandText="SELECT COALESCE(MAX(AD_NO),0)+1 FROM AD_FORM";
                    groupNo = Convert.ToInt64(await cmd2.ExecuteScalarAsync(ct));
                    await using var ins = cn.CreateCommand();
                    ins.Transaction=tx;
                    ins.CommandText="INSERT INTO AD_FORM(AD_NO,AD_NAME,AD_NAME_E) VALUES(:A,:N,:E)";
                    ins.Parameters.Add("A",NpgsqlDbType.Bigint).Value=groupNo;
                    ins.Parameters.Add("N",NpgsqlDbType.Text).Value=groupName;
                    ins.Parameters.Add("E",NpgsqlDbType.Text).Value=formName;
                    await ins.ExecuteNonQueryAsync(ct);
                }
            else groupNo=Convert.ToInt64(raw);
        }
        long windowNo;
        await using var check=cn.CreateCommand();check.Transaction=tx;
        // The comparison ignores case on both sides, so "Stock_Issue" and "stock_issue" count as
        // the same window.
        check.CommandText="SELECT MIN(WIN_NO) FROM APP_WINDOW WHERE UPPER(W_NAMEE)=UPPER(:F)";
        check.Parameters.Add("F",NpgsqlDbType.Text).Value=formName;
        object? win=await check.ExecuteScalarAsync(ct);
        // A new window gets WIN_NO = MAX+1 on the same pattern as groups, with the order, title
        // and form name supplied by the caller.
        if(win is null or DBNull){
            await using var cmd3=cn.CreateCommand();cmd3.Transaction=tx;
            cmd3.CommandText="SELECT COALESCE(MAX(WIN_NO),0)+1 FROM APP_WINDOW";
            windowNo=Convert.ToInt64(await cmd3.ExecuteScalarAsync(ct));
            await using var ins2=cn.CreateCommand();ins2.Transaction=tx;
            ins2.CommandText="INSERT INTO APP_WINDOW(WIN_NO,AD_NO,W_NO,W_NAMEA,W_NAMEE) VALUES(:W,:A,:O,:N,:F)";
            ins2.Parameters.Add("W",NpgsqlDbType.Bigint).Value=windowNo;
            ins2.Parameters.Add("A",NpgsqlDbType.Bigint).Value=groupNo;
            ins2.Parameters.Add("O",NpgsqlDbType.Integer).Value=order;
            ins2.Parameters.Add("N",NpgsqlDbType.Text).Value=title;
            ins2.Parameters.Add("F",NpgsqlDbType.Text).Value=formName;
            await ins2.ExecuteNonQueryAsync(ct);
        } else {
            // An existing window is moved to the resolved group and given the new order and title.
            // Its WIN_NO and W_NAMEE stay unchanged.
            windowNo=Convert.ToInt64(win);
            await using var upd=cn.CreateCommand();upd.Transaction=tx;
            upd.CommandText="UPDATE APP_WINDOW SET AD_NO=:A,W_NO=:O,W_NAMEA=:N WHERE WIN_NO=:W";
            upd.Parameters.Add("A",NpgsqlDbType.Bigint).Value=groupNo;
            upd.Parameters.Add("O",NpgsqlDbType.Integer).Value=order;
            upd.Parameters.Add("N",NpgsqlDbType.Text).Value=title;
            upd.Parameters.Add("W",NpgsqlDbType.Bigint).Value=windowNo;
            await upd.ExecuteNonQueryAsync(ct);
        }
        await using var rights=cn.CreateCommand();rights.Transaction=tx;
        // Grants view, query, insert and update, but not delete (W_DELETE=0). The grant goes only
        // to non-deleted users flagged MANAGER or STATE_JARD. NOT EXISTS skips users who already
        // have a row, and their existing flags are left untouched.
        rights.CommandText="""
INSERT INTO PR_USERS(US_NO,AD_NO,WIN_NO,W_VIEW,W_QUERY,W_INSERT,W_UPDATE,W_DELETE)
SELECT U.US_NO,:A,:W,1,1,1,1,0 FROM USERS U
 WHERE COALESCE(U.US_DELETE,0)=0 AND (COALESCE(U.MANAGER,0)=1 OR COALESCE(U.STATE_JARD,0)=1)
   AND NOT EXISTS (SELECT 1 FROM PR_USERS P WHERE P.US_NO=U.US_NO AND P.AD_NO=:A AND P.WIN_NO=:W)
""";
        rights.Parameters.Add("A",NpgsqlDbType.Bigint).Value=groupNo;
        rights.Parameters.Add("W",NpgsqlDbType.Bigint).Value=windowNo;
        await rights.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Renames the conversion_hajz window and sets W_QUERY=1 for users who already have both view
    /// and insert on it. Using '-' in COALESCE means null names never match.
    /// </summary>
    private static async Task RepairSimpleReservationScreenAsync(
        NpgsqlConnection cn,
        NpgsqlTransaction tx,
        System.Threading.CancellationToken ct)
    {
        await using (var update = cn.CreateCommand())
        {
            update.Transaction = tx;
            update.CommandText = """
UPDATE APP_WINDOW
   SET W_NAMEA='حجز الكميات'
 WHERE LOWER(COALESCE(W_NAMEE,'-'))='conversion_hajz'
""";
            await update.ExecuteNonQueryAsync(ct);
        }
        await using var permission = cn.CreateCommand();
        permission.Transaction = tx;
        permission.CommandText = """
UPDATE PR_USERS P
   SET W_QUERY=1
 WHERE COALESCE(P.W_VIEW,0)=1 AND COALESCE(P.W_INSERT,0)=1
   AND EXISTS (
       SELECT 1 FROM APP_WINDOW W
        WHERE W.WIN_NO=P.WIN_NO AND W.AD_NO=P.AD_NO
          AND LOWER(COALESCE(W.W_NAMEE,'-'))='conversion_hajz')
""";
        await permission.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Sets W_DELETE=1 on reservation_management rows, but only for non-deleted manager or
    /// STATE_JARD users. Unlike the other joins in this class, it matches the window on WIN_NO
    /// alone, without AD_NO.
    /// </summary>
    private static async Task GrantReservationManagementDeleteAsync(
        NpgsqlConnection cn,
        NpgsqlTransaction tx,
        System.Threading.CancellationToken ct)
    {
        await using var update = cn.CreateCommand();
        update.Transaction = tx;
        update.CommandText = """
UPDATE PR_USERS P
   SET W_DELETE=1
 WHERE EXISTS (
       SELECT 1 FROM APP_WINDOW W
        WHERE W.WIN_NO=P.WIN_NO
          AND LOWER(COALESCE(W.W_NAMEE,'-'))='reservation_management')
   AND EXISTS (
       SELECT 1 FROM USERS U
        WHERE U.US_NO=P.US_NO
          AND COALESCE(U.US_DELETE,0)=0
          AND (COALESCE(U.MANAGER,0)=1 OR COALESCE(U.STATE_JARD,0)=1))
""";
        await update.ExecuteNonQueryAsync(ct);
    }
}
