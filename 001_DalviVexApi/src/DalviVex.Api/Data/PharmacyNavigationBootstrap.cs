/*
 * Runs once as a hosted background task that ensures one Pharmacy module row, four page rows under
 * it and manager permissions for each page exist. All of this happens in one PostgreSQL
 * transaction, so every lookup, insert and permission grant either commits together or not at all.
 * Each row is found first and inserted only when missing, with new keys taken as MAX+1 under a
 * table lock.
 */
using Npgsql;

namespace DalviVex.Api.Data;

/// <summary>
/// Registers pharmacy RSD pages in AD_FORM, APP_WINDOW and PR_USERS so they appear
/// in the STand menu and are accessible to managers. Idempotent — safe to run on every startup.
///
/// If any step fails the bootstrap logs a warning and lets the rest of the app start.
/// The service is idempotent, so a later run will succeed once the underlying issue is fixed.
/// </summary>
public sealed class PharmacyNavigationBootstrap : BackgroundService
{
    private readonly IConfiguration _configuration;
    private readonly ILogger<PharmacyNavigationBootstrap> _logger;

    public PharmacyNavigationBootstrap(IConfiguration configuration, ILogger<PharmacyNavigationBootstrap> logger)
    {
        _configuration = configuration;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Yield so the bootstrap doesn't block the initial host startup
        await Task.Yield();

        try
        {
            await using var con = new NpgsqlConnection(_configuration["PostgreSQL:ConnectionString"]!);
            await con.OpenAsync(ct);
            await using var tx = await con.BeginTransactionAsync(ct);
            // EXCLUSIVE mode conflicts with the row locks that inserts take, so no other writer
            // can add rows to these tables until commit. This keeps the MAX+1 keys computed below
            // unique. PR_USERS is not locked.
            await using (var lockMenus = new NpgsqlCommand("LOCK TABLE AD_FORM, APP_WINDOW IN EXCLUSIVE MODE", con, tx)) await lockMenus.ExecuteNonQueryAsync(ct);

            long adNo;
            await using (var cmd = con.CreateCommand())
            {
                cmd.Transaction = tx;
                // The module is matched by its English name. If several rows share that name,
                // LIMIT 1 returns an arbitrary one.
                cmd.CommandText = "SELECT AD_NO FROM AD_FORM WHERE AD_NAME_E='Pharmacy' LIMIT 1";
                var scalar = await cmd.ExecuteScalarAsync(ct);
                if (scalar is null)
                {
                    // The new key is one past the current maximum, and COALESCE makes the first
                    // row in an empty table get 1.
                    cmd.CommandText = "INSERT INTO AD_FORM(AD_NO,AD_NAME,AD_NAME_E) VALUES((SELECT COALESCE(MAX(AD_NO),0)+1 FROM AD_FORM),'الصيدليات','Pharmacy') RETURNING AD_NO";
                    adNo = Convert.ToInt64(await cmd.ExecuteScalarAsync(ct));
                }
                else adNo = Convert.ToInt64(scalar);
            }

            var pages = new[]
            {
                ("بيانات أدوية رصد","pharmacy_items"),
                ("استلام العبوات الدوائية","pharmacy_packages"),
                ("متابعة عمليات رصد","pharmacy_rsd_monitor"),
                ("إعدادات رصد","pharmacy_rsd_settings")
            };

            for (var i = 0; i < pages.Length; i++)
            {
                long winNo;
                await using (var cmd = con.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // Only the stored name is lowercased, so the value bound to F must already be
                    // lowercase, as every page key here is.
                    cmd.CommandText = "SELECT WIN_NO FROM APP_WINDOW WHERE LOWER(W_NAMEE)=:F LIMIT 1";
                    cmd.Parameters.Add("F", NpgsqlTypes.NpgsqlDbType.Text).Value = pages[i].Item2;

                    var scalar = await cmd.ExecuteScalarAsync(ct);
                    if (scalar is null)
                    {
                        // Parameter F from the lookup stays bound and is reused for W_NAMEE. W_NO
                        // is the page's 1-based position, so pharmacy_packages gets 2.
                        cmd.CommandText = "INSERT INTO APP_WINDOW(WIN_NO,AD_NO,W_NO,W_NAMEA,W_NAMEE) VALUES((SELECT COALESCE(MAX(WIN_NO),0)+1 FROM APP_WINDOW),:A,:O,:N,:F) RETURNING WIN_NO";
                        cmd.Parameters.Add("A", NpgsqlTypes.NpgsqlDbType.Bigint).Value = adNo;
                        cmd.Parameters.Add("O", NpgsqlTypes.NpgsqlDbType.Integer).Value = i + 1;
                        cmd.Parameters.Add("N", NpgsqlTypes.NpgsqlDbType.Text).Value = pages[i].Item1;
                        winNo = Convert.ToInt64(await cmd.ExecuteScalarAsync(ct));
                    }
                    else winNo = Convert.ToInt64(scalar);
                }

                // Because this is declared inside the loop, the command is disposed at the end of
                // each iteration.
                await using var cmd2 = con.CreateCommand();
                cmd2.Transaction = tx;
                // Every non-deleted manager gets view, query, insert and update rights but not
                // delete. A NULL in MANAGER or US_DELETE counts as 0. NOT EXISTS skips any user
                // who already has a row for this window, so existing rights stay unchanged and
                // reruns add nothing.
                cmd2.CommandText = @"INSERT INTO PR_USERS(US_NO,AD_NO,WIN_NO,W_VIEW,W_QUERY,W_INSERT,W_UPDATE,W_DELETE)
SELECT U.US_NO,:A,:W,1,1,1,1,0 FROM USERS U
 WHERE COALESCE(U.MANAGER,0)=1 AND COALESCE(U.US_DELETE,0)=0
   AND NOT EXISTS(SELECT 1 FROM PR_USERS P WHERE P.US_NO=U.US_NO AND P.WIN_NO=:W)";
                cmd2.Parameters.Add("A", NpgsqlTypes.NpgsqlDbType.Bigint).Value = adNo;
                cmd2.Parameters.Add("W", NpgsqlTypes.NpgsqlDbType.Bigint).Value = winNo;
                await cmd2.ExecuteNonQueryAsync(ct);
            }
            // If any earlier step throws, this commit is never reached. Disposing the transaction
            // then rolls everything back and releases the table lock.
            await tx.CommitAsync(ct);
        }
        catch (Exception ex)
        {
            // Cancellation of ct during shutdown also lands here, because
            // OperationCanceledException derives from Exception, and is logged as a warning.
            _logger.LogWarning(ex, "Pharmacy navigation bootstrap deferred");
        }
    }
}
