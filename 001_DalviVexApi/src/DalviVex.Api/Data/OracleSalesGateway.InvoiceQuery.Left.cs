/*
 * Builds the invoice register for a direction, then adds posted totals and a detail-line hint to
 * each row. The caller's USERS row is read first, and non-managers have the activity and user
 * filters replaced by their own values. The main query reads either OP_ORDERS joined to confirmed
 * GIDDATA entries (sales and purchases) or GIDDATA alone, keeping the 200 latest by G_DATE. Two
 * whole-table reads then load per-GID sums from POSTED and the set of hinted GIDs from MREZ, and
 * both are merged into copies of the rows.
 */
using System.Data;
using Npgsql;
using NpgsqlTypes;
using DalviVex.Api.Contracts;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway : IOracleSalesGateway
{
    public async Task<IReadOnlyList<InvoiceRegisterRow>> QueryInvoicesAsync(string direction, long userNo, int? operationType, DateTime? from, DateTime? to, string? query, long? partyNo, long? activityNo, long? selectedUserNo, CancellationToken ct)
    {
        await using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync(ct);
        bool supervisor;
        long serverActivityNo;
        await using (var au = conn.CreateCommand())
        {
            au.CommandText = """
                             SELECT COALESCE(MANAGER,0), COALESCE(ACT_NO,1)
                             FROM USERS WHERE US_NO=:U
                             """;
            au.Parameters.Add("U", NpgsqlDbType.Bigint).Value = userNo;
            await using var ar = await au.ExecuteReaderAsync(CommandBehavior.SingleRow, ct);
            if (!await ar.ReadAsync(ct))
                throw new ApplicationException("USER_NOT_FOUND");
            // MANAGER must be exactly 1 for supervisor rights; COALESCE turns a null into 0 and a
            // missing ACT_NO into activity 1.
            supervisor = Convert.ToInt32(ar.GetValue(0).ToString()) == 1;
            serverActivityNo = Convert.ToInt64(ar.GetValue(1).ToString());
        }

        // Any activity and user numbers a non-supervisor passed are overwritten, so their results
        // cover only their own activity and their own entries.
        if (!supervisor)
        {
            activityNo = serverActivityNo;
            selectedUserNo = userNo;
        }

        // Direction names compare case-insensitively. inbound covers sales and returns, synthetic
        // covers sales and purchases, and an unknown direction leaves both false.
        var inbound = direction.Equals("sales", StringComparison.OrdinalIgnoreCase)
                      || direction.Equals("returns", StringComparison.OrdinalIgnoreCase);
        var synthetic = direction.Equals("sales", StringComparison.OrdinalIgnoreCase)
                        || direction.Equals("purchases", StringComparison.OrdinalIgnoreCase);
        var reverse = operationType is 4 or 22 or 23 or 41 or 44;
        // The XOR flips the alias for reversing operation types. Sales with no type gives toPO,
        // sales with type 4 gives fromPO, and purchases with type 4 gives toPO.
        var poalias = (inbound ^ reverse) ? "toPO" : "fromPO";

        // Synthetic numbers join a type letter, OP_NO, the year and the last three characters of
        // GID, so OP_TYPE 1, OP_NO 57 and GID 104512 give S57/<year>/512. Other directions join
        // POSTED, POST_NO, the year and NOTE with dashes.
        var invNo = synthetic
            ? """
                (CASE WHEN o.OP_TYPE IN (0,2,20,21) THEN 'H'
                     WHEN o.OP_TYPE IN (1,3,4,5,6) THEN 'S'
                     WHEN o.OP_TYPE IN (10,22,23) THEN 'P'
                     WHEN o.OP_TYPE NOT IN (12,13,31,41,42,44) THEN 'O'
                END || CAST(o.OP_NO AS text)
                ||'/'|| g.G_YEAR::text
                ||'/'|| substr(g.GID::text, length(g.GID::text)-2))
                """
            : "g.POSTED||COALESCE(CAST(g.POST_NO AS text),'')||'-'||g.G_YEAR||'-'||g.NOTE";



        var extraJoins = "";
        // These joins are added only to the plain GIDDATA query.
        if (!synthetic)
            extraJoins = """
                         LEFT JOIN ACTIVITIES FAC ON FAC.ACT_NO=g.ACT_NO
                         LEFT JOIN USERS FUSER ON FUSER.US_NO=g.USERT
                         """;

        // Each optional filter has the form ':X IS NULL OR ...', so a DBNull parameter switches it
        // off. Synthetic queries keep OP_TYPE 0 and 2 to 6 when inbound, and 20 to 23 otherwise.
        // Column 6 holds OP_TYPE or M_TYPE, and OP_NO is added as a tenth column only for
        // synthetic queries.
        var sql = $"""
                   SELECT {invNo},g.G_DATE,COALESCE(wp.AL_NAME,''),COALESCE(rp.TA_NAME,''),COALESCE(pp.P_NAME,''),COALESCE(pp.NOTE,''),{(synthetic ? "g.OP_TYPE" : "g.M_TYPE")},COALESCE(tp.NOTE1,''), g.GID{(synthetic ? ",o.OP_NO" : "")}
                   FROM {(synthetic ? $"OP_ORDERS o JOIN GIDDATA g ON g.GID=o.OP_NO AND g.CONFIRM=1 AND {(inbound ? "o.OP_TYPE IN (0,2,3,4,5,6)" : "o.OP_TYPE IN (20,21,22,23)")}" : "GIDDATA g")}
                   {extraJoins}
                   LEFT JOIN TASNIF rp ON rp.TA_NO=g.TOTMEM
                   LEFT JOIN TASNIF pp ON pp.TA_NO=g.TETMEM
                   LEFT JOIN ALWAHDA wp ON wp.AL_NO=g.MWRD
                   LEFT JOIN TASNIF tp ON tp.TA_NO=g.FTOTMEM
                   WHERE {(synthetic ? "o.OP_TYPE NOT IN (12,13,31,41,42,44) AND o.CONFIRM=1" : "g.M_TYPE NOT IN (31,41,42,44)")}
                     AND (:POX::bigint IS NULL OR g.TETMEM=:POX)
                     AND EXISTS(SELECT 1 FROM MREZ dt WHERE dt.GID=g.GID AND (:POX IS NULL OR {poalias}.P_NO=:POX))
                     {(direction.Equals("sales", StringComparison.OrdinalIgnoreCase) ? $"AND EXISTS(SELECT 1 FROM MREZ dt WHERE dt.GID=g.GID AND dt.POSTED='{Guid.NewGuid()}')" : "")}
                     AND (:M::smallint IS NULL OR g.M_TYPE=:M)
                     AND (:F::timestamp IS NULL OR g.G_DATE>=:F) AND (:T::timestamp IS NULL OR g.G_DATE<=:T)
                     AND (:Q IS NULL OR TO_CHAR(g.POST_NO) LIKE :Q OR UPPER(COALESCE(g.NOTE,'')) LIKE :Q OR UPPER(COALESCE(rp.TA_NAME,'')) LIKE :Q OR UPPER(COALESCE(pp.P_NAME,'')) LIKE :Q OR UPPER(COALESCE(wp.AL_NAME,'')) LIKE :Q)
                     AND (:FACT::bigint IS NULL OR g.ACT_NO=:FACT)
                     AND (:USER::bigint IS NULL OR g.USERT=:USER)
                   ORDER BY g.G_DATE DESC
                   LIMIT 200
                   """;
        var rows = new List<InvoiceRegisterRow>();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        cmd.Parameters.Add("M", NpgsqlDbType.Smallint).Value = operationType is null ? DBNull.Value : operationType.Value;
        cmd.Parameters.Add("F", NpgsqlDbType.Timestamp).Value = from is null ? DBNull.Value : from.Value;
        cmd.Parameters.Add("T", NpgsqlDbType.Timestamp).Value = to is null ? DBNull.Value : to.Value;
        // Q is never null: the term is trimmed and upper-cased inside % signs, so abc becomes
        // %ABC% and a missing term becomes %%, which matches any non-null value. The compared
        // columns are upper-cased in SQL.
        cmd.Parameters.Add("Q", NpgsqlDbType.Varchar).Value = $"%{query?.Trim().ToUpperInvariant()}%";
        cmd.Parameters.Add("POX", NpgsqlDbType.Bigint).Value = partyNo is null ? DBNull.Value : partyNo.Value;
        cmd.Parameters.Add("FACT", NpgsqlDbType.Bigint).Value = activityNo is null ? DBNull.Value : activityNo.Value;
        cmd.Parameters.Add("USER", NpgsqlDbType.Bigint).Value = selectedUserNo is null ? DBNull.Value : selectedUserNo.Value;
        await using (var r = await cmd.ExecuteReaderAsync(ct))
            while (await r.ReadAsync(ct))
                rows.Add(new InvoiceRegisterRow(r.GetValue(0).ToString(), Convert.ToDateTime(r.GetValue(1)), r.GetValue(2).ToString(), r.GetValue(3).ToString(), r.GetValue(4).ToString(), r.GetValue(5).ToString(), Convert.ToInt32(r.GetValue(6).ToString()), r.GetValue(7).ToString(), Convert.ToInt64(r.GetValue(8).ToString()), synthetic ? Convert.ToInt64(r.GetValue(9).ToString()) : null));

        var posted = new Dictionary<long, (decimal? NetAmountSales, decimal? RentaAmountSales, decimal? NetAmountPurchase, decimal? RentaAmountPurchase)>();
        await using (var pc = conn.CreateCommand())
        {
            // Sums for OP_TYPE 0 become the sales pair and sums for OP_TYPE 20 the purchase pair;
            // other types add 0. The whole POSTED table is grouped, not only the GIDs listed
            // above.
            pc.CommandText = """
                             SELECT GID,
                                    SUM(CASE WHEN OP_TYPE=0 THEN NET_AMOUNT ELSE 0 END) AS NET_AMOUNT_SALES,
                                    SUM(CASE WHEN OP_TYPE=0 THEN RENTA_AMOUNT ELSE 0 END) AS RENTA_AMOUNT_SALES,
                                    SUM(CASE WHEN OP_TYPE=20 THEN NET_AMOUNT ELSE 0 END) AS NET_AMOUNT_PURCHASE,
                                    SUM(CASE WHEN OP_TYPE=20 THEN RENTA_AMOUNT ELSE 0 END) AS RENTA_AMOUNT_PURCHASE
                             FROM POSTED GROUP BY GID
                             """;
            await using var postedReader = await pc.ExecuteReaderAsync(ct);
            while (await postedReader.ReadAsync(ct))
            {
                var gid = Convert.ToInt64(postedReader.GetValue(0).ToString());
                posted[gid] = (ReadNullableDecimal(postedReader, 1), ReadNullableDecimal(postedReader, 2), ReadNullableDecimal(postedReader, 3), ReadNullableDecimal(postedReader, 4));
            }
        }
        var enriched = new List<InvoiceRegisterRow>(rows.Count);
        // Collects each GID with at least one MREZ line where any of the six listed columns equals
        // the number or base unit of an ALWAHDA row whose trimmed name matches the pattern.
        var hintedGids = new HashSet<long>();
        await using (var hintCmd = conn.CreateCommand())
        {
            hintCmd.CommandText = """
                                  SELECT DISTINCT dt.GID
                                  FROM MREZ dt
                                  JOIN ALWAHDA u ON TRIM(u.AL_NAME) ILIKE '%فقط%لا غير%'
                                  WHERE dt.POS_UNIT IN (u.AL_NO, u.BASEUNIT)
                                     OR dt.PRICE IN (u.AL_NO, u.BASEUNIT)
                                     OR dt.UETALA IN (u.AL_NO, u.BASEUNIT)
                                     OR dt.UETALAT IN (u.AL_NO, u.BASEUNIT)
                                     OR dt.EXPIREDATE IN (u.AL_NO, u.BASEUNIT)
                                     OR dt.EXPIREDATES IN (u.AL_NO, u.BASEUNIT)
                                  """;
            await using var hintReader = await hintCmd.ExecuteReaderAsync(ct);
            while (await hintReader.ReadAsync(ct))
                hintedGids.Add(Convert.ToInt64(hintReader.GetValue(0).ToString()));
        }

        var invoiceDtOnlyHints = hintedGids;

        foreach (var row in rows)
        {
            // A GID with no POSTED row yields the default tuple, so all four totals stay null.
            var totals = posted.GetValueOrDefault(row.GId);
            var dtOnlyHint = invoiceDtOnlyHints.Contains(row.GId);
            // CalcState is 1 only for operation type 22 rows without a hint; hinted rows and all
            // other rows get 0.
            var calcState = 0;

            if (dtOnlyHint)
            {
                calcState = 0;
            }
            else if (row.OperationTypes == 22)
            {
                calcState = 1;
            }

            // The with expression copies the record and leaves the columns read by the main query
            // unchanged.
            enriched.Add(row with
            {
                NetAmountSales = totals.NetAmountSales,
                RentaAmountSales = totals.RentaAmountSales,
                NetAmountPurchase = totals.NetAmountPurchase,
                RentaAmountPurchase = totals.RentaAmountPurchase,
                CalcState = calcState,
                IsDtOnly = dtOnlyHint
            });
        }

        return enriched;
    }

    /// <summary>
    /// Converts through the value's string form; a null column gives null rather than 0.
    /// </summary>
    private static decimal? ReadNullableDecimal(NpgsqlDataReader reader, int ordinal)
        => reader.IsDBNull(ordinal) ? null : Convert.ToDecimal(reader.GetValue(ordinal).ToString());
}
