/*
 * Immutable positional records carry requests and setup data for cash-movement reports, voucher
 * activities, voucher account roots and account lookups; they hold values only, with no checks or
 * behavior.
 */
namespace DalviVex.Api.Contracts;

/// <summary>
/// From and To are required, while the nullable members may be left unset.
/// </summary>
public sealed record CashMovementWhatsAppRequest(
    long UserNo,
    DateTime From,
    DateTime To,
    long? WarehouseNo,
    long? SelectedUserNo,
    string? Phone,
    string? PaperSize,
    string? WarehouseName,
    string? UserName);

public sealed record AccountingVoucherSetup(
    long DefaultActivityNo,
    IReadOnlyList<MasterLookup> Activities);

public sealed record VoucherAccountRootSetup(
    IReadOnlyList<MasterLookup> ReceiptRoots,
    IReadOnlyList<MasterLookup> PaymentRoots);

/// <summary>
/// Receipt and payment root numbers travel as separate lists.
/// </summary>
public sealed record VoucherAccountRootRequest(
    long UserNo,
    IReadOnlyList<long> ReceiptRootNos,
    IReadOnlyList<long> PaymentRootNos);

/// <summary>
/// Nature is nullable, while Balance is always present.
/// </summary>
public sealed record AccountingAccountLookup(
    long No,
    string Name,
    decimal Balance,
    string? Nature);
