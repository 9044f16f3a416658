/*
 * Immutable records that carry user administration data: a user save request, the lookup lists
 * offered when editing a user, and a password change.
 */
namespace DalviVex.Api.Contracts;

/// <summary>
/// Callers that omit the trailing arguments get WhatsApp opt-in and discounts allowed, a 100
/// percent maximum discount, and no cash account or discount dates.
/// </summary>
public sealed record UserAdminSaveRequest(
    long ActorUserNo,
    long? UserNo,
    string? LoginName,
    string? DisplayName,
    string Phone,
    long ActivityNo,
    long WarehouseNo,
    int BranchNo,
    bool Locked,
    bool Deleted,
    bool Manager,
    bool AllowChangePrice,
    bool AllowAllCustomers,
    string NewPassword,
    bool WhatsAppOptIn = true,
    long? CashAccountNo = null,
    bool AllowDiscount = true,
    decimal MaxDiscountPercent = 100m,
    DateTime? DiscountValidFrom = null,
    DateTime? DiscountValidTo = null);

public sealed record UserAdminSetup(
    IReadOnlyList<MasterLookup> Activities,
    IReadOnlyList<MasterLookup> Warehouses,
    IReadOnlyList<MasterLookup> PermissionGroups,
    IReadOnlyList<MasterLookup> CashAccounts);

/// <summary>
/// The acting user and the target user are separate fields, so the two may differ.
/// </summary>
public sealed record PasswordChangeRequest(
    long ActorUserNo,
    long UserNo,
    string CurrentPassword,
    string NewPassword);
