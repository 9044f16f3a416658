using Npgsql;
using NpgsqlTypes;
using DalviVex.Api.Contracts;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway
{
    public Task<ItemImportResult> ImportAdminItemsAsync(ItemImportRequest request, bool commit, CancellationToken ct) => throw new NotImplementedException();
    public Task DeleteReservationAsync(long userNo, long reservationNo, CancellationToken ct) => throw new NotImplementedException();
    public Task<SaleReturnResponse> PostSaleReturnAsync(SaleReturnRequest request, CancellationToken ct) => throw new NotImplementedException();
    public Task<QuotePostResponse> SaveQuoteAsync(QuoteDraftRequest request, CancellationToken ct) => throw new NotImplementedException();
    public Task<IReadOnlyList<PurchaseSearchRow>> SearchPurchaseReturnsAsync(long userNo, long? supplierNo, DateTime? from, DateTime? to, string? itemQuery, int? confirmed, CancellationToken ct) => throw new NotImplementedException();
    public Task<PurchaseResponse> UpdatePurchaseReturnAsync(long returnNo, PurchaseReturnRequest request, CancellationToken ct) => throw new NotImplementedException();
}
