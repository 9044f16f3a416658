using Npgsql;
using NpgsqlTypes;
using DalviVex.Api.Contracts;

namespace DalviVex.Api.Data;

public static class PharmacyService
{
    public static async Task CommitSale(NpgsqlConnection cn, NpgsqlTransaction tx, SaleDraftRequest request, long warehouseNo, long saleNo, CancellationToken ct)
    {
        foreach (var line in request.Lines)
        foreach (var value in line.PharmacyScans ?? [])
        {
            var scan = PharmacyGs1.Parse(value);
            await using var c = cn.CreateCommand(); c.Transaction = tx;
            c.CommandText = """
UPDATE pritezo.pharmacy_packages SET status='SOLD',sale_no=:S,updated_at=now()
 WHERE gtin=:G AND serial_no=:N AND item_no=:I AND warehouse_no=:W AND status='AVAILABLE';
INSERT INTO pritezo.pharmacy_rsd_outbox(operation_key,operation_type,warehouse_no,gtin,serial_no,batch_no,expiry_date,document_no)
VALUES('SALE:'||:S||':'||:G||':'||:N,'SALE',:W,:G,:N,:B,:E,:S) ON CONFLICT (operation_key) DO NOTHING
""";
            c.Parameters.Add("S", NpgsqlDbType.Bigint).Value = saleNo; c.Parameters.Add("G", NpgsqlDbType.Varchar).Value = scan.Gtin;
            c.Parameters.Add("N", NpgsqlDbType.Varchar).Value = scan.SerialNo; c.Parameters.Add("I", NpgsqlDbType.Bigint).Value = line.ItemNo;
            c.Parameters.Add("W", NpgsqlDbType.Bigint).Value = warehouseNo; c.Parameters.Add("B", NpgsqlDbType.Varchar).Value = scan.BatchNo;
            c.Parameters.Add("E", NpgsqlDbType.Date).Value = scan.ExpiryDate;
            if (await c.ExecuteNonQueryAsync(ct) < 2) throw new InvalidOperationException("PHARMACY_PACKAGE_NOT_AVAILABLE:" + scan.Gtin + ":" + scan.SerialNo);
        }
    }
}
