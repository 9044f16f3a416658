/*
 * Immutable record of one user for administration: identity, activity, warehouse and branch
 * assignments, status and permission flags, and an optional discount validity window.
 */
namespace DalviVex.Api.Contracts;

public sealed record UserAdminRow(long UserNo, string LoginName, string DisplayName, string? Phone, long ActivityNo, long WarehouseNo, int BranchNo, bool Locked, bool Deleted, bool Manager, bool AllowChangePrice, bool AllowAllCustomers, bool WhatsAppOptIn, long? CashAccountNo, bool AllowDiscount, decimal MaxDiscountPercent, DateTime? DiscountValidFrom, DateTime? DiscountValidTo);
