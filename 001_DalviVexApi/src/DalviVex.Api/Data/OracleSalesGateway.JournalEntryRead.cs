/*
 * Loads one journal entry, header and lines, from PostgreSQL over a single connection, after
 * checking the user's query permission on the form. The header is read first, because its activity
 * number is passed into the line query as a fallback. Line rows come back in serial order, and the
 * debit and credit totals are summed from them rather than read from the database.
 */
using System.Data;
using Npgsql;
using NpgsqlTypes;
using DalviVex.Api.Contracts;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway : IOracleSalesGateway
{
    public async Task<JournalEntryDocument?> GetJournalEntryAsync(long userNo, long entryNo, CancellationToken ct)
    {
        await using var cn = new NpgsqlConnection(_connectionString);
        await cn.OpenAsync(ct);
        // The permission check runs on the same open connection before any entry data is read.
        await RequireFormPermissionAsync(cn, userNo, "kaid", "query", ct);
        await using var header = cn.CreateCommand();
        header.CommandText = "SELECT P.K_NO,COALESCE(P.K_NO_YEAR,0),P.DT,COALESCE(P.ACT_NO,1),COALESCE(A.ACT_NAME,TO_CHAR(P.ACT_NO)),COALESCE(P.NOTES,''),COALESCE(P.STATE_TRANFER,0),COALESCE(P.TYPE_KAID,1) FROM PARENT_KAID P LEFT JOIN ACTIVITIES A ON A.ACT_NO=P.ACT_NO WHERE P.K_NO=:K";
        header.Parameters.Add("K", NpgsqlDbType.Bigint).Value = entryNo;
        await using var reader = await header.ExecuteReaderAsync(CommandBehavior.SingleRow, ct);
        // With no header row the method returns null and never queries the lines.
        if (!await reader.ReadAsync(ct)) return null;
        var number = Convert.ToInt64(reader.GetValue(1).ToString());
        var entryDate = reader.GetDateTime(2);
        var actNo = Convert.ToInt64(reader.GetValue(3).ToString());
        var actName = reader.GetValue(4).ToString();
        var notes = reader.GetValue(5).ToString();
        var state = Convert.ToInt32(reader.GetValue(6).ToString());
        var type = Convert.ToInt32(reader.GetValue(7).ToString());
        // The header reader is closed here because a connection can have only one open reader, so
        // the line command would fail while it is still open.
        await reader.DisposeAsync();
        var lines = new List<JournalEntryLine>();
        await using var lineCommand = cn.CreateCommand();
        // A line with blank notes takes the header's notes, and a line with no activity takes the
        // header's, so header activity 4 with a null line activity yields 4.
        lineCommand.CommandText = "SELECT C.SER_NO,C.HISAB_NO,COALESCE(A.ACC_NAME,TO_CHAR(C.HISAB_NO)),COALESCE(C.MADIN,0),COALESCE(C.DAIN,0),COALESCE(NULLIF(TRIM(C.NOTES),''),(SELECT COALESCE(P.NOTES,'') FROM PARENT_KAID P WHERE P.K_NO=C.K_NO)),COALESCE(C.ACT_NO,COALESCE(:ACT,1)) FROM CHILD_KAID C LEFT JOIN ACC_TREE A ON A.ACC_NO=C.HISAB_NO WHERE C.K_NO=:K ORDER BY C.SER_NO";
        lineCommand.Parameters.Add("ACT", NpgsqlDbType.Bigint).Value = actNo;
        lineCommand.Parameters.Add("K", NpgsqlDbType.Bigint).Value = entryNo;
        await using var lineReader = await lineCommand.ExecuteReaderAsync(ct);
        while (await lineReader.ReadAsync(ct)) lines.Add(new JournalEntryLine(Convert.ToInt64(lineReader.GetValue(0).ToString()), Convert.ToInt64(lineReader.GetValue(1).ToString()), lineReader.GetValue(2).ToString(), Convert.ToDecimal(lineReader.GetValue(3).ToString()), Convert.ToDecimal(lineReader.GetValue(4).ToString()), lineReader.GetValue(5).ToString(), Convert.ToInt64(lineReader.GetValue(6).ToString())));
        // With no lines, both totals are 0.
        return new(entryNo, number, entryDate, actNo, actName, notes, state, type, lines.Sum(x => x.Debit), lines.Sum(x => x.Credit), lines);
    }
}
