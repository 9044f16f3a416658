/*
 * Immutable records describing per-user window permissions and sales-rep group assignments; each
 * save request names both the acting user and the target user alongside the rows or group numbers.
 */
namespace DalviVex.Api.Contracts;

public sealed record UserPermissionRow(long GroupNo, string GroupName, long WindowNo, int Order, string Title, string FormName, bool View, bool Query, bool Insert, bool Update, bool Delete);

public sealed record UserPermissionsSaveRequest(long ActorUserNo, long UserNo, IReadOnlyList<UserPermissionRow> Permissions);

public sealed record SalesRepGroupSetup(IReadOnlyList<MasterLookup> Users, IReadOnlyList<SalesRepRegionRow> Groups);

/// <summary>
/// CurrentUserNo and CurrentUserName are nullable, so a group row can carry no current user.
/// </summary>
public sealed record SalesRepRegionRow(long GroupNo, string GroupName, long? CurrentUserNo, string? CurrentUserName);

public sealed record SalesRepGroupsSaveRequest(long ActorUserNo, long UserNo, IReadOnlyList<long> GroupNos);
