/*
 * Record types for one jewelry sale option and a per-category save request.
 */
using Npgsql;
using NpgsqlTypes;
namespace DalviVex.Api.Data;
public sealed record JewelrySaleOption(string Name,bool IsDefault);
public sealed record JewelrySaleOptionsSaveRequest(long UserNo,string Category,IReadOnlyList<JewelrySaleOption> Options);
