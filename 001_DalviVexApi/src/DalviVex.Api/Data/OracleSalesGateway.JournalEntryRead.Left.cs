/*
 * Reads one journal entry: a header row from ENTRY_MASTER and its lines from COUNTS, with a name
 * taken from COVEN_TYPE. RequireFormPermissionAsync for double_entry runs first. At both levels
 * only rows whose F_DELETE is null or 1 are read, and a missing header yields null. Lines are
 * ordered by COUT_NO.
 */
using System.Data;
using System.Data.Common;
using System.Text;
using System.Text.Json;
using NpgsqlTypes;
using DalviVex.Api.Contracts;

using NpgsqlConnection = Npgsql.NpgsqlConnection;
using NpgsqlCommand    = Npgsql.NpgsqlCommand;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway : IOracleSalesGateway
{
public async Task<JournalEntryDocument?> GetJournalEntryAsync(long userNo, long entryNo, CancellationToken ct)
{
    await using var conn = new NpgsqlConnection(_connectionString);
    await conn.OpenAsync(ct);
    await RequireFormPermissionAsync(conn, userNo, "double_entry", "query", ct);

    // These locals are filled inside the braced block below, so its reader is disposed before the
    // details query runs; an Npgsql connection serves one open reader at a time.
    var headerEntryNo = default(long);
    var perNo = 0L;
    var entryDate = default(DateTime);
    var partyName = string.Empty;
    var note = string.Empty;
    var rasidOk = 0;
    var stateNo = 0;

    /* =====================================================
       Header
       ===================================================== */
    const string headerSql = """
    SELECT
        ENTRY_NO,
        COALESCE(PER_NO,0),
        ENTRY_DATE,
        COALESCE(PARTI_NAME,''),
        COALESCE(NOTE,''),
        RASID_OK,
        COALESCE(STATE_NO,0)
    FROM ENTRY_MASTER
    WHERE ENTRY_NO=:P1 AND COALESCE(F_DELETE,1)=1
    """;

    {
        await using var headerCommand = conn.CreateCommand();
        headerCommand.CommandText = headerSql;

        headerCommand.Parameters.Add("P1", NpgsqlDbType.Bigint).Value = entryNo;
        await using var headerReader = await headerCommand.ExecuteReaderAsync(ct);
        if (!await headerReader.ReadAsync(ct))
            return null;

        headerEntryNo = Convert.ToInt64(headerReader.GetValue(0));
        perNo = Convert.ToInt64(headerReader.GetValue(1));
        entryDate = Convert.ToDateTime(headerReader.GetValue(2));
        partyName = headerReader.GetString(3);
        note = headerReader.GetString(4);

        // RASID_OK is the only header column left nullable, and a null keeps rasidOk at 0.
        if (!await headerReader.IsDBNullAsync(5))
            rasidOk = Convert.ToInt32(headerReader.GetValue(5));

        stateNo = Convert.ToInt32(headerReader.GetValue(6));
    }

    /* =====================================================
       Details
       ===================================================== */
    const string detailsSql = """
    SELECT
        C.ENTRY_M,
        C.COUT_NO,
        COALESCE(C.DETAILS,''),
        COALESCE(C.MADEN,0),
        COALESCE(C.DAININ,0),
        C.USED_CURNCY,
        C.CURNCY_VALUE,
        C.RASID_USED_CURR,
        COALESCE(N.COVEN_NAME,'حساب #' || C.COUT_NO::text)
    FROM COUNTS C
    LEFT JOIN COVEN_TYPE N
      ON N.COVEN_NO=C.COUT_NO
    WHERE C.ENTRY_M=:P1
      AND COALESCE(C.F_DELETE,1)=1
    ORDER BY C.COUT_NO
    """;

    // When COVEN_TYPE has no match, the name falls back to a fixed label followed by the COUT_NO,
    // so every line carries a name.
    await using var detailsCommand = conn.CreateCommand();
    detailsCommand.CommandText = detailsSql;

    // headerEntryNo comes from the row just read and holds the same value as entryNo.
    detailsCommand.Parameters.Add("P1", NpgsqlDbType.Bigint).Value = headerEntryNo;

    await using var detailsReader = await detailsCommand.ExecuteReaderAsync(ct);
    var lines = new List<JournalEntryLine>();

    while (await detailsReader.ReadAsync(ct))
    {
        // The name comes from column 8 and precedes the MADEN and DAININ amounts, which COALESCE
        // sets to 0 when null.
        lines.Add(new JournalEntryLine(
            Convert.ToInt64(detailsReader.GetValue(0)),
            Convert.ToInt64(detailsReader.GetValue(1)),
            detailsReader.GetString(2),
            detailsReader.GetString(8),
            Convert.ToDecimal(detailsReader.GetValue(3)),
            Convert.ToDecimal(detailsReader.GetValue(4))));
    }

    return new(
        headerEntryNo,
        perNo,
        entryDate,
        partyName,
        note,
        rasidOk,
        stateNo,
        lines);
}
}
