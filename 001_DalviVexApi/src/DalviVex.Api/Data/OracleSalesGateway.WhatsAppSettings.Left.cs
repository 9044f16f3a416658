/*
 * Saves the WhatsApp and site settings into the single settings row, writing only the columns that
 * the current schema's settings table actually has. It then returns the settings as
 * GetWhatsAppSettingsAsync reads them back. The column list from information_schema comes first
 * and decides which request properties become parameters of the one UPDATE.
 */
using Npgsql;
using NpgsqlTypes;
using DalviVex.Api.Contracts;
using DalviVex.Api.Services;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway
{
    public async Task<WhatsAppSettings> SaveWhatsAppSettingsAsync(WhatsAppSettingsSaveRequest request, CancellationToken ct)
    {
        await using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync(ct);
        await using var cmd = conn.CreateCommand();
        // Both sides of the table-name test are lower case, so the lookup matches however the
        // table name's case is stored.
        cmd.CommandText = "SELECT column_name FROM information_schema.columns WHERE table_schema=current_schema() AND lower(table_name)=:T";
        cmd.Parameters.Add("T", NpgsqlDbType.Text).Value = OracleSchemaHelpers.WhatsAppSettingsTable.ToLowerInvariant();
        var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        await using (var reader = await cmd.ExecuteReaderAsync(ct))
        {
            while (await reader.ReadAsync(ct)) { columns.Add(reader.GetString(0)); }
        }
        // Maps each request property name to its column. Each key must be the exact property name,
        // because the value is fetched by reflection under that name.
        var available = new Dictionary<string, string> { { nameof(request.HostLanLookupEnabled), OracleSchemaHelpers.LanLookupEnabledColumn }, { nameof(request.SiteLiveLookupUrl), OracleSchemaHelpers.LiveLookupUrlColumn }, { nameof(request.LanLookupIps), OracleSchemaHelpers.LanLookupIpsColumn }, { nameof(request.LanLookupPort), OracleSchemaHelpers.LanLookupPortColumn }, { nameof(request.LanLookupSecret), OracleSchemaHelpers.LanLookupSecretColumn }, { nameof(request.PrimaryAppId), OracleSchemaHelpers.LocalNodeIdColumn }, { nameof(request.PrimaryAppLabel), OracleSchemaHelpers.LocalNodeLabelColumn }, { nameof(request.QuranProvider), OracleSchemaHelpers.QuranProviderColumn }, { nameof(request.QuranReaderId), OracleSchemaHelpers.QuranReaderIdColumn }, { nameof(request.TajweedReaderId), OracleSchemaHelpers.TajweedReaderIdColumn }, { nameof(request.HijriDateLanguage), OracleSchemaHelpers.HijriDateLanguageColumn }, { nameof(request.LogoAssetPath), OracleSchemaHelpers.LogoPathColumn }, { nameof(request.AboutImageAssetPath), OracleSchemaHelpers.AboutImagePathColumn }, { nameof(request.NodeWhatsAppNumber), OracleSchemaHelpers.NodeWhatsAppNumberColumn } };
        var assignments = new List<string>();
        // Parameters are numbered only for columns that exist, so the names run P0, P1, ...
        // without gaps: if the port column is absent, the secret column takes the next number.
        // bool values bind as Boolean, int values as Integer, everything else as Text, and null as
        // SQL NULL. Only the row whose branch column is TRUE and whose key column equals the row
        // key is updated.
        await using (var write = conn.CreateCommand()) { int index = 0; foreach (var pair in available) { if (!columns.Contains(pair.Value)) continue; var name = "P" + index++; assignments.Add($"\"{pair.Value}\"=:{name}"); var value = request.GetType().GetProperty(pair.Key)?.GetValue(request); var param = write.Parameters.Add(name, value is bool ? NpgsqlDbType.Boolean : value is int ? NpgsqlDbType.Integer : NpgsqlDbType.Text); param.Value = value ?? DBNull.Value; } write.CommandText = $"UPDATE \"{OracleSchemaHelpers.WhatsAppSettingsTable}\" SET {string.Join(",", assignments)} WHERE \"{OracleSchemaHelpers.WhatsAppSettingsBranchColumn}\"=TRUE AND \"{OracleSchemaHelpers.WhatsAppSettingsKeyColumn}\"=:K"; write.Parameters.Add("K", NpgsqlDbType.Text).Value = OracleSchemaHelpers.WhatsAppSettingsRowKey; await write.ExecuteNonQueryAsync(ct); }
        // Returning the re-read settings shows what the database holds, including values for
        // columns this request could not write.
        return await GetWhatsAppSettingsAsync(ct);
    }
}
