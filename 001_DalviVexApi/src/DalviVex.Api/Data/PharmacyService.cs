/*
 * Keeps pharmacy item data and serial-tracked packages in the pritezo schema, and writes each
 * receipt and sale as a row of an outbox table. Every public entry point gets its connection from
 * OpenAsync. OpenAsync refuses locked or deleted users and, for writes and the monitor and
 * settings screens, checks a form permission through
 * OracleSalesGateway.RequireFormPermissionAsync. Scanned codes go through PharmacyGs1.Parse for
 * the GTIN, serial, batch and expiry. Packages are placed in, and looked up in, the warehouse held
 * in the user's f_pox column. CommitSale is the exception: it works on the caller's connection and
 * transaction, so package sales commit or roll back together with the sale.
 */
using Microsoft.AspNetCore.DataProtection;
using Npgsql;
using NpgsqlTypes;
using DalviVex.Api.Contracts;

namespace DalviVex.Api.Data;

// Pharmacy items (RSD drug data and their GTINs), the packages received and sold by serial number, the RSD settings of
// each warehouse and the RSD outbox. Nothing sends the outbox to SFDA's RSD yet: its rows wait as AWAITING_SPEC.
public sealed class PharmacyService(IConfiguration configuration, IDataProtectionProvider protection)
{
    /// <summary>
    /// A missing connection string fails when the service is constructed, not at the first query.
    /// </summary>
    private readonly string _connectionString = configuration["PostgreSQL:ConnectionString"] ?? throw new InvalidOperationException("PostgreSQL connection string is not configured.");

    /// <summary>
    /// Needs only an active user, no form permission. The LEFT JOIN to GTINs gives one row per
    /// GTIN: an item with two GTINs appears twice, and an item with none appears once with a null
    /// gtin. At most 500 rows are returned.
    /// </summary>
    public async Task<object> Items(long userNo, string? query, CancellationToken ct)
    {
        await using var cn = await OpenAsync(userNo, null, null, ct);
        await using var c = cn.CreateCommand();
        c.CommandText = """
SELECT p.item_no,COALESCE(i.it_name,''),p.drug_name,p.strength,p.dosage_form,p.manufacturer,p.registration_no,p.trace_mode,p.active,g.gtin,g.barcode
  FROM pritezo.pharmacy_items p LEFT JOIN pritezo.items i ON i.it_no=p.item_no
  LEFT JOIN pritezo.pharmacy_gtins g ON g.item_no=p.item_no
 WHERE :Q='' OR p.item_no::text=:Q OR g.gtin=:Q OR g.barcode=:Q OR upper(p.drug_name) LIKE :L
 ORDER BY p.drug_name,p.item_no,g.gtin LIMIT 500
""";
        Query(c, query);
        var rows = new List<object>();
        await using var r = await c.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
            rows.Add(new { itemNo = r.GetInt64(0), itemName = r.GetString(1), drugName = r.GetString(2), strength = Text(r, 3), dosageForm = Text(r, 4),
                manufacturer = Text(r, 5), registrationNo = Text(r, 6), traceMode = r.GetString(7), active = r.GetBoolean(8), gtin = Text(r, 9), barcode = Text(r, 10) });
        return rows;
    }

    public async Task<object> SaveItem(PharmacyItemSave request, CancellationToken ct)
    {
        // A missing drug name or a GTIN that fails PharmacyGs1.ValidGtin is refused before
        // connecting.
        if (string.IsNullOrWhiteSpace(request.DrugName) || !PharmacyGs1.ValidGtin(request.Gtin)) throw new InvalidOperationException("PHARMACY_ITEM_INVALID");
        await using var cn = await OpenAsync(request.UserNo, "pharmacy_items", "insert", ct);
        await using var tx = await cn.BeginTransactionAsync(ct);
        await using var c = cn.CreateCommand(); c.Transaction = tx;
        c.CommandText = """
INSERT INTO pritezo.pharmacy_items(item_no,drug_name,strength,dosage_form,manufacturer,registration_no,trace_mode,active)
SELECT it_no,:N,:S,:F,:M,:R,:T,:A FROM pritezo.items WHERE it_no=:I
ON CONFLICT (item_no) DO UPDATE SET drug_name=EXCLUDED.drug_name,strength=EXCLUDED.strength,dosage_form=EXCLUDED.dosage_form,
  manufacturer=EXCLUDED.manufacturer,registration_no=EXCLUDED.registration_no,trace_mode=EXCLUDED.trace_mode,active=EXCLUDED.active,updated_at=now()
""";
        c.Parameters.Add("I", NpgsqlDbType.Bigint).Value = request.ItemNo; c.Parameters.Add("N", NpgsqlDbType.Varchar).Value = request.DrugName.Trim();
        c.Parameters.Add("S", NpgsqlDbType.Varchar).Value = (object?)request.Strength ?? DBNull.Value; c.Parameters.Add("F", NpgsqlDbType.Varchar).Value = (object?)request.DosageForm ?? DBNull.Value;
        c.Parameters.Add("M", NpgsqlDbType.Varchar).Value = (object?)request.Manufacturer ?? DBNull.Value; c.Parameters.Add("R", NpgsqlDbType.Varchar).Value = (object?)request.RegistrationNo ?? DBNull.Value;
        // The trace mode is trimmed and upper-cased; null gives "SERIAL".
        c.Parameters.Add("T", NpgsqlDbType.Varchar).Value = request.TraceMode?.Trim().ToUpperInvariant() ?? "SERIAL"; c.Parameters.Add("A", NpgsqlDbType.Boolean).Value = request.Active;
        if (await c.ExecuteNonQueryAsync(ct) == 0) throw new InvalidOperationException("ITEM_NOT_FOUND");
        c.CommandText = """
INSERT INTO pritezo.pharmacy_gtins(gtin,item_no,barcode,active) VALUES(:G,:I,:B,:A)
ON CONFLICT (gtin) DO UPDATE SET barcode=EXCLUDED.barcode,active=EXCLUDED.active WHERE pharmacy_gtins.item_no=EXCLUDED.item_no
""";
        c.Parameters.Add("G", NpgsqlDbType.Varchar).Value = request.Gtin; c.Parameters.Add("B", NpgsqlDbType.Varchar).Value = (object?)request.Barcode?.Trim() ?? DBNull.Value;
        if (await c.ExecuteNonQueryAsync(ct) == 0) throw new InvalidOperationException("PHARMACY_GTIN_IN_USE");
        await tx.CommitAsync(ct);
        // The barcode is echoed as sent, without the trim applied to the stored value.
        return new { itemNo = request.ItemNo, drugName = request.DrugName.Trim(), gtin = request.Gtin, barcode = request.Barcode, active = request.Active };
    }

    // Reads a pack's GS1 DataMatrix: its drug, batch, serial number and expiry, and whether it is in stock in the user's warehouse.
    public async Task<object> Resolve(long userNo, string scan, CancellationToken ct)
    {
        // A scan that cannot be parsed fails before any connection is opened.
        var pack = PharmacyGs1.Parse(scan);
        await using var cn = await OpenAsync(userNo, null, null, ct);
        await using var c = cn.CreateCommand();
        c.CommandText = """
SELECT g.item_no,p.drug_name,p.trace_mode,COALESCE(g.barcode,''),k.status,
       COALESCE(k.status='AVAILABLE' AND k.warehouse_no=(SELECT f_pox FROM pritezo.users WHERE us_no=:U),false)
  FROM pritezo.pharmacy_gtins g JOIN pritezo.pharmacy_items p ON p.item_no=g.item_no
  LEFT JOIN pritezo.pharmacy_packages k ON k.gtin=g.gtin AND k.serial_no=:N
 WHERE g.gtin=:G AND g.active AND p.active
""";
        c.Parameters.Add("G", NpgsqlDbType.Varchar).Value = pack.Gtin; c.Parameters.Add("N", NpgsqlDbType.Varchar).Value = pack.SerialNo;
        c.Parameters.Add("U", NpgsqlDbType.Bigint).Value = userNo;
        await using var r = await c.ExecuteReaderAsync(ct);
        // Finding no row means the GTIN is unknown, inactive, or belongs to an inactive item.
        if (!await r.ReadAsync(ct)) throw new InvalidOperationException("PHARMACY_GTIN_NOT_REGISTERED:" + pack.Gtin);
        return new { itemNo = r.GetInt64(0), drugName = r.GetString(1), traceMode = r.GetString(2), barcode = r.GetString(3), gtin = pack.Gtin,
            batchNo = pack.BatchNo, serialNo = pack.SerialNo, expiryDate = pack.ExpiryDate, status = Text(r, 4), available = r.GetBoolean(5) };
    }

    public async Task<object> Packages(long userNo, string? query, CancellationToken ct)
    {
        await using var cn = await OpenAsync(userNo, null, null, ct);
        await using var c = cn.CreateCommand();
        // Rows are limited to the user's warehouse and sorted by expiry and then receipt time, so
        // packs that expire first come first. Query matching is exact on GTIN, serial, batch or
        // barcode, or a drug-name substring.
        c.CommandText = """
SELECT k.gtin,k.serial_no,k.batch_no,k.expiry_date,k.item_no,p.drug_name,COALESCE(g.barcode,''),k.status,k.purchase_no,k.sale_no,k.received_at
  FROM pritezo.pharmacy_packages k JOIN pritezo.pharmacy_items p ON p.item_no=k.item_no JOIN pritezo.pharmacy_gtins g ON g.gtin=k.gtin
 WHERE k.warehouse_no=(SELECT f_pox FROM pritezo.users WHERE us_no=:U) AND (:Q='' OR k.gtin=:Q OR k.serial_no=:Q OR k.batch_no=:Q OR g.barcode=:Q OR upper(p.drug_name) LIKE :L)
 ORDER BY k.expiry_date,k.received_at LIMIT 500
""";
        c.Parameters.Add("U", NpgsqlDbType.Bigint).Value = userNo; Query(c, query);
        var rows = new List<object>();
        await using var r = await c.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
            rows.Add(new { gtin = r.GetString(0), serialNo = r.GetString(1), batchNo = r.GetString(2), expiryDate = r.GetFieldValue<DateOnly>(3), itemNo = r.GetInt64(4),
                drugName = r.GetString(5), barcode = r.GetString(6), status = r.GetString(7), purchaseNo = r.IsDBNull(8) ? (long?)null : r.GetInt64(8),
                saleNo = r.IsDBNull(9) ? (long?)null : r.GetInt64(9), receivedAt = r.GetDateTime(10) });
        return rows;
    }

    // Takes a pack of a purchase into the user's warehouse and queues its receipt for RSD.
    public async Task<object> Receive(PharmacyPackageReceive request, CancellationToken ct)
    {
        var pack = PharmacyGs1.Parse(request.Scan);
        await using var cn = await OpenAsync(request.UserNo, "pharmacy_packages", "insert", ct);
        await using var tx = await cn.BeginTransactionAsync(ct);
        await using var c = cn.CreateCommand(); c.Transaction = tx;
        // A row is inserted only for an active GTIN of an active item; the warehouse is the user's
        // f_pox, or 0 when it is null. A GTIN and serial pair that already exists hits ON CONFLICT
        // DO NOTHING and returns no row.
        c.CommandText = """
INSERT INTO pritezo.pharmacy_packages(gtin,serial_no,item_no,batch_no,expiry_date,warehouse_no,purchase_no)
SELECT g.gtin,:N,g.item_no,:B,:E,COALESCE(u.f_pox,0),:P FROM pritezo.pharmacy_gtins g JOIN pritezo.pharmacy_items p ON p.item_no=g.item_no
  JOIN pritezo.users u ON u.us_no=:U
 WHERE g.gtin=:G AND g.active AND p.active
ON CONFLICT (gtin,serial_no) DO NOTHING RETURNING item_no,warehouse_no
""";
        c.Parameters.Add("G", NpgsqlDbType.Varchar).Value = pack.Gtin; c.Parameters.Add("N", NpgsqlDbType.Varchar).Value = pack.SerialNo;
        c.Parameters.Add("B", NpgsqlDbType.Varchar).Value = pack.BatchNo; c.Parameters.Add("E", NpgsqlDbType.Date).Value = pack.ExpiryDate;
        c.Parameters.Add("U", NpgsqlDbType.Bigint).Value = request.UserNo; c.Parameters.Add("P", NpgsqlDbType.Bigint).Value = request.PurchaseNo;
        long itemNo, warehouse;
        await using (var r = await c.ExecuteReaderAsync(ct))
        {
            // No returned row is marked by setting itemNo to 0.
            if (!await r.ReadAsync(ct)) itemNo = warehouse = 0;
            else (itemNo, warehouse) = (r.GetInt64(0), r.GetInt64(1));
        }
        if (itemNo == 0)
        {
            // The same command still holds G and N. Counting the pair tells a repeated receipt
            // apart from an unregistered or inactive GTIN. The transaction is left uncommitted, so
            // nothing is kept.
            c.CommandText = "SELECT count(*) FROM pritezo.pharmacy_packages WHERE gtin=:G AND serial_no=:N";
            throw new InvalidOperationException((long)(await c.ExecuteScalarAsync(ct))! > 0 ? "PHARMACY_PACKAGE_ALREADY_RECEIVED" : "PHARMACY_GTIN_NOT_REGISTERED:" + pack.Gtin);
        }
        // W is added only now, because the warehouse comes from the insert's RETURNING clause.
        c.Parameters.Add("W", NpgsqlDbType.Bigint).Value = warehouse;
        // The key joins the purchase, GTIN and serial, for example "RECEIVE:42:<gtin>:<serial>". A
        // second receipt under the same key adds nothing. The outbox row commits together with the
        // package.
        c.CommandText = """
INSERT INTO pritezo.pharmacy_rsd_outbox(operation_key,operation_type,warehouse_no,gtin,serial_no,batch_no,expiry_date,document_no)
VALUES('RECEIVE:'||:P||':'||:G||':'||:N,'RECEIVE',:W,:G,:N,:B,:E,:P) ON CONFLICT (operation_key) DO NOTHING
""";
        await c.ExecuteNonQueryAsync(ct);
        await tx.CommitAsync(ct);
        // The status is reported as AVAILABLE without reading it back.
        return new { itemNo, gtin = pack.Gtin, serialNo = pack.SerialNo, batchNo = pack.BatchNo, expiryDate = pack.ExpiryDate, warehouseNo = warehouse, status = "AVAILABLE" };
    }

    public async Task<object> Outbox(long userNo, CancellationToken ct)
    {
        // Lists the newest 500 outbox rows across all warehouses. It is not filtered by the user's
        // warehouse.
        await using var cn = await OpenAsync(userNo, "pharmacy_rsd_monitor", "query", ct);
        await using var c = cn.CreateCommand();
        c.CommandText = """
SELECT id,operation_type,warehouse_no,gtin,serial_no,batch_no,expiry_date,document_no,status,attempts,last_error,created_at,sent_at
  FROM pritezo.pharmacy_rsd_outbox ORDER BY id DESC LIMIT 500
""";
        var rows = new List<object>();
        await using var r = await c.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
            rows.Add(new { id = r.GetInt64(0), operationType = r.GetString(1), warehouseNo = r.GetInt64(2), gtin = r.GetString(3), serialNo = Text(r, 4), batchNo = Text(r, 5),
                expiryDate = r.IsDBNull(6) ? (DateOnly?)null : r.GetFieldValue<DateOnly>(6), documentNo = r.IsDBNull(7) ? (long?)null : r.GetInt64(7), status = r.GetString(8),
                attempts = r.GetInt32(9), lastError = Text(r, 10), createdAt = r.GetDateTime(11), sentAt = r.IsDBNull(12) ? (DateTime?)null : r.GetDateTime(12) });
        return rows;
    }

    public async Task<object> Settings(long userNo, long warehouseNo, CancellationToken ct)
    {
        await using var cn = await OpenAsync(userNo, "pharmacy_rsd_settings", "query", ct);
        await using var c = cn.CreateCommand();
        // The password itself is never read; the query only tests whether one is stored.
        c.CommandText = "SELECT gln,username,protected_password IS NOT NULL,environment,send_enabled,last_success_at FROM pritezo.pharmacy_rsd_settings WHERE warehouse_no=:W";
        c.Parameters.Add("W", NpgsqlDbType.Bigint).Value = warehouseNo;
        await using var r = await c.ExecuteReaderAsync(ct);
        return await r.ReadAsync(ct)
            ? new { warehouseNo, gln = Text(r, 0) ?? "", username = Text(r, 1) ?? "", hasPassword = r.GetBoolean(2), environment = r.GetString(3), sendEnabled = r.GetBoolean(4),
                lastSuccessAt = r.IsDBNull(5) ? (DateTime?)null : r.GetDateTime(5) }
            : new { warehouseNo, gln = "", username = "", hasPassword = false, environment = "TEST", sendEnabled = false, lastSuccessAt = (DateTime?)null };
    }

    // An empty password keeps the one saved; a new one is kept protected with ASP.NET Core data protection.
    public async Task<object> SaveSettings(PharmacySettingsSave request, CancellationToken ct)
    {
        // The block disposes this connection before Settings opens its own. Settings also checks
        // the "query" permission, so saving needs both "update" and "query" on this form.
        await using (var cn = await OpenAsync(request.UserNo, "pharmacy_rsd_settings", "update", ct))
        {
            await using var c = cn.CreateCommand();
            c.CommandText = """
INSERT INTO pritezo.pharmacy_rsd_settings(warehouse_no,gln,username,protected_password,environment,send_enabled) VALUES(:W,:G,:U,:P,:E,:S)
ON CONFLICT (warehouse_no) DO UPDATE SET gln=EXCLUDED.gln,username=EXCLUDED.username,
  protected_password=COALESCE(EXCLUDED.protected_password,pharmacy_rsd_settings.protected_password),
  environment=EXCLUDED.environment,send_enabled=EXCLUDED.send_enabled,updated_at=now()
""";
            c.Parameters.Add("W", NpgsqlDbType.Bigint).Value = request.WarehouseNo; c.Parameters.Add("G", NpgsqlDbType.Varchar).Value = (object?)request.Gln?.Trim() ?? DBNull.Value;
            c.Parameters.Add("U", NpgsqlDbType.Varchar).Value = (object?)request.Username?.Trim() ?? DBNull.Value;
            // Only a protector made with the same purpose string and key ring can unprotect this
            // value. A null or empty password becomes NULL, and the COALESCE above keeps the
            // stored one.
            c.Parameters.Add("P", NpgsqlDbType.Text).Value = string.IsNullOrEmpty(request.Password) ? DBNull.Value : protection.CreateProtector("PRITEZO.Pharmacy.Rsd").Protect(request.Password);
            // The environment is trimmed and upper-cased; null gives "TEST".
            c.Parameters.Add("E", NpgsqlDbType.Varchar).Value = request.Environment?.Trim().ToUpperInvariant() ?? "TEST"; c.Parameters.Add("S", NpgsqlDbType.Boolean).Value = request.SendEnabled;
            await c.ExecuteNonQueryAsync(ct);
        }
        return await Settings(request.UserNo, request.WarehouseNo, ct);
    }

    // Opens a connection for an active user, after the form permission when one is named.
    private async Task<NpgsqlConnection> OpenAsync(long userNo, string? form, string? permission, CancellationToken ct)
    {
        // On any failure, including a refused permission, the connection is disposed and the
        // exception rethrown. On success the caller owns the open connection and disposes it.
        var cn = new NpgsqlConnection(_connectionString);
        try
        {
            await cn.OpenAsync(ct);
            await using var c = cn.CreateCommand();
            c.CommandText = "SELECT count(*) FROM pritezo.users WHERE us_no=:U AND COALESCE(us_lock,0)=0 AND COALESCE(us_delete,0)=0";
            c.Parameters.Add("U", NpgsqlDbType.Bigint).Value = userNo;
            // count(*) returns bigint, so the result unboxes as long.
            if ((long)(await c.ExecuteScalarAsync(ct))! == 0) throw new UnauthorizedAccessException("USER_NOT_FOUND");
            // Callers that name a form also pass a permission, hence the null-forgiving operator.
            if (form is not null) await OracleSalesGateway.RequireFormPermissionAsync(cn, userNo, form, permission!, ct);
            return cn;
        }
        catch { await cn.DisposeAsync(); throw; }
    }

    /// <summary>
    /// Sets Q to the trimmed text for exact matches and L to its upper-cased form between % signs
    /// for LIKE. For example, " para " gives Q "para" and L "%PARA%"; null gives "" and "%%".
    /// </summary>
    private static void Query(NpgsqlCommand c, string? query)
    {
        var text = query?.Trim() ?? "";
        c.Parameters.Add("Q", NpgsqlDbType.Varchar).Value = text; c.Parameters.Add("L", NpgsqlDbType.Varchar).Value = "%" + text.ToUpperInvariant() + "%";
    }

    private static string? Text(NpgsqlDataReader r, int i) => r.IsDBNull(i) ? null : r.GetString(i);

    /// <summary>
    /// Runs inside the caller's transaction and never commits. Lines whose PharmacyScans is null
    /// are skipped.
    /// </summary>
    public static async Task CommitSale(NpgsqlConnection cn, NpgsqlTransaction tx, SaleDraftRequest request, long warehouseNo, long saleNo, CancellationToken ct)
    {
        foreach (var line in request.Lines)
        foreach (var value in line.PharmacyScans ?? [])
        {
            // An unparsable scan throws here and aborts the caller's sale.
            var scan = PharmacyGs1.Parse(value);
            await using var c = cn.CreateCommand(); c.Transaction = tx;
            // Both statements go in one command, and Npgsql's ExecuteNonQueryAsync returns the
            // total rows affected across them. A clean sale affects 1 updated package plus 1
            // outbox row, which is 2.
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
            // A total below 2 throws, leaving the caller's transaction to roll back. That happens
            // when the pack is missing, sold, in another warehouse or tied to another item, or
            // when the outbox key already exists.
            if (await c.ExecuteNonQueryAsync(ct) < 2) throw new InvalidOperationException("PHARMACY_PACKAGE_NOT_AVAILABLE:" + scan.Gtin + ":" + scan.SerialNo);
        }
    }
}
