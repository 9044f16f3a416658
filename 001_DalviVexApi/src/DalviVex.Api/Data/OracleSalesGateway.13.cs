using Npgsql;
using DalviVex.Api.Contracts;
using Zatca.EInvoice.SDK;
using Zatca.EInvoice.SDK.Contracts;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway : IOracleSalesGateway
{
    private sealed partial record PurchasePriced;

    private sealed record ExpenseCtx(long Act, long Pox, string Supplier);

}
