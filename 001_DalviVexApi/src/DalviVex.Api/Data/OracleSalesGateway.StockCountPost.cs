/*
 * Posts a stock count for one warehouse as a GARD header row plus one TAFASIL_GARD detail row per
 * distinct item, all in one serializable transaction. After input validation and an
 * insert-permission check on the gard_mahzan form, it locks GARD, takes the next header number,
 * looks up each line's name and barcode multiplier, merges lines per item and inserts them. Any
 * exception rolls the whole post back and rethrows.
 */
using System.Data;
using Npgsql;
using NpgsqlTypes;
using DalviVex.Api.Contracts;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway : IOracleSalesGateway
{
    public async Task<StockCountResponse> PostStockCountAsync(StockCountRequest x, CancellationToken ct = default)
    {
        // A missing warehouse, no lines or any negative quantity rejects the request before a
        // connection opens.
        if (x.WarehouseNo <= 0 || x.Lines.Count == 0 || x.Lines.Any(l => l.UnitQuantity < 0)) throw new InvalidOperationException("STOCK_COUNT_LINES_REQUIRED");
        await using var c = new NpgsqlConnection(_connectionString);
        await c.OpenAsync(ct);
        await using var tx=c.BeginTransaction(IsolationLevel.Serializable);
        try{
        await RequireFormPermissionAsync(c,x.UserNo,"gard_mahzan","insert",ct,tx);
        var d=DateTime.Today;
        // The exclusive lock keeps concurrent posts from reading the same MAX(G_NO) in the next
        // step until this transaction ends.
        await using(var lk=c.CreateCommand()){lk.Transaction=tx;lk.CommandText="LOCK TABLE GARD IN EXCLUSIVE MODE";await lk.ExecuteNonQueryAsync(ct);}
        // Numbers run one past the current maximum: 41 gives 42, and an empty table gives 1.
        long gard;await using(var sc=c.CreateCommand()){sc.Transaction=tx;sc.CommandText="SELECT COALESCE(MAX(G_NO),0)+1 FROM GARD";gard=Convert.ToInt64((await sc.ExecuteScalarAsync(ct))?.ToString());}
        await using(var h=c.CreateCommand()){h.Transaction=tx;h.CommandText="INSERT INTO GARD(G_NO,G_DATE,NOTE,G_DELETE,G_FINSH,T_POX) VALUES(:G,:D,:N,1,0,:P)";
        h.Parameters.Add("G",NpgsqlDbType.Bigint).Value=gard;h.Parameters.Add("D",NpgsqlDbType.Timestamp).Value=d;
        h.Parameters.Add("N",NpgsqlDbType.Varchar).Value=string.IsNullOrWhiteSpace(x.Notes)?DBNull.Value:x.Notes.Trim();
        h.Parameters.Add("P",NpgsqlDbType.Bigint).Value=x.WarehouseNo;await h.ExecuteNonQueryAsync(ct);}
        var lines=new List<(long Item,string Name,string Barcode,decimal M,decimal Count,decimal Qty)>();
        foreach(var l in x.Lines){
            await using var i=c.CreateCommand();i.Transaction=tx;i.CommandText="SELECT COALESCE(I.IT_NAME,''),COALESCE(B.TOTAL,1) FROM ITEMS I JOIN BAR_ITEMS B ON B.IT_NO=I.IT_NO WHERE I.IT_NO=:I AND UPPER(B.BAR_NO)=UPPER(:B)";
            i.Parameters.Add("I",NpgsqlDbType.Bigint).Value=l.ItemNo;i.Parameters.Add("B",NpgsqlDbType.Varchar).Value=l.Barcode;
            await using var r=await i.ExecuteReaderAsync(CommandBehavior.SingleRow,ct);
            if(!await r.ReadAsync(ct))throw new InvalidOperationException($"COUNT_ITEM_NOT_FOUND:{l.ItemNo}");
            // A missing TOTAL is already 1 through COALESCE; zero or negative values are forced to
            // 1 as well.
            var m=Convert.ToDecimal(r.GetValue(1).ToString());if(m<=0)m=1;
            lines.Add((l.ItemNo,r.GetValue(0).ToString()!,l.Barcode,m,l.UnitQuantity,l.UnitQuantity*m));
        }
        // Lines for one item keep the first line's name, barcode and multiplier; quantities 2×12
        // and 5×1 give 29 in total and a count of 29/12.
        var rows=lines.GroupBy(v=>v.Item).Select(g=>{var f=g.First();var q=g.Sum(v=>v.Qty);return(g.Key,f.Name,f.Barcode,f.M,q/f.M,q);}).ToList();
        // The M column receives the 1-based row position n+1, not the multiplier.
        for(int n=0;n<rows.Count;n++){var r=rows[n];await using var d2=c.CreateCommand();d2.Transaction=tx;d2.CommandText="INSERT INTO TAFASIL_GARD(G_NO,IT_NO,Q_NO,T_NAME,M,ADAD,BARCODE) VALUES(:G,:I,:Q,:N,:M,:A,:B)";
        d2.Parameters.Add("G",NpgsqlDbType.Bigint).Value=gard;d2.Parameters.Add("I",NpgsqlDbType.Bigint).Value=r.Item1;d2.Parameters.Add("Q",NpgsqlDbType.Numeric).Value=r.Item6;d2.Parameters.Add("N",NpgsqlDbType.Varchar).Value=r.Item2;d2.Parameters.Add("M",NpgsqlDbType.Integer).Value=n+1;d2.Parameters.Add("A",NpgsqlDbType.Numeric).Value=r.Item5;d2.Parameters.Add("B",NpgsqlDbType.Varchar).Value=r.Item3;await d2.ExecuteNonQueryAsync(ct);}
        // The returned row count is the number of distinct items, not request lines.
        await tx.CommitAsync(ct);return new(gard,d,x.WarehouseNo,rows.Count);
        }catch{await tx.RollbackAsync(ct);throw;}
    }
}
