/*
 * Resolves the gateway's connection string from configuration and serves two read-only queries:
 * items a form may pick from, and a ZATCA invoice monitor. Each opens its own connection and
 * checks form query permission before reading.
 */
using System.Globalization;
using System.Data;
using System.Data.Common;
using DalviVex.Api.Contracts;
using Npgsql;
using NpgsqlTypes;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway(IConfiguration configuration) : IOracleSalesGateway
{
    /// <summary>
    /// The first non-null source wins: the Database:OracleConnectionString key, then the "Oracle"
    /// connection string, then "Postgres". If none is set, construction throws. Every partial part
    /// of the gateway connects with this value.
    /// </summary>
    private readonly string _connectionString =
        configuration["Database:OracleConnectionString"]
        ?? configuration.GetConnectionString("Oracle")
        ?? configuration.GetConnectionString("Postgres")
        ?? throw new InvalidOperationException("Database:OracleConnectionString is not configured.");

    public async Task<SelectableItem[]> GetSelectableItemsAsync(long userNo, string form, string forceType, CancellationToken ct)
    {
        await using var connection = new NpgsqlConnection(_connectionString);
        await connection.OpenAsync(ct);
        // tanabih_exchange is checked against the return_to_tanabih form; every other form is
        // checked against transfer_tanabih.
        await RequireFormPermissionAsync(connection, userNo, form == "tanabih_exchange" ? "return_to_tanabih" : "transfer_tanabih", "query", ct);
        await using var command = connection.CreateCommand();
        // Filters on non-deleted materials and returns at most 500, ordered by name.
        // @manufacturing must appear in a list built by splitting manufacturing_companies on '-'
        // (falling back to manuf_no), plus company_no and agent_no when nonzero, with nulls
        // removed.
        command.CommandText = """
SELECT m.it_no,COALESCE(m.it_name,''),COALESCE(m.na_wa,'ش'),
       COALESCE(b.ket,'')||case when coalesce(m.barcode,'')<>'' then ' (' ||m.barcode||')' else '' end
FROM pritezo.material m
LEFT JOIN pritezo.brand b ON b.ba_no=m.ba_no
WHERE m.f_delete=1 AND (@force='' OR m.it_no::text=@force)
AND (@type<>'tobacco' OR COALESCE(m.material_type,'')='tobacco')
AND (@manufacturing='' OR @manufacturing = ANY(array_remove(array_append(
    array_append(string_to_array(COALESCE(m.manufacturing_companies,m.manuf_no::text,''),'-'),
      CASE WHEN COALESCE(m.company_no,0)<>0 THEN m.company_no::text END),
      CASE WHEN COALESCE(m.agent_no,0)<>0 THEN m.agent_no::text END),NULL)))
ORDER BY m.it_name LIMIT 500
""";
        // An empty string switches each filter off. force matches it_no to the form value only
        // when forceType is "ITEM"; tobacco_request limits results to tobacco; tanabih_exchange
        // requires "2" in the manufacturing list.
        command.Parameters.AddWithValue("force", forceType == "ITEM" ? form : "");
        command.Parameters.AddWithValue("type", form == "tobacco_request" ? "tobacco" : "");
        command.Parameters.AddWithValue("manufacturing", form == "tanabih_exchange" ? "2" : "");
        var result = new List<SelectableItem>();
        await using var rd = await command.ExecuteReaderAsync(ct);
        while (await rd.ReadAsync(ct))
            result.Add(new(Convert.ToInt64(rd.GetValue(0).ToString(), CultureInfo.InvariantCulture), rd.GetString(1), rd.GetString(2),
                Convert.ToDecimal(rd.GetValue(3), CultureInfo.InvariantCulture), rd.GetString(4)));
        return result.ToArray();
    }
    public async Task<ZatcaInvoiceMonitorResponse> GetZatcaInvoiceMonitorAsync(long userNo, DateTime? from,
        DateTime? to, long? invoiceNo, string? status, CancellationToken ct)
    {
        await using var connection = new NpgsqlConnection(_connectionString);
        await connection.OpenAsync(ct);
        await RequireFormPermissionAsync(connection, userNo, "zatca_send", "query", ct);
        // The settings supply the Enabled and PosSimulation flags returned with the monitor.
        var settings = await ReadSendingSettingsAsync(connection, ct);
        var stats = new List<DalviVex.Api.Contracts.ZatcaStateStat>();
        await using var statsCommand = connection.CreateCommand();
        // One row per send_state, with null counted as 0. Each row gives the total, the posted
        // count, the count neither posted nor in state 2, and the count with an error count or
        // error code.
        statsCommand.CommandText =
            """
            SELECT COALESCE(send_state,0),COUNT(*)::int,COUNT(*) FILTER (WHERE COALESCE(posted,0)=1)::int,
              COUNT(*) FILTER (WHERE COALESCE(posted,0)=0 AND COALESCE(send_state,0)<>2)::int,
              COUNT(*) FILTER (WHERE COALESCE(error_count,0)>0 OR COALESCE(last_error_code,'')<>'')::int
              FROM pritezo.fwatir_sale WHERE COALESCE(f_delete,1)=1 GROUP BY COALESCE(send_state,0)
            """;
        await using (var reader = await statsCommand.ExecuteReaderAsync(ct))
        {
            while (await reader.ReadAsync(ct))
            {
                stats.Add(new ZatcaStateStat(GetInt32Value(reader, 0), GetInt32Value(reader, 1),
                    GetInt32Value(reader, 2), GetInt32Value(reader, 3), GetInt32Value(reader, 4)));
            }
        }

        var rows = new List<ZatcaInvoiceMonitorRow>();
        await using var rowsCommand = connection.CreateCommand();
        // status '' returns every row. 'accepted' means state 2; 'sent' means posted and not state
        // 2; 'not_sent' means unposted and not state 2; 'error' matches any error count or code.
        // Any other value matches nothing.
        rowsCommand.CommandText =
            """
            SELECT fs_no,COALESCE(p_no,''),fs_date,COALESCE(cust_name,''),
                COALESCE(send_state,0),COALESCE(posted,0)=1,COALESCE(error_count,0),
                COALESCE(last_error_code,''),COALESCE(last_error_message,'')
             FROM pritezo.fwatir_sale WHERE COALESCE(f_delete,1)=1
               AND (@from IS NULL OR fs_date >= @from)
               AND (@to IS NULL OR fs_date < @to)
               AND (@invoice_no IS NULL OR fs_no = @invoice_no)
               AND (@status = '' OR
                 (@status = 'accepted' AND COALESCE(send_state,0)=2) OR
                 (@status = 'sent' AND COALESCE(posted,0)=1 AND COALESCE(send_state,0)<>2) OR
                 (@status = 'not_sent' AND COALESCE(posted,0)=0 AND COALESCE(send_state,0)<>2) OR
                 (@status = 'error' AND (COALESCE(error_count,0)>0 OR COALESCE(last_error_code,'')<>'')))
             ORDER BY fs_date DESC, fs_no DESC LIMIT 1000
            """;
        rowsCommand.Parameters.AddWithValue("from", from is null
            ? DBNull.Value : from.Value.Date);
        // Both bounds drop their time part and the upper bound moves to the next midnight, so the
        // end day is included whole; from and to on the same day cover exactly that day.
        rowsCommand.Parameters.AddWithValue("to", to is null
            ? DBNull.Value : to.Value.Date.AddDays(1));
        rowsCommand.Parameters.AddWithValue("invoice_no", invoiceNo is null
            ? DBNull.Value : invoiceNo.Value);
        rowsCommand.Parameters.AddWithValue("status", status ?? "");
        await using (var reader = await rowsCommand.ExecuteReaderAsync(ct))
        {
            while (await reader.ReadAsync(ct))
                rows.Add(new ZatcaInvoiceMonitorRow(
                    GetInt64Value(reader, 0), GetStringValue(reader, 1), GetDateTimeValue(reader, 2),
                    GetStringValue(reader, 3), GetInt32Value(reader, 4), GetBooleanValue(reader, 5),
                    GetInt32Value(reader, 6), GetStringValue(reader, 7), GetStringValue(reader, 8)));
        }

        // The timestamp is taken at response time, after both queries have run.
        return new ZatcaInvoiceMonitorResponse(DateTime.UtcNow, settings.Enabled,
            settings.PosSimulation, stats.ToArray(), rows.ToArray());
    }
}
