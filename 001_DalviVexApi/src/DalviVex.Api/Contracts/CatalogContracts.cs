/*
 * Immutable records for a navigation menu (groups of screens, each with five permission flags) and
 * an opening-inventory request holding a header plus item lines.
 */
namespace DalviVex.Api.Contracts;

public sealed record NavigationPermission(
    bool View,
    bool Query,
    bool Insert,
    bool Update,
    bool Delete);

public sealed record NavigationScreen(
    long WindowNo,
    int Order,
    string Title,
    string FormName,
    NavigationPermission Permission);

public sealed record NavigationGroup(
    long GroupNo,
    string Title,
    string EnglishTitle,
    IReadOnlyList<NavigationScreen> Screens);

/// <summary>
/// Record equality compares Lines by list reference, not by contents, and nothing here stops the
/// list from being empty.
/// </summary>
public sealed record OpeningInventoryRequest(
    long UserNo,
    long WarehouseNo,
    int PaymentType,
    string? ReferenceNo,
    string? SupplierName,
    string? Notes,
    IReadOnlyList<OpeningInventoryLine> Lines);

public sealed record OpeningInventoryLine(
    long ItemNo,
    string? Barcode,
    decimal Quantity,
    decimal CostBeforeTax,
    decimal TaxPercent,
    DateTime? ExpiryDate);
