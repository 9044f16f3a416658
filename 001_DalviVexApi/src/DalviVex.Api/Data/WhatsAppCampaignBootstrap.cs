/*
 * Runs once at host startup as a background task and makes sure a menu group, a WhatsApp-campaign
 * window under it, and user permissions for that window exist in PostgreSQL. All steps share one
 * connection and one transaction. The group is looked up first because the window row needs its
 * number, and the permission insert needs both numbers. Any failure is logged as a warning and not
 * retried.
 */
using Npgsql;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace DalviVex.Api.Data;

public sealed class WhatsAppCampaignBootstrap(IConfiguration cfg, ILogger<WhatsAppCampaignBootstrap> log) : BackgroundService
{
    IConfiguration config = cfg; 
    ILogger<WhatsAppCampaignBootstrap> logger = log; 
    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        try
        {
            await using var cn = new NpgsqlConnection(config["PostgreSQL:ConnectionString"]);
            await cn.OpenAsync(ct);
            await using var tx = cn.BeginTransaction();
            // The exclusive lock makes concurrent runs wait their turn, so two runs cannot both
            // read the same MAX+1 below and insert duplicate numbers. The lock is held until
            // commit or rollback.
            await using (var lockMenus = new NpgsqlCommand("LOCK TABLE AD_FORM, APP_WINDOW IN EXCLUSIVE MODE", cn, tx)) await lockMenus.ExecuteNonQueryAsync(ct);
            await using (var cmd = cn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "SELECT MIN(AD_NO) FROM AD_FORM WHERE AD_NAME='التسويق وخدمة العملاء'";
                var ad = await cmd.ExecuteScalarAsync(ct);
                long adNo;
                // MIN over zero matching rows returns NULL, which arrives as DBNull, so that case
                // means the group is missing.
                if (ad is null || ad == DBNull.Value)
                {
                    await using var idc = cn.CreateCommand();
                    // A new number is the highest existing one plus one: if the highest is 7, the
                    // new row gets 8, and an empty table gives 1.
                    idc.Transaction = tx; idc.CommandText = "SELECT COALESCE(MAX(AD_NO),0)+1 FROM AD_FORM";
                    adNo = Convert.ToInt64(await idc.ExecuteScalarAsync(ct));
                    await using var ins = cn.CreateCommand();
                    ins.Transaction = tx;
                    ins.CommandText = "INSERT INTO AD_FORM(AD_NO,AD_NAME,AD_NAME_E) VALUES(:A,'التسويق وخدمة العملاء','Customer Marketing')";
                    ins.Parameters.Add("A", NpgsqlTypes.NpgsqlDbType.Bigint).Value = adNo;
                    await ins.ExecuteNonQueryAsync(ct);
                }
                else adNo = Convert.ToInt64(ad);
                await using var cmd2 = cn.CreateCommand();
                cmd2.Transaction = tx;
                // UPPER makes the lookup ignore case, so the lowercase name inserted below is
                // found on later runs.
                cmd2.CommandText = "SELECT MIN(WIN_NO) FROM APP_WINDOW WHERE UPPER(W_NAMEE)='WHATSAPP_CAMPAIGN'";
                var win = await cmd2.ExecuteScalarAsync(ct);
                long winNo;
                if (win is null || win == DBNull.Value)
                {
                    await using var idw = cn.CreateCommand();
                    idw.Transaction = tx; idw.CommandText = "SELECT COALESCE(MAX(WIN_NO),0)+1 FROM APP_WINDOW";
                    winNo = Convert.ToInt64(await idw.ExecuteScalarAsync(ct));
                    await using var insw = cn.CreateCommand();
                    insw.Transaction = tx;
                    insw.CommandText = "INSERT INTO APP_WINDOW(WIN_NO,AD_NO,W_NO,W_NAMEA,W_NAMEE) VALUES(:W,:A,1,'حملات ورسائل واتساب','whatsapp_campaign')";
                    insw.Parameters.Add("W", NpgsqlTypes.NpgsqlDbType.Bigint).Value = winNo;
                    insw.Parameters.Add("A", NpgsqlTypes.NpgsqlDbType.Bigint).Value = adNo;
                    await insw.ExecuteNonQueryAsync(ct);
                }
                else winNo = Convert.ToInt64(win);
                await using var perm = cn.CreateCommand();
                perm.Transaction = tx;
                // Grants view, query and insert, but not update or delete, to non-deleted users
                // whose MANAGER or STATE_JARD flag is 1. NOT EXISTS skips users who already have a
                // row, so reruns add nothing twice.
                perm.CommandText = "INSERT INTO PR_USERS(US_NO,AD_NO,WIN_NO,W_VIEW,W_QUERY,W_INSERT,W_UPDATE,W_DELETE) SELECT U.US_NO,:A,:W,1,1,1,0,0 FROM USERS U WHERE COALESCE(U.US_DELETE,0)=0 AND (COALESCE(U.MANAGER,0)=1 OR COALESCE(U.STATE_JARD,0)=1) AND NOT EXISTS(SELECT 1 FROM PR_USERS P WHERE P.US_NO=U.US_NO AND P.AD_NO=:A AND P.WIN_NO=:W)";
                perm.Parameters.Add("A", NpgsqlTypes.NpgsqlDbType.Bigint).Value = adNo;
                perm.Parameters.Add("W", NpgsqlTypes.NpgsqlDbType.Bigint).Value = winNo;
                await perm.ExecuteNonQueryAsync(ct);
            }
            // If anything before this throws, the catch logs it and the uncommitted transaction is
            // rolled back when disposed, so no partial rows remain.
            await tx.CommitAsync(ct);
        }
        catch (Exception ex) { logger.LogWarning(ex, "WhatsApp campaign bootstrap deferred"); }
    }
}
