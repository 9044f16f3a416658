/*
 * Runs the migration service three times against one fresh test database. The first run applies
 * every migration and records each in public.pritezo_schema_migrations under the configured
 * application version. The second run applies none and still reports ready. After one stored
 * checksum is altered, the third run throws with that migration's sequence number and reports not
 * ready with the same message as its error.
 */
using DalviVex.Api.Data;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Npgsql;

namespace DalviVex.Api.Tests;

public sealed class DatabaseMigrationTests
{
    [Fact]
    public async Task Base_schema_takes_every_migration_once_and_a_changed_one_is_refused()
    {
        await using var database = await TestDatabase.CreateAsync();
        var settings = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["PostgreSQL:ConnectionString"] = database.ConnectionString,
            ["Updates:CurrentVersion"] = "130.231",
        }).Build();

        var first = new DatabaseMigrationService(settings, NullLogger<DatabaseMigrationService>.Instance);
        await first.MigrateAsync();
        Assert.True(first.Status.Ready);
        Assert.Null(first.Status.Error);
        var applied = first.Status.AppliedCount;
        await using var cn = new NpgsqlConnection(database.ConnectionString);
        await cn.OpenAsync();
        await using (var count = new NpgsqlCommand("SELECT count(*) FROM public.pritezo_schema_migrations WHERE application_version = '130.231'", cn))
            Assert.Equal((long)applied, await count.ExecuteScalarAsync());
        Assert.True(applied > 10);

        var second = new DatabaseMigrationService(settings, NullLogger<DatabaseMigrationService>.Instance);
        await second.MigrateAsync();
        Assert.True(second.Status.Ready);
        // A new service over the same database finds every migration already recorded and applies
        // zero.
        Assert.Equal(0, second.Status.AppliedCount);

        // Altering the stored checksum of migration 130148 makes the record disagree with the
        // migration it describes.
        await using (var change = new NpgsqlCommand("UPDATE public.pritezo_schema_migrations SET checksum = 'CHANGED' WHERE sequence = 130148", cn))
            await change.ExecuteNonQueryAsync();
        var third = new DatabaseMigrationService(settings, NullLogger<DatabaseMigrationService>.Instance);
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => third.MigrateAsync());
        Assert.Equal("DATABASE_MIGRATION_CHECKSUM_MISMATCH:130148", refused.Message);
        // The failed run leaves Status not ready, with Error equal to the exception message.
        Assert.False(third.Status.Ready);
        Assert.Equal(refused.Message, third.Status.Error);
    }
}
