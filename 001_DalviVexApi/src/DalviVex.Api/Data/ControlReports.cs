/*
 * Declares two report records. ControlScopeSetup holds warehouse, region and representative lists
 * as key/value rows, plus a default warehouse and an all-warehouses flag. ControlReport holds
 * columns, positional rows and a summary map.
 */
#pragma warning disable IDE0130
namespace DalviVex.Api.Data;

public sealed record ControlScopeSetup(
    IReadOnlyList<IReadOnlyDictionary<string, object?>> Warehouses,
    IReadOnlyList<IReadOnlyDictionary<string, object?>> Regions,
    IReadOnlyList<IReadOnlyDictionary<string, object?>> Representatives,
    long DefaultWarehouseNo,
    bool CanViewAllWarehouses
);

public sealed record ControlReport(
    IReadOnlyList<string> Columns,
    IReadOnlyList<IReadOnlyList<object?>> Rows,
    IReadOnlyDictionary<string, object?> Summary
);
