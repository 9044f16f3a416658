/*
 * Declares immutable positional records that carry inventory reference data and item unit prices;
 * they hold no logic, so equality and construction come from the record type.
 */
namespace DalviVex.Api.Contracts;

public sealed record InventoryReferenceRow(
    long No,
    string Name,
    string Note,
    long? ActivityNo,
    string ActivityName,
    int Type,
    bool Visible,
    bool AllowNegativeStock,
    bool PostAccountingEntries,
    decimal Factor);

/// <summary>
/// Differs from the row shape by adding UserNo, making No nullable and omitting ActivityName.
/// </summary>
public sealed record InventoryReferenceSaveRequest(
    long UserNo,
    long? No,
    string Name,
    string Note,
    long? ActivityNo,
    int Type,
    bool Visible,
    bool AllowNegativeStock,
    bool PostAccountingEntries,
    decimal Factor);

public sealed record ItemUnitRow(
    string Barcode,
    long UnitNo,
    string UnitName,
    decimal Factor,
    decimal RetailBeforeTax,
    decimal WholesaleBeforeTax,
    decimal RetailInclusive,
    decimal WholesaleInclusive,
    long? SerialNo,
    bool IsDefault);
