/*
 * Gathers the purchase form's setup: USB and URL settings from GetRadiometerStatus, the SCALES_TBL
 * list read here, and the REGIONS_TBL list read through ReadLookupItemsAsync. These come back with
 * the fixed mode "raw" and regions marked available.
 */
using System.Data;
using Npgsql;
using NpgsqlTypes;
using DalviVex.Api.Contracts;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway : IOracleSalesGateway
{
    public async Task<PurchaseSetup> GetPurchaseSetupAsync(long userNo, CancellationToken ct)
    {
        var radiometer = GetRadiometerStatus();
        await using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync(ct);
        await RequireFormPermissionAsync(conn, userNo, "fwatir_mt", "query", ct);
        await using var scales = conn.CreateCommand();
        scales.CommandText = "SELECT TYPE_NO,TYPE_NAME FROM SCALES_TBL ORDER BY TYPE_NAME NULLS LAST,TYPE_NO";
        await using var scaleReader = await scales.ExecuteReaderAsync(ct);
        var scaleItems = new List<MasterLookup>();
        while (await scaleReader.ReadAsync(ct))
            scaleItems.Add(new MasterLookup(Convert.ToInt64(scaleReader.GetValue(0).ToString()), scaleReader.GetValue(1).ToString()));
        // The scales reader is disposed before the regions query because the connection serves one
        // open reader at a time.
        await scaleReader.DisposeAsync();
        var regionItems = await ReadLookupItemsAsync(conn, "SELECT REGN_NO,REGN_NAME FROM REGIONS_TBL ORDER BY REGN_NAME NULLS LAST,REGN_NO", ct);
        var regionsAvailable = true;
        return new PurchaseSetup(radiometer.Usb, radiometer.Url, "raw", scaleItems, regionItems, regionsAvailable);
    }
}
