/*
 * Immutable record of invoice printing and sale-screen options.
 */
namespace DalviVex.Api.Contracts;
/// <summary>
/// BusinessActivity defaults to "retail" when the caller omits it.
/// </summary>
public sealed record InvoiceReportSettings(string ReportName,int Copies,bool AskBeforePrint,bool ShowPaymentMenu,decimal?MaxSale,bool ShowSaveMessage,bool AutoNewInvoice,bool ShowSaleModeSelector,string BusinessActivity="retail");
