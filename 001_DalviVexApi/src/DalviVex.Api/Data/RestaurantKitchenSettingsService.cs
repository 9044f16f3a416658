/*
 * Stores and reads kitchen printer settings in a PostgreSQL jsonb table, keyed by activity kind
 * and by the caller's warehouse rather than by user. Each public call opens a connection through
 * Open, which ensures the table exists, then looks up the caller's warehouse and manager flag
 * through UserScope. Save checks the whole request before touching the database, requires the
 * manager flag and upserts one row; Get returns the stored JSON or built-in defaults.
 */
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Npgsql;
using NpgsqlTypes;

namespace DalviVex.Api.Data;

public sealed record RestaurantKitchenSettingsRequest(
    long UserNo,
    string Kind,
    Dictionary<int,string> Categories,
    string Fallback,
    int Copies,
    string DefaultOrderType);

public sealed class RestaurantKitchenSettingsService
{
    private readonly IConfiguration cfg;

    public RestaurantKitchenSettingsService(IConfiguration configuration) => cfg = configuration;

    /// <summary>
    /// The CREATE TABLE IF NOT EXISTS runs on every open, so later queries never hit a missing
    /// table; if it fails, the connection is disposed before rethrowing, so callers only ever
    /// receive an open, ready connection.
    /// </summary>
    private async Task<NpgsqlConnection> Open(CancellationToken ct)
    {
        var connection = new NpgsqlConnection(cfg["PostgreSQL:ConnectionString"]);
        await connection.OpenAsync(ct);
        try
        {
            await using var schema = new NpgsqlCommand(
                @"CREATE TABLE IF NOT EXISTS public.pritezo_restaurant_kitchen_settings (
    kind varchar(20) NOT NULL,
    warehouse_no bigint NOT NULL,
    settings jsonb NOT NULL,
    updated_by bigint NOT NULL,
    updated_at timestamptz NOT NULL DEFAULT now(),
    PRIMARY KEY(kind, warehouse_no));",
                connection);
            await schema.ExecuteNonQueryAsync(ct);
            return connection;
        }
        catch
        {
            await connection.DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// The match is exact and case-sensitive, so "Restaurant" throws.
    /// </summary>
    private static string ValidKind(string kind) => kind is "restaurant" or "shisha"
        ? kind
        : throw new ArgumentException("نوع نشاط التحضير غير صحيح.");

    /// <summary>
    /// Locked or deleted users match no row and throw. A NULL warehouse becomes 0, which both
    /// callers reject, and admin is true only when the manager value converts to exactly 1.
    /// </summary>
    private static async Task<(long warehouse,bool admin)> UserScope(NpgsqlConnection connection,long userNo,CancellationToken ct)
    {
        await using var command=new NpgsqlCommand(
            @"SELECT COALESCE(F_POX,0),COALESCE(MANAGER,0)
FROM USERS WHERE US_NO=@u AND COALESCE(US_LOCK,0)=0
    AND COALESCE(US_DELETE,0)=0",connection);
        command.Parameters.AddWithValue("u",userNo);
        await using var reader=await command.ExecuteReaderAsync(ct);
        if(!await reader.ReadAsync(ct)) throw new InvalidOperationException("المستخدم غير متاح.");
        return(reader.GetInt64(0),Convert.ToInt32(reader.GetValue(1))==1);
    }

    public async Task<object> Get(long userNo,string kind,CancellationToken ct)
    {
        kind=ValidKind(kind);
        await using var connection=await Open(ct);
        var user=await UserScope(connection,userNo,ct);
        if(user.warehouse<=0) throw new InvalidOperationException("حدد مخزن المستخدم أولاً.");
        await using var command=new NpgsqlCommand(
            @"SELECT settings::text,updated_at FROM public.pritezo_restaurant_kitchen_settings
WHERE kind=@kind AND warehouse_no=@warehouse",connection);
        command.Parameters.AddWithValue("kind",kind);
        command.Parameters.AddWithValue("warehouse",user.warehouse);
        await using var reader=await command.ExecuteReaderAsync(ct);
        // With no stored row the caller gets found=false plus defaults: one copy, dine_in, no
        // category mappings and a null fallback.
        if(!await reader.ReadAsync(ct))
            return new {found=false,categories=new Dictionary<int,string>(),fallback=default(string),
                copies=1,defaultOrderType="dine_in"};
        // Cloning keeps the returned element valid after the document is disposed when the method
        // returns.
        using var document=JsonDocument.Parse(reader.GetString(0));
        return new {found=true,settings=document.RootElement.Clone(),
            updatedAt=reader.GetDateTime(1)};
    }

    public async Task<object> Save(RestaurantKitchenSettingsRequest request,CancellationToken ct)
    {
        var kind=ValidKind(request.Kind);
        // A null category map fails here, as do more than 200 entries, any key of zero or below, a
        // non-empty but invalid fallback, copies outside 1 to 5, or an unknown order type.
        bool invalid=request.Categories==null||request.Categories.Count>200
            ||request.Categories.Any(pair=>pair.Key<=0||!ValidPrinter(pair.Value))
            ||(!string.IsNullOrEmpty(request.Fallback)
                &&!ValidPrinter(request.Fallback))
            ||request.Copies is<1 or>5
            ||request.DefaultOrderType is not("dine_in"or"takeaway"or"delivery");
        if(invalid) throw new ArgumentException("إعدادات طابعات التحضير غير صحيحة.");
        await using var connection=await Open(ct);
        var user=await UserScope(connection,request.UserNo,ct);
        // The manager check comes before the warehouse check, so a non-manager without a warehouse
        // gets the access error.
        if(!user.admin)
            throw new UnauthorizedAccessException("حفظ طابعات التحضير متاح لمدير النظام فقط.");
        if(user.warehouse<=0) throw new InvalidOperationException("حدد مخزن المستخدم أولاً.");
        // Category keys become strings because JSON object keys are strings, so {5: "tablet|K1"}
        // is stored as "5": "tablet|K1".
        var payload=JsonSerializer.Serialize(new
        {
            categories=request.Categories
                .ToDictionary(pair=>pair.Key.ToString(),pair=>pair.Value),
            fallback=request.Fallback,
            copies=request.Copies,
            defaultOrderType=request.DefaultOrderType
        });
        await using var command=new NpgsqlCommand(
            @"INSERT INTO public.pritezo_restaurant_kitchen_settings
    (kind,warehouse_no,settings,updated_by,updated_at)
VALUES(@kind,@warehouse,@settings,@user,now())
ON CONFLICT(kind,warehouse_no) DO UPDATE SET
    settings=EXCLUDED.settings,updated_by=EXCLUDED.updated_by,updated_at=now()",connection);
        command.Parameters.AddWithValue("kind",kind);
        command.Parameters.AddWithValue("warehouse",user.warehouse);
        // The payload is a string, so the parameter is typed as jsonb explicitly rather than left
        // to inference.
        command.Parameters.Add("settings",NpgsqlDbType.Jsonb).Value=payload;
        command.Parameters.AddWithValue("user",request.UserNo);
        await command.ExecuteNonQueryAsync(ct);
        return new {ok=true};
    }

    /// <summary>
    /// A value must be 250 characters or fewer, start with "server|" or "tablet|", and have
    /// non-blank text after the first pipe. For example, "tablet| K1 " passes, while "server|" and
    /// "usb|x" fail.
    /// </summary>
    private static bool ValidPrinter(string printer)
    {
        if(string.IsNullOrWhiteSpace(printer)||printer.Length>250)
            return false;
        if(printer.StartsWith("server|",StringComparison.Ordinal))
        {
            var serverValue=printer[(printer.IndexOf('|')+1)..];
            return serverValue.Trim().Length>0;
        }
        return printer.StartsWith("tablet|",StringComparison.Ordinal)
            &&printer[(printer.IndexOf('|')+1)..].Trim().Length>0;
    }
}
