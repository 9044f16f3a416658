/*
 * Keeps one shop-wide jewelry invoice layout choice in the PostgreSQL row with id 1. Reads return
 * "weight_columns" only when that exact value is stored, and "classic" otherwise. Saves check the
 * value, confirm inside a transaction that the user is an undeleted manager, then upsert row 1 and
 * commit.
 */
using Npgsql;
using NpgsqlTypes;
namespace DalviVex.Api.Data;
public sealed record JewelryInvoiceLayoutSaveRequest(long UserNo,string Layout);
public sealed class JewelryInvoiceLayoutService
{
    readonly string _connectionString;
    /// <summary>
    /// Throws at construction when the setting is absent, so a missing connection string fails
    /// before any query runs.
    /// </summary>
    public JewelryInvoiceLayoutService(Microsoft.Extensions.Configuration.IConfiguration configuration)=>_connectionString=configuration["PostgreSQL:ConnectionString"]??throw new InvalidOperationException("PostgreSQL connection string is not configured.");
    public async Task<string> ReadAsync(CancellationToken ct)
    {
        await using var connection=new NpgsqlConnection(_connectionString);await connection.OpenAsync(ct);
        await using var read=connection.CreateCommand();read.CommandText="SELECT layout FROM pritezo.jewelry_invoice_layout WHERE id=1";
        // A missing row makes ExecuteScalarAsync return null, so the null-conditional comparison
        // falls through to "classic".
        return (await read.ExecuteScalarAsync(ct))?.ToString()=="weight_columns"?"weight_columns":"classic";
    }
    public async Task<string> SaveAsync(JewelryInvoiceLayoutSaveRequest request,CancellationToken ct)
    {
        // Validation runs before any connection opens.
        if(request.Layout is not ("classic" or "weight_columns")) throw new InvalidOperationException("JEWELRY_INVOICE_LAYOUT_INVALID");
        await using var connection=new NpgsqlConnection(_connectionString);await connection.OpenAsync(ct);await using var transaction=await connection.BeginTransactionAsync(ct);
        await using(var permission=connection.CreateCommand())
        {
            permission.Transaction=transaction;permission.CommandText="SELECT COALESCE(manager,0)=1 FROM pritezo.users WHERE us_no=@user_no AND COALESCE(us_delete,0)=0";
            permission.Parameters.Add("user_no",NpgsqlDbType.Bigint).Value=request.UserNo;
            // An unknown or deleted user yields null and a non-manager yields false, so both throw
            // before the upsert and nothing is committed.
            if(await permission.ExecuteScalarAsync(ct) is not true) throw new UnauthorizedAccessException("JEWELRY_INVOICE_LAYOUT_MANAGER_REQUIRED");
        }
        await using(var command=connection.CreateCommand())
        {
            command.Transaction=transaction;
            // On conflict the existing id 1 row is updated, so repeated saves never add rows.
            command.CommandText="INSERT INTO pritezo.jewelry_invoice_layout(id,layout) VALUES(1,@layout) ON CONFLICT(id) DO UPDATE SET layout=EXCLUDED.layout";
            command.Parameters.Add("layout",NpgsqlDbType.Varchar).Value=request.Layout;
            await command.ExecuteNonQueryAsync(ct);
        }
        await transaction.CommitAsync(ct);
        return request.Layout;
    }
}
