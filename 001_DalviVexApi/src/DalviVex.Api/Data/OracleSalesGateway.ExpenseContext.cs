/*
 * Declares private nested record types inside the sales gateway class.
 */
using Npgsql;
using DalviVex.Api.Contracts;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway : IOracleSalesGateway
{
    private sealed partial record PurchasePriced;

    /// <summary>
    /// Positional record with value equality over Act, Pox and Supplier.
    /// </summary>
    private sealed record ExpenseCtx(long Act, long Pox, string Supplier);

}
