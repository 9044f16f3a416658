/*
 * Runs once as a hosted background task: it opens a PostgreSQL connection from configuration and,
 * inside one transaction, locks the menu tables. It then finds or creates the form row by its
 * Arabic name, and finds or creates each of four window rows by code. Each window then gets access
 * rows for manager users. Any failure is logged and leaves nothing committed.
 */
using Npgsql;

namespace DalviVex.Api.Data;

/// <summary>
/// Ensures the Women Salon menu, its windows and the managers' permissions on them exist in the attached database.
/// </summary>
public sealed class SalonNavigationBootstrap : BackgroundService
{
    private readonly IConfiguration configuration;
    private readonly ILogger<SalonNavigationBootstrap> logger;

    public SalonNavigationBootstrap(IConfiguration cfg, ILogger<SalonNavigationBootstrap> log)
    {
        configuration = cfg;
        logger = log;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Yielding first lets ExecuteAsync hand control back to the host, so application startup
        // does not wait on the database work below.
        await Task.Yield();
        try
        {
            await using var connection = new NpgsqlConnection(configuration["PostgreSQL:ConnectionString"]);
            await connection.OpenAsync(ct);
            await using var tx = connection.BeginTransaction();
            // The exclusive lock stops two concurrent runs from both reading the same MAX+1 and
            // inserting duplicate numbers; it is held until the transaction ends.
            await using (var lockMenus = new NpgsqlCommand("LOCK TABLE AD_FORM, APP_WINDOW IN EXCLUSIVE MODE", connection, tx)) await lockMenus.ExecuteNonQueryAsync(ct);

            await using var formLookup = connection.CreateCommand();
            formLookup.Transaction = tx;
            // MIN picks the lowest number if the name is duplicated; with no matching row the
            // aggregate returns NULL, which arrives as DBNull.
            formLookup.CommandText = "SELECT MIN(AD_NO) FROM AD_FORM WHERE AD_NAME='المشغل النسائي'";
            var existingForm = await formLookup.ExecuteScalarAsync(ct);
            long formNo;
            if (existingForm is null or DBNull)
            {
                await using var nextForm = connection.CreateCommand();
                nextForm.Transaction = tx;
                // New numbers are max plus one, for example 7 becomes 8, and an empty table yields
                // 1 through COALESCE.
                nextForm.CommandText = "SELECT COALESCE(MAX(AD_NO),0)+1 FROM AD_FORM";
                var nextFormNo = await nextForm.ExecuteScalarAsync(ct);
                formNo = Convert.ToInt64(nextFormNo);
                await using var insertForm = connection.CreateCommand();
                insertForm.Transaction = tx;
                insertForm.CommandText =
                    "INSERT INTO AD_FORM(AD_NO,AD_NAME,AD_NAME_E) VALUES(:A,'المشغل النسائي','Women Salon')";
                insertForm.Parameters.Add("A", NpgsqlTypes.NpgsqlDbType.Bigint).Value = formNo;
                await insertForm.ExecuteNonQueryAsync(ct);
            }
            else
            {
                formNo = Convert.ToInt64(existingForm);
            }

            var windows = new (string ArabicName, string Code)[]
            {
                ("مبيعات المشغل", "fwatir_sale_salon"),
                ("مقدمات الخدمة", "salon_technicians"),
                ("مهام الخدمات", "salon_tasks"),
                ("تقارير الفنيات", "salon_reports")
            };
            // The array index sets each window's display order, W_NO = i + 1, so the four windows
            // get 1 to 4 as listed.
            for (var i = 0; i < windows.Length; i++)
            {
                await using var windowLookup = connection.CreateCommand();
                windowLookup.Transaction = tx;
                // Only the stored side is lowercased, so the codes in the array must stay
                // lowercase to match; an existing row is reused as found and never updated.
                windowLookup.CommandText = "SELECT MIN(WIN_NO) FROM APP_WINDOW WHERE LOWER(W_NAMEE)=:F";
                windowLookup.Parameters.Add("F", NpgsqlTypes.NpgsqlDbType.Varchar).Value = windows[i].Code;
                var existingWindow = await windowLookup.ExecuteScalarAsync(ct);
                long windowNo;
                if (existingWindow is null or DBNull)
                {
                    await using var nextWindow = connection.CreateCommand();
                    nextWindow.Transaction = tx;
                    nextWindow.CommandText = "SELECT COALESCE(MAX(WIN_NO),0)+1 FROM APP_WINDOW";
                    var nextWindowNo = await nextWindow.ExecuteScalarAsync(ct);
                    windowNo = Convert.ToInt64(nextWindowNo);
                    await using var insertWindow = connection.CreateCommand();
                    insertWindow.Transaction = tx;
                    insertWindow.CommandText =
                        "INSERT INTO APP_WINDOW(WIN_NO,AD_NO,W_NO,W_NAMEA,W_NAMEE) VALUES(:W,:A,:O,:N,:F)";
                    insertWindow.Parameters.Add("W", NpgsqlTypes.NpgsqlDbType.Bigint).Value = windowNo;
                    insertWindow.Parameters.Add("A", NpgsqlTypes.NpgsqlDbType.Bigint).Value = formNo;
                    insertWindow.Parameters.Add("O", NpgsqlTypes.NpgsqlDbType.Integer).Value = i + 1;
                    insertWindow.Parameters.Add("N", NpgsqlTypes.NpgsqlDbType.Varchar).Value = windows[i].ArabicName;
                    insertWindow.Parameters.Add("F", NpgsqlTypes.NpgsqlDbType.Varchar).Value = windows[i].Code;
                    await insertWindow.ExecuteNonQueryAsync(ct);
                }
                else
                {
                    windowNo = Convert.ToInt64(existingWindow);
                }

                await using var grant = connection.CreateCommand();
                grant.Transaction = tx;
                // Grants view, query, insert and update but not delete, only to users not flagged
                // deleted and flagged manager, with NULL flags read as 0. NOT EXISTS skips users
                // who already have a row, so a rerun only adds newly qualifying managers and never
                // overwrites edited permissions.
                grant.CommandText =
                    "INSERT INTO PR_USERS(US_NO,AD_NO,WIN_NO,W_VIEW,W_QUERY,W_INSERT,W_UPDATE,W_DELETE) " +
                    "SELECT U.US_NO,:A,:W,1,1,1,1,0 FROM USERS U WHERE COALESCE(U.US_DELETE,0)=0 AND COALESCE(U.MANAGER,0)=1 AND NOT EXISTS(SELECT 1 FROM PR_USERS P WHERE P.US_NO=U.US_NO AND P.AD_NO=:A AND P.WIN_NO=:W)";
                grant.Parameters.Add("A", NpgsqlTypes.NpgsqlDbType.Bigint).Value = formNo;
                grant.Parameters.Add("W", NpgsqlTypes.NpgsqlDbType.Bigint).Value = windowNo;
                await grant.ExecuteNonQueryAsync(ct);
            }

            // Commit is reached only if every step succeeded; otherwise disposing the uncommitted
            // transaction rolls it back and releases the locks.
            await tx.CommitAsync(ct);
        }
        catch (Exception ex)
        {
            // Cancellation at shutdown also lands here, and the work is not retried within this
            // run.
            logger.LogWarning(ex, "Salon navigation bootstrap deferred");
        }
    }
}
