/*
 * On host start, this runs once as a background service and recomputes each item's average cost
 * from sale-document lines with operation types 5 to 8. It writes the result into both cost
 * columns of ITEMS. Any exception is logged as a warning instead of stopping the host.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace DalviVex.Api.Data;

public sealed class PurchaseCostBootstrap : BackgroundService
{
    private readonly IConfiguration _configuration;
    private readonly ILogger<PurchaseCostBootstrap> _logger;

    public PurchaseCostBootstrap(
        IConfiguration configuration,
        ILogger<PurchaseCostBootstrap> logger)
    {
        _configuration = configuration;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        try
        {
            await using var conn = new Npgsql.NpgsqlConnection(
                _configuration["PostgreSQL:ConnectionString"]);
            await conn.OpenAsync(ct);
            await using var cmd = conn.CreateCommand();
            // Types 5 and 6 add to quantity and value, while 7 and 8 subtract. A null F_DELETE
            // counts as 1. Items whose net quantity is not positive are skipped, which avoids
            // division by zero. For example, +10 at 2 and −4 at 2 give 12 / 6 = 2.0000.
            cmd.CommandText = """
                UPDATE ITEMS I SET T_COST=X.AVG_COST,T_COST1=X.AVG_COST
                FROM (
                  SELECT IT_NO,
                         ROUND(COST_VALUE / COST_QUANTITY, 4) AVG_COST
                    FROM (
                      SELECT D.IT_NO,
                             SUM(CASE WHEN F.TYPE_OP IN(5,6) THEN 1 ELSE -1 END
                                 * COALESCE(D.TOTAL,0)
                                 * COALESCE(D.T_COST,COALESCE(D.P_COST,0))) COST_VALUE,
                             SUM(CASE WHEN F.TYPE_OP IN(5,6) THEN 1 ELSE -1 END
                                 * COALESCE(D.TOTAL,0)) COST_QUANTITY
                        FROM FWATIR_SALE F
                        JOIN TAFASIL_SALE D ON D.FS_NO=F.FS_NO
                       WHERE F.TYPE_OP IN(5,6,7,8)
                         AND COALESCE(F.F_DELETE,1)=1
                         AND F.BOXIN IS NULL
                       GROUP BY D.IT_NO
                    ) C
                   WHERE COST_QUANTITY > 0
                ) X
                WHERE X.IT_NO=I.IT_NO
                """;
            // The count is the number of ITEMS rows updated.
            var count = await cmd.ExecuteNonQueryAsync(ct);
            _logger.LogInformation("Item average costs refreshed from active purchases (including pending): {Count}", count);
        }
        catch (Exception ex)
        {
            // Cancellation during shutdown also lands here.
            _logger.LogWarning(ex, "Purchase cost bootstrap deferred");
        }
    }
}
