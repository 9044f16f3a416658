using DalviVex.Api.Data;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Npgsql;

namespace DalviVex.Api.Tests;

// A fresh database copied from the one made from pritezo-base.sql, whose connection string
// PRITEZO_TEST_DATABASE names (.ci/run sets it); dropped when the test is done.
public sealed class TestDatabase : IAsyncDisposable
{
    private readonly NpgsqlConnectionStringBuilder template;

    private TestDatabase(NpgsqlConnectionStringBuilder template, string name)
    {
        this.template = template;
        // Without pooling a closed connection really closes, so no idle session stays on the copy.
        ConnectionString = new NpgsqlConnectionStringBuilder(template.ConnectionString) { Database = name, Pooling = false }.ConnectionString;
    }

    public string ConnectionString { get; }

    // Migrates the copy as the API does at start; returns the settings the services read for it.
    public async Task<IConfiguration> MigrateAsync()
    {
        var settings = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["PostgreSQL:ConnectionString"] = ConnectionString,
            ["Updates:CurrentVersion"] = "130.231",
        }).Build();
        await new DatabaseMigrationService(settings, NullLogger<DatabaseMigrationService>.Instance).MigrateAsync();
        return settings;
    }

    public static async Task<TestDatabase> CreateAsync()
    {
        var template = new NpgsqlConnectionStringBuilder(Environment.GetEnvironmentVariable("PRITEZO_TEST_DATABASE")
            ?? throw new InvalidOperationException("PRITEZO_TEST_DATABASE is not set (see README)."));
        // The name is spliced unquoted into CREATE and DROP DATABASE. Lowercase hex from the Guid
        // keeps it a valid identifier, e.g. pritezo_t_3f2a9c01b7de.
        var database = new TestDatabase(template, "pritezo_t_" + Guid.NewGuid().ToString("N")[..12]);
        var name = new NpgsqlConnectionStringBuilder(database.ConnectionString).Database;
        // PostgreSQL copies a template only while no other session is connected to it. That is why
        // this connection goes to "postgres".
        await using var cn = await database.OpenMaintenanceAsync();
        await using (var create = new NpgsqlCommand($"CREATE DATABASE {name} TEMPLATE {template.Database}", cn)) await create.ExecuteNonQueryAsync();
        // A database's own settings (its search_path) are not copied with the template.
        var settings = new List<string>();
        // setrole = 0 keeps the database-wide settings and leaves out per-role ones.
        await using (var read = new NpgsqlCommand(
            "SELECT unnest(setconfig) FROM pg_db_role_setting s JOIN pg_database d ON d.oid = s.setdatabase WHERE d.datname = @name AND s.setrole = 0", cn))
        {
            read.Parameters.AddWithValue("name", template.Database!);
            await using var reader = await read.ExecuteReaderAsync();
            while (await reader.ReadAsync()) settings.Add(reader.GetString(0));
        }
        foreach (var setting in settings)
        {
            // Splits at the first '=' only: "search_path=app, public" gives "search_path" and
            // "app, public".
            var parts = setting.Split('=', 2);
            // set_config sets the value for the session (false: not just the transaction), and
            // FROM CURRENT copies it. So the value travels as a parameter and only the name is
            // spliced.
            await using var set = new NpgsqlCommand($"SELECT set_config(@name, @value, false); ALTER DATABASE {name} SET {parts[0]} FROM CURRENT", cn);
            set.Parameters.AddWithValue("name", parts[0]);
            set.Parameters.AddWithValue("value", parts[1]);
            await set.ExecuteNonQueryAsync();
        }
        return database;
    }

    public async ValueTask DisposeAsync()
    {
        await using var cn = await OpenMaintenanceAsync();
        var name = new NpgsqlConnectionStringBuilder(ConnectionString).Database;
        await using var drop = new NpgsqlCommand($"DROP DATABASE IF EXISTS {name} WITH (FORCE)", cn);
        // An autovacuum worker on the copy belongs to the superuser and cannot be ended by the test role: wait for it.
        for (var attempt = 0; ; attempt++)
        {
            // About 5 s of retries, 250 ms apart. After 20 the PostgresException escapes.
            try { await drop.ExecuteNonQueryAsync(); return; }
            catch (PostgresException) when (attempt < 20) { await Task.Delay(250); }
        }
    }

    private async Task<NpgsqlConnection> OpenMaintenanceAsync()
    {
        var cn = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(template.ConnectionString) { Database = "postgres", Pooling = false }.ConnectionString);
        await cn.OpenAsync();
        return cn;
    }
}
