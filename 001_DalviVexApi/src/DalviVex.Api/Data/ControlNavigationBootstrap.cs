/*
 * Runs once as a hosted background task at startup and brings the navigation tables into line with
 * the fixed Groups list inside a single PostgreSQL transaction. For each group it finds or creates
 * an AD_FORM row. For each of that group's screens it finds or creates an APP_WINDOW row, then
 * grants view and query rights in PR_USERS to users who are not yet granted. Finally it deletes
 * the window rows and grants of every listed form that is not in VisibleControlForms. Any failure
 * rolls the whole transaction back and is only logged.
 */
using Microsoft.Extensions.Hosting;
using Npgsql;
using System.Data;

namespace DalviVex.Api.Data;

/// <summary>
/// Registered as a BackgroundService, so ExecuteAsync starts with the host. A failure here does not
/// stop the application.
/// </summary>
public sealed class ControlNavigationBootstrap(IConfiguration configuration, ILogger<ControlNavigationBootstrap> logger) : BackgroundService
{
    private readonly ILogger<ControlNavigationBootstrap> logger = logger;
    /// <summary>
    /// The setting is read in the constructor, so a missing key throws when the service is built
    /// rather than when the bootstrap runs.
    /// </summary>
    private readonly string _connectionString = configuration["PostgreSQL:ConnectionString"]
        ?? throw new InvalidOperationException("Oracle connection string is not configured.");

    /// <summary>
    /// Exceptions are logged as a warning and not rethrown, so the host keeps running. Nothing
    /// retries the work later in this class.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try { await EnsureAsync(stoppingToken); }
        catch (Exception ex) { logger.LogWarning(ex, "Control navigation bootstrap was deferred."); }
    }

    /// <summary>
    /// Every command is enlisted in tx. Either all groups, windows, grants and removals are
    /// committed, or none of them are.
    /// </summary>
    private async Task EnsureAsync(CancellationToken ct)
    {
        await using NpgsqlConnection cn = new(_connectionString);
        await cn.OpenAsync(ct);
        await using NpgsqlTransaction tx = cn.BeginTransaction();
        // The exclusive lock makes other writers to these two tables wait, so the MAX+1 number
        // allocation below cannot hand the same number to two concurrent runs. PR_USERS is not
        // locked.
        await using (NpgsqlCommand lockMenus = new("LOCK TABLE AD_FORM, APP_WINDOW IN EXCLUSIVE MODE", cn, tx)) await lockMenus.ExecuteNonQueryAsync(ct);
        // Any failure, including cancellation, rolls back before rethrowing, which leaves the
        // tables as they were.
        try
        {
            foreach (Group group in Groups)
            {
                long gid;
                await using (NpgsqlCommand find = cn.CreateCommand())
                {
                    find.Transaction = tx;
                    // Groups are matched on the exact Arabic title. If several rows share that
                    // title, MIN picks the lowest AD_NO.
                    find.CommandText = "SELECT MIN(AD_NO) FROM AD_FORM WHERE AD_NAME=:N";
                    find.Parameters.Add("N", NpgsqlTypes.NpgsqlDbType.Varchar).Value = group.Title;
                    object? groupValue = await find.ExecuteScalarAsync(ct);
                    if (groupValue is null || groupValue == DBNull.Value)
                    {
                        // New numbers are the current maximum plus one. If AD_FORM's highest AD_NO
                        // is 12, the new group gets 13. On an empty table COALESCE yields 0, so
                        // the first group gets 1.
                        await using NpgsqlCommand next = cn.CreateCommand(); next.Transaction = tx; next.CommandText = "SELECT COALESCE(MAX(AD_NO),0)+1 FROM AD_FORM"; object? v = await next.ExecuteScalarAsync(ct); gid = Convert.ToInt64(v);
                        await using NpgsqlCommand ins = cn.CreateCommand(); ins.Transaction = tx; ins.CommandText = "INSERT INTO AD_FORM(AD_NO,AD_NAME,AD_NAME_E) VALUES(:A,:N,:E)";
                        ins.Parameters.Add("A", NpgsqlTypes.NpgsqlDbType.Bigint).Value = gid; ins.Parameters.Add("N", NpgsqlTypes.NpgsqlDbType.Varchar).Value = group.Title; ins.Parameters.Add("E", NpgsqlTypes.NpgsqlDbType.Varchar).Value = group.English; await ins.ExecuteNonQueryAsync(ct);
                    }
                    else
                    {
                        // The scalar is parsed through its string form, so any numeric column type
                        // converts to long.
                        gid = Convert.ToInt64(groupValue.ToString());
                    }
                }

                // The index sets the display order. Within a group, the first screen gets W_NO 1,
                // the seventh gets 7, and so on.
                for (int index = 0; index < group.Screens.Count; index++)
                {
                    Screen screen = group.Screens[index];
                    long wid;
                    await using (NpgsqlCommand find = cn.CreateCommand())
                    {
                        find.Transaction = tx;
                        // Windows are matched case-insensitively on the English form key, so an
                        // existing row with different casing is reused instead of duplicated.
                        find.CommandText = "SELECT MIN(WIN_NO) FROM APP_WINDOW WHERE UPPER(W_NAMEE)=UPPER(:F)";
                        find.Parameters.Add("F", NpgsqlTypes.NpgsqlDbType.Varchar).Value = screen.Form;
                        object? windowValue = await find.ExecuteScalarAsync(ct);
                        if (windowValue is null || windowValue == DBNull.Value)
                        {
                            await using NpgsqlCommand next = cn.CreateCommand(); next.Transaction = tx; next.CommandText = "SELECT COALESCE(MAX(WIN_NO),0)+1 FROM APP_WINDOW"; object? v = await next.ExecuteScalarAsync(ct); wid = Convert.ToInt64(v);
                            await using NpgsqlCommand ins = cn.CreateCommand(); ins.Transaction = tx; ins.CommandText = "INSERT INTO APP_WINDOW(WIN_NO,AD_NO,W_NO,W_NAMEA,W_NAMEE) VALUES(:W,:A,:O,:N,:F)";
                            // A new window stores both the Arabic title and the form key under the
                            // group found above.
                            ins.Parameters.Add("W", NpgsqlTypes.NpgsqlDbType.Bigint).Value = wid; ins.Parameters.Add("A", NpgsqlTypes.NpgsqlDbType.Bigint).Value = gid; ins.Parameters.Add("O", NpgsqlTypes.NpgsqlDbType.Integer).Value = index + 1; ins.Parameters.Add("N", NpgsqlTypes.NpgsqlDbType.Varchar).Value = screen.Title; ins.Parameters.Add("F", NpgsqlTypes.NpgsqlDbType.Varchar).Value = screen.Form; await ins.ExecuteNonQueryAsync(ct);
                        }
                        else
                        {
                            // For an existing window, the group, order and Arabic title are
                            // rewritten on every run. W_NAMEE keeps its stored casing.
                            wid = Convert.ToInt64(windowValue.ToString());
                            await using NpgsqlCommand upd = cn.CreateCommand(); upd.Transaction = tx;
                            upd.CommandText = "UPDATE APP_WINDOW SET AD_NO=:A,W_NO=:O,W_NAMEA=:N WHERE WIN_NO=:W";
                            upd.Parameters.Add("A", NpgsqlTypes.NpgsqlDbType.Bigint).Value = gid; upd.Parameters.Add("O", NpgsqlTypes.NpgsqlDbType.Integer).Value = index + 1; upd.Parameters.Add("N", NpgsqlTypes.NpgsqlDbType.Varchar).Value = screen.Title; upd.Parameters.Add("W", NpgsqlTypes.NpgsqlDbType.Bigint).Value = wid; await upd.ExecuteNonQueryAsync(ct);
                        }
                    }

                    await using NpgsqlCommand grant = cn.CreateCommand(); grant.Transaction = tx;
                    // The grant sets view and query to 1, and insert and delete to 0. Update is 1
                    // only for screens created with Update true, such as transfer_exceptions. The
                    // NOT EXISTS clause makes reruns add only users who are missing, so existing
                    // grant rows are never changed. Soft-deleted users (US_DELETE = 1) are
                    // skipped. For a ManagersOnly group, only users with MANAGER or STATE_JARD set
                    // to 1 are included. That filter is spliced into the SQL text from a fixed
                    // literal, not from input.
                    grant.CommandText = $@"INSERT INTO PR_USERS(US_NO,AD_NO,WIN_NO,W_VIEW,W_QUERY,W_INSERT,W_UPDATE,W_DELETE)
SELECT U.US_NO,:A,:W,1,1,0,:E,0 FROM USERS U
 WHERE COALESCE(U.US_DELETE,0)=0
   AND {(group.ManagersOnly ? "(COALESCE(U.MANAGER,0)=1 OR COALESCE(U.STATE_JARD,0)=1)" : "1=1")}
   AND NOT EXISTS(SELECT 1 FROM PR_USERS P WHERE P.US_NO=U.US_NO AND P.AD_NO=:A AND P.WIN_NO=:W)";
                    grant.Parameters.Add("A", NpgsqlTypes.NpgsqlDbType.Bigint).Value = gid; grant.Parameters.Add("W", NpgsqlTypes.NpgsqlDbType.Bigint).Value = wid; grant.Parameters.Add("E", NpgsqlTypes.NpgsqlDbType.Integer).Value = screen.Update ? 1 : 0; await grant.ExecuteNonQueryAsync(ct);
                }
            }
            // The form keys are gathered from all three groups, not just from the database.
            string[] allForms = Groups.SelectMany(group => group.Screens).Select(screen => screen.Form).ToArray();
            // Matching is case-insensitive. Of the listed forms, only the four in
            // VisibleControlForms survive. Every other form, including ones inserted moments
            // earlier in this transaction, ends up with no window and no grants after commit.
            string[] removedForms = allForms.Except(VisibleControlForms, StringComparer.OrdinalIgnoreCase).ToArray();
            foreach (string form in removedForms)
            {
                await using NpgsqlCommand revoke = cn.CreateCommand(); revoke.Transaction = tx;
                // Grants are removed before the window rows. The subquery finds the windows by
                // form key, so it must run while those rows still exist.
                revoke.CommandText = "DELETE FROM PR_USERS WHERE WIN_NO IN(SELECT WIN_NO FROM APP_WINDOW WHERE UPPER(W_NAMEE)=UPPER(:F))";
                revoke.Parameters.Add("F", NpgsqlTypes.NpgsqlDbType.Varchar).Value = form; await revoke.ExecuteNonQueryAsync(ct);
                await using NpgsqlCommand remove = cn.CreateCommand(); remove.Transaction = tx;
                // Only window rows are removed. The AD_FORM group rows created above remain even
                // when none of their windows are left.
                remove.CommandText = "DELETE FROM APP_WINDOW WHERE UPPER(W_NAMEE)=UPPER(:F)";
                remove.Parameters.Add("F", NpgsqlTypes.NpgsqlDbType.Varchar).Value = form; await remove.ExecuteNonQueryAsync(ct);
            }
            // The commit honours the token. If cancellation arrives before the commit, the catch
            // below rolls everything back.
            await tx.CommitAsync(ct);
        }
        catch { await tx.RollbackAsync(ct); throw; }
    }

    /// <summary>
    /// This list decides which forms stay in the menu. Adding a form here keeps its window and
    /// grants on the next run.
    /// </summary>
    private static readonly string[] VisibleControlForms = ["inventory_control_dashboard","reorder_alerts","sales_rep_dashboard","control_alert_center"];
    /// <summary>
    /// Each group is given as: Arabic title, English name, managers-only flag, and its screens in
    /// display order. Each screen is given as: Arabic title, form key, and an optional update-right
    /// flag.
    /// </summary>
    private static readonly Group[] Groups =
    [
        new("رقابة المخزون","Inventory Control",false,[new("لوحة رقابة المخزون","inventory_control_dashboard"),new("تغطية المخزون واقتراح التوريد","inventory_coverage"),new("اقتراح الشراء الذكي","reorder_alerts"),new("الأصناف الراكدة","stagnant_inventory"),new("الأصناف المتوقع نفادها","stockout_forecast"),new("فروقات الجرد المخزني","stock_count_variance"),new("التحويلات غير المكتملة","transfer_exceptions",true),new("الأصناف القريبة من الانتهاء","expiry_monitor"),new("الحركات المخزنية غير الطبيعية","inventory_anomalies"),new("تحليل تكلفة المخزون","inventory_cost_analysis")]),
        new("رقابة المبيعات والمناديب","Sales and Representatives Control",false,[new("لوحة أداء المناديب","sales_rep_dashboard"),new("خطة متابعة العملاء","customer_followup_plan",true),new("العملاء المتوقفون عن الشراء","inactive_customers"),new("العملاء غير المزورين","unvisited_customers"),new("الأصناف المتوقفة لدى العملاء","customer_stopped_items"),new("متابعة الديون والتحصيل","collection_followup"),new("أعمار الديون","debt_aging_monitor"),new("الحجوزات غير المحولة لمبيعات","reservation_followup"),new("عروض الأسعار غير المحولة","quotation_followup"),new("المرتجعات والخصومات","returns_discount_monitor"),new("المبيعات منخفضة الربح","low_margin_sales"),new("إدارة أهداف المناديب","sales_rep_targets",true)]),
        new("الرقابة والتدقيق","Control and Audit",true,[new("مركز التنبيهات الرقابية","control_alert_center",true),new("العمليات المعدلة والمحذوفة","operation_audit"),new("البيع بالسالب والاستثناءات","negative_stock_audit"),new("تعديل الأسعار والمكاسرة","price_change_audit"),new("المبيعات تحت التكلفة","below_cost_sales"),new("تجاوز الحد الائتماني","credit_limit_exceptions"),new("القيود أو العمليات غير المكتملة","unposted_operations"),new("سجل دخول المستخدمين","user_session_audit")])
    ];
    /// <summary>
    /// Update defaults to false, so a screen grants update rights only when the flag is passed as
    /// true.
    /// </summary>
    private sealed record Screen(string Title,string Form,bool Update=false);
    /// <summary>
    /// ManagersOnly only narrows which users get new grants. It does not remove grants that already
    /// exist.
    /// </summary>
    private sealed record Group(string Title,string English,bool ManagersOnly,IReadOnlyList<Screen> Screens);
}
