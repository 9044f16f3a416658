/*
 * Immutable record for one item movement line, where the other warehouse number and the party name
 * may be null.
 */
namespace DalviVex.Api.Contracts;

public sealed record ItemMovementRow(
    long DocumentNo,
    DateTime Date,
    int OperationType,
    string OperationName,
    decimal Quantity,
    decimal UnitPrice,
    decimal Cost,
    long? OtherWarehouseNo,
    string? PartyName,
    decimal RunningBalance);
