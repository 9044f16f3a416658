namespace DalviVex.Api.Contracts;

/// <summary>One line of a sale return request.</summary>
/// <param name="PharmacyScans">Optional scan codes that select which lot(s) the returned quantity
/// restocks.</param>
public sealed record SaleReturnLineRequest(
    long ItemNo,
    string Barcode,
    decimal Quantity,
    IReadOnlyList<string>? PharmacyScans = null);

/// <summary>A sale return referencing the original invoice it is returned against.</summary>
/// <param name="UserNo">Who performs the return.</param>
/// <param name="OriginalSaleNo">Number of the original sale being returned.</param>
public sealed record SaleReturnRequest(
    string? RequestId,
    string? DeviceId,
    long UserNo,
    long OriginalSaleNo,
    IReadOnlyList<SaleReturnLineRequest> Lines);

/// <summary>Echo of a recorded sale return.</summary>
/// <param name="ReturnInvoiceNo">The return bill's own display number.</param>
/// <param name="PdfUrl">Link to a printable form of the return, when one is available.</param>
public sealed record SaleReturnResponse(
    long ReturnNo,
    string ReturnInvoiceNo,
    long OriginalSaleNo,
    int TypeOp,
    decimal NetAmount,
    decimal TaxAmount,
    decimal GrandTotal,
    string? PdfUrl = null);
