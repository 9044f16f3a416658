/*
 * Returns an item's stored image bytes with its content type, defaulting the type to image/jpeg
 * when ITEM_IMAGE_TYPE is null, after EnsureItemImageSchemaAsync has run on the same connection.
 */
using Npgsql;
using NpgsqlTypes;
using DalviVex.Api.Contracts;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway : IOracleSalesGateway
{
    public async Task<(byte[] Content, string ContentType)?> GetItemImageAsync(long userNo, long itemNo, CancellationToken ct)
    {
        await using NpgsqlConnection cn = new(_connectionString);
        await cn.OpenAsync(ct);
        await EnsureItemImageSchemaAsync(cn, ct);
        await using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT ITEM_IMAGE,COALESCE(ITEM_IMAGE_TYPE,'image/jpeg') FROM ITEMS WHERE IT_NO=:I";
        cmd.Parameters.Add("I", NpgsqlDbType.Bigint).Value = itemNo;
        await using var dr = await cmd.ExecuteReaderAsync(System.Data.CommandBehavior.SingleRow, ct);
        // Null is returned both when no ITEMS row matches and when its image column is null.
        return await dr.ReadAsync(ct) && !dr.IsDBNull(0) ? ((byte[] Content, string ContentType)?)((byte[])dr.GetValue(0), dr.GetString(1)) : null;
    }
}
