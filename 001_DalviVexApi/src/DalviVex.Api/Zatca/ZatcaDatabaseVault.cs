/*
 * Encrypts per-unit secrets with AES-GCM under one master key kept in a PostgreSQL keyring row,
 * and stores the nonce, ciphertext and tag in a secret table keyed by unit id and purpose. The
 * store methods check the purpose, fetch or lazily create the key, encrypt with associated data
 * that binds unit, purpose and key version, and upsert the row. ReadAsync reverses this and
 * refuses rows whose key version differs from the keyring's. GetStatusAsync and SelfTestAsync
 * report on and exercise the same keyring.
 */
using System.Security.Cryptography;
using System.Text;
using Npgsql;
using NpgsqlTypes;

namespace DalviVex.Api.Zatca;

public sealed class ZatcaDatabaseVault(IConfiguration configuration)
{
    /// <summary>
    /// A missing connection string fails when the vault is constructed, not on the first database
    /// call.
    /// </summary>
    private readonly string _connectionString = configuration["PostgreSQL:ConnectionString"] ?? throw new InvalidOperationException("PostgreSQL connection string is not configured.");

    /// <summary>
    /// Null or empty values are rejected here, although StoreAsync itself accepts an empty buffer.
    /// The UTF-8 copy is zeroed in the finally block whether the store succeeds or throws.
    /// </summary>
    public async Task<ZatcaStoredSecret> StoreUtf8Async(long egsUnitId, string purpose, string value, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(value)) throw new InvalidOperationException("ZATCA_SECRET_VALUE_REQUIRED");
        ValidatePurpose(purpose);
        byte[] plain = Encoding.UTF8.GetBytes(value);
        try { return await StoreAsync(egsUnitId, purpose, plain, ct); }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    public async Task<ZatcaStoredSecret> StoreAsync(long egsUnitId, string purpose, ReadOnlyMemory<byte> value, CancellationToken ct)
    {
        ValidatePurpose(purpose);
        await using NpgsqlConnection cn = new(_connectionString);
        await cn.OpenAsync(ct);
        // createIfMissing lets the first store create the keyring, but ReadKeyAsync inserts a key
        // only while the secret table is empty.
        var (key, keyVersion) = await ReadKeyAsync(cn, ct, createIfMissing: true);
        // A fresh random 12-byte nonce is made for each write. The upsert replaces the nonce
        // together with the ciphertext, so every row keeps the nonce it was encrypted with.
        byte[] nonce = RandomNumberGenerator.GetBytes(12);
        byte[] cipher = new byte[value.Length]; byte[] tag = new byte[16];
        try
        {
            using AesGcm gcm = new(key, tagSizeInBytes: 16);
            // The associated data ties the ciphertext to this unit, purpose and key version. Bytes
            // copied to another unit's or purpose's row then fail authentication on read.
            gcm.Encrypt(nonce, value.Span, cipher, tag, Aad(egsUnitId, purpose, keyVersion));
            // The fingerprint is the 64-character lowercase hex SHA-256 of the plaintext; it is
            // both stored and returned.
            string fingerprint = Convert.ToHexString(SHA256.HashData(value.Span)).ToLowerInvariant();
            await using NpgsqlCommand c = cn.CreateCommand();
            // There is one row per (egs_unit_id, purpose). Storing again overwrites that row, and
            // RETURNING yields the existing row's id.
            c.CommandText = """
INSERT INTO pritezo.zatca_secret_store(egs_unit_id,purpose,key_version,nonce,ciphertext,auth_tag,value_fingerprint)
VALUES(@egs,@purpose,@version,@nonce,@cipher,@tag,@fingerprint)
ON CONFLICT(egs_unit_id,purpose) DO UPDATE SET key_version=excluded.key_version,nonce=excluded.nonce,
  ciphertext=excluded.ciphertext,auth_tag=excluded.auth_tag,value_fingerprint=excluded.value_fingerprint,updated_at=now()
RETURNING id
""";
            c.Parameters.AddWithValue("egs", NpgsqlDbType.Bigint, egsUnitId); c.Parameters.AddWithValue("purpose", NpgsqlDbType.Varchar, purpose);
            c.Parameters.AddWithValue("version", NpgsqlDbType.Integer, keyVersion); c.Parameters.AddWithValue("nonce", NpgsqlDbType.Bytea, nonce);
            c.Parameters.AddWithValue("cipher", NpgsqlDbType.Bytea, cipher); c.Parameters.AddWithValue("tag", NpgsqlDbType.Bytea, tag);
            c.Parameters.AddWithValue("fingerprint", NpgsqlDbType.Varchar, fingerprint);
            long id = Convert.ToInt64(await c.ExecuteScalarAsync(ct));
            return new ZatcaStoredSecret(id, fingerprint);
        }
        finally { CryptographicOperations.ZeroMemory(key); CryptographicOperations.ZeroMemory(cipher); CryptographicOperations.ZeroMemory(tag); }
    }

    public async Task<byte[]> ReadAsync(long egsUnitId, string purpose, CancellationToken ct)
    {
        ValidatePurpose(purpose);
        await using NpgsqlConnection cn = new(_connectionString); await cn.OpenAsync(ct);
        await using NpgsqlCommand c = cn.CreateCommand();
        c.CommandText = "SELECT key_version,nonce,ciphertext,auth_tag FROM pritezo.zatca_secret_store WHERE egs_unit_id=@egs AND purpose=@purpose";
        c.Parameters.AddWithValue("egs", NpgsqlDbType.Bigint, egsUnitId); c.Parameters.AddWithValue("purpose", NpgsqlDbType.Varchar, purpose);
        await using var r = await c.ExecuteReaderAsync(ct);
        // No row means nothing was stored for this unit and purpose.
        if (!await r.ReadAsync(ct)) throw new InvalidOperationException("ZATCA_SECRET_NOT_FOUND");
        int version = r.GetInt32(0); byte[] nonce = (byte[])r.GetValue(1), cipher = (byte[])r.GetValue(2), tag = (byte[])r.GetValue(3);
        // The reader is closed first because the connection cannot run ReadKeyAsync's command
        // while a reader is still open.
        await r.CloseAsync();
        var (key, actualVersion) = await ReadKeyAsync(cn, ct);
        // ReadKeyAsync is called without createIfMissing, so an empty keyring throws
        // ZATCA_VAULT_KEY_MISSING. A row written under another key version throws before any
        // decryption, with the key zeroed.
        if (version != actualVersion) { CryptographicOperations.ZeroMemory(key); throw new InvalidOperationException("ZATCA_VAULT_KEY_VERSION_MISMATCH"); }
        byte[] plain = new byte[cipher.Length];
        try
        {
            using AesGcm gcm = new(key, 16);
            // Decrypt checks the tag over the ciphertext and associated data. Tampering or a
            // mismatched unit or purpose raises CryptographicException, which the catch turns into
            // an integrity error after clearing the output. The returned array is not zeroed here.
            gcm.Decrypt(nonce, cipher, tag, plain, Aad(egsUnitId, purpose, version));
            return plain;
        }
        catch (CryptographicException) { CryptographicOperations.ZeroMemory(plain); throw new InvalidOperationException("ZATCA_SECRET_INTEGRITY_FAILED"); }
        finally { CryptographicOperations.ZeroMemory(key); CryptographicOperations.ZeroMemory(cipher); CryptographicOperations.ZeroMemory(tag); }
    }

    public async Task<ZatcaVaultStatus> GetStatusAsync(CancellationToken ct)
    {
        await using NpgsqlConnection cn = new(_connectionString); await cn.OpenAsync(ct);
        await using NpgsqlCommand c = cn.CreateCommand();
        c.CommandText = """
SELECT k.algorithm,k.key_version,(SELECT count(*) FROM pritezo.zatca_secret_store)
  FROM pritezo.zatca_keyring k WHERE k.id=1
""";
        await using var r = await c.ExecuteReaderAsync(ct);
        // Without keyring row 1, the status reports an uninitialised vault with an empty algorithm
        // and zero counts.
        if (!await r.ReadAsync(ct)) return new ZatcaVaultStatus(false, "", 0, 0, true, "خزنة الأسرار غير مهيأة.");
        // count(*) returns bigint, so the secret count goes through Convert.ToInt32 rather than
        // GetInt32.
        return new ZatcaVaultStatus(true, r.GetString(0), r.GetInt32(1), Convert.ToInt32(r.GetValue(2)), true, "تنتقل الخزنة مع النسخة الكاملة من PostgreSQL؛ يجب حماية ملف النسخة الاحتياطية.");
    }

    public async Task<bool> SelfTestAsync(CancellationToken ct)
    {
        await using NpgsqlConnection cn = new(_connectionString); await cn.OpenAsync(ct);
        // Running the self-test on an empty vault creates the keyring as a side effect.
        var (key, keyVersion) = await ReadKeyAsync(cn, ct, createIfMissing: true);
        byte[] sample = RandomNumberGenerator.GetBytes(64), cipher = new byte[64], plain = new byte[64], nonce = RandomNumberGenerator.GetBytes(12), tag = new byte[16];
        try
        {
            using AesGcm gcm = new(key, 16); byte[] aad = Encoding.UTF8.GetBytes($"PRITEZO-ZATCA-SELFTEST|{keyVersion}");
            // Round-trips 64 random bytes using a separate associated-data prefix, so no stored
            // row is touched. A decrypt failure throws instead of returning false.
            gcm.Encrypt(nonce, sample, cipher, tag, aad); gcm.Decrypt(nonce, cipher, tag, plain, aad);
            return CryptographicOperations.FixedTimeEquals(sample, plain);
        }
        finally { foreach (byte[] b in new[] { key, sample, cipher, plain, tag }) CryptographicOperations.ZeroMemory(b); }
    }

    /// <summary>
    /// For example, unit 42, PRIVATE_KEY and version 1 give "PRITEZO-ZATCA|42|PRIVATE_KEY|1". Any
    /// change to this format makes every existing row fail authentication.
    /// </summary>
    private static byte[] Aad(long egsUnitId, string purpose, int keyVersion)
        => Encoding.UTF8.GetBytes($"PRITEZO-ZATCA|{egsUnitId}|{purpose}|{keyVersion}");

    /// <summary>
    /// Only these four exact, case-sensitive strings are accepted.
    /// </summary>
    private static void ValidatePurpose(string purpose)
    { if (purpose is not ("PRIVATE_KEY" or "COMPLIANCE_SECRET" or "PRODUCTION_SECRET" or "RECOVERY_TEST")) throw new InvalidOperationException("ZATCA_SECRET_PURPOSE_INVALID"); }
    /// <summary>
    /// The keyring is a single row with id 1.
    /// </summary>
    private static async Task<(byte[] Key, int Version)> ReadKeyAsync(NpgsqlConnection cn, CancellationToken ct, bool createIfMissing = false)
    {
        await using (NpgsqlCommand c = cn.CreateCommand())
        {
            c.CommandText = "SELECT master_key,key_version FROM pritezo.zatca_keyring WHERE id=1";
            await using var r = await c.ExecuteReaderAsync(ct);
            if (await r.ReadAsync(ct)) return ((byte[])r.GetValue(0), r.GetInt32(1));
        }
        if (!createIfMissing) throw new InvalidOperationException("ZATCA_VAULT_KEY_MISSING");
        byte[] generated = RandomNumberGenerator.GetBytes(32);
        try
        {
            await using NpgsqlCommand insert = cn.CreateCommand();
            // The key is inserted only when no secrets exist, so a new key is never created beside
            // ciphertexts encrypted under a vanished one. ON CONFLICT DO NOTHING means that when
            // two callers race, the losing caller's generated key is discarded.
            insert.CommandText = """
INSERT INTO pritezo.zatca_keyring(id,algorithm,key_version,master_key)
SELECT 1,'AES-256-GCM',1,@key
 WHERE NOT EXISTS(SELECT 1 FROM pritezo.zatca_secret_store)
ON CONFLICT(id) DO NOTHING
""";
            insert.Parameters.AddWithValue("key", NpgsqlDbType.Bytea, generated);
            await insert.ExecuteNonQueryAsync(ct);
        }
        finally { CryptographicOperations.ZeroMemory(generated); }
        await using NpgsqlCommand reread = cn.CreateCommand();
        reread.CommandText = "SELECT master_key,key_version FROM pritezo.zatca_keyring WHERE id=1";
        await using var verify = await reread.ExecuteReaderAsync(ct);
        // The reread returns whichever key is stored, including one inserted concurrently. No row
        // here means the insert was skipped because secrets already exist.
        if (!await verify.ReadAsync(ct)) throw new InvalidOperationException("ZATCA_VAULT_KEY_MISSING_WITH_EXISTING_SECRETS");
        return ((byte[])verify.GetValue(0), verify.GetInt32(1));
    }
}
