/*
 * Declares the asynchronous contract through which the API reads and writes salon, item,
 * inventory, sales, accounting, purchasing, user and settings data, using request and row types
 * from DalviVex.Api.Contracts. Every member returns a Task and takes a CancellationToken, so each
 * call can be awaited and cancelled; nothing here fixes how or where the data is stored. Many
 * members take a userNo or actorUserNo alongside their other arguments, while larger writes arrive
 * as a single request object. A nullable result type marks a lookup that may return null, so
 * callers must check for null before using it.
 */
using DalviVex.Api.Contracts;

namespace DalviVex.Api.Data;

/// <summary>
/// No member exposes a connection, transaction or storage type, so any class that implements these
/// signatures can be substituted, such as a test double.
/// </summary>
public interface IOracleSalesGateway
{
    /// <summary>
    /// The nullable LoginResponse lets an implementation return null instead of a response, so a
    /// caller has to test for null before reading any field of the result.
    /// </summary>
    Task<LoginResponse?> AuthenticateAsync(string userName, string password, CancellationToken cancellationToken);
    Task<CatalogResponse> GetCatalogAsync(long userNo, CancellationToken cancellationToken);
    Task<IReadOnlyList<NavigationGroup>> GetNavigationAsync(long userNo, CancellationToken cancellationToken);
    /// <summary>
    /// activeOnly has no default value, so every caller must state whether the technician list is
    /// filtered.
    /// </summary>
    Task<IReadOnlyList<SalonTechnician>> GetSalonTechniciansAsync(long userNo, bool activeOnly, CancellationToken cancellationToken);
    /// <summary>
    /// Returns the stored SalonTechnician instead of nothing, so a caller can show the stored
    /// record without a second call to GetSalonTechniciansAsync.
    /// </summary>
    Task<SalonTechnician> SaveSalonTechnicianAsync(SalonTechnicianSaveRequest request, CancellationToken cancellationToken);
    Task DeleteSalonTechnicianAsync(long userNo, long technicianNo, CancellationToken cancellationToken);
    /// <summary>
    /// Every filter after userNo is nullable, so any combination may be left unset. What a null
    /// filter means is decided by the implementation, not by this contract.
    /// </summary>
    Task<IReadOnlyList<SalonTaskRow>> GetSalonTasksAsync(long userNo, long? technicianNo, string? status, DateTime? from, DateTime? to, CancellationToken cancellationToken);
    /// <summary>
    /// status is a free string here, so the compiler cannot check it against any fixed set of
    /// values.
    /// </summary>
    Task<SalonTaskRow> UpdateSalonTaskStatusAsync(long userNo, long taskId, string status, CancellationToken cancellationToken);
    /// <summary>
    /// Unlike GetSalonTasksAsync, from and to are required here. Only technicianNo may be null.
    /// </summary>
    Task<IReadOnlyList<SalonTechnicianReportRow>> GetSalonTechnicianReportAsync(long userNo, DateTime from, DateTime to,
        long? technicianNo, CancellationToken cancellationToken);
    Task<ItemAdminSetup> GetItemAdminSetupAsync(long userNo, CancellationToken cancellationToken);
    Task<AutoPartsSetup> GetAutoPartsSetupAsync(long userNo, CancellationToken cancellationToken);
    Task<AutoPartsLookup> SaveAutoPartsLookupAsync(AutoPartsLookupSaveRequest request, CancellationToken cancellationToken);
    /// <summary>
    /// kind is a string that selects which lookup the number no belongs to. A mismatched kind and
    /// no still compile, because both parts are plain values.
    /// </summary>
    Task DeleteAutoPartsLookupAsync(long userNo, string kind, long no, CancellationToken cancellationToken);
    /// <summary>
    /// The nullable result lets the implementation return null for an itemNo it cannot supply, so
    /// callers must handle that case.
    /// </summary>
    Task<AutoPartsItemDetail?> GetAutoPartsItemAsync(long userNo, long itemNo, CancellationToken cancellationToken);
    /// <summary>
    /// The save returns no data, so a caller that needs the stored state must read it back with
    /// GetAutoPartsItemAsync.
    /// </summary>
    Task SaveAutoPartsItemAsync(AutoPartsItemSaveRequest request, CancellationToken cancellationToken);
    Task<IReadOnlyList<AutoPartsCatalogRow>> SearchAutoPartsAsync(long userNo, string? query, long? brandNo, long? modelNo,
        long? originNo, long? qualityNo, CancellationToken cancellationToken);
    Task<IReadOnlyList<ItemAdminRow>> SearchAdminItemsAsync(long userNo, string? query, CancellationToken cancellationToken);
    Task<ItemAdminRow> SaveAdminItemAsync(ItemAdminSaveRequest request, CancellationToken cancellationToken);
    /// <summary>
    /// Two levels of absence exist: the whole tuple may be null, and ContentType may be null even
    /// when Bytes is present. Unlike the save and delete members below, this read takes no userNo.
    /// </summary>
    Task<(byte[] Bytes, string? ContentType)?> GetItemImageAsync(long itemNo, CancellationToken cancellationToken);
    /// <summary>
    /// contentType is non-nullable on save even though the read side allows a null ContentType, so
    /// stored images written through this member always carry a content type argument.
    /// </summary>
    Task SaveItemImageAsync(long userNo, long itemNo, byte[] bytes, string contentType, CancellationToken cancellationToken);
    Task DeleteItemImageAsync(long userNo, long itemNo, CancellationToken cancellationToken);
    /// <summary>
    /// commit is passed apart from the request, so the same ItemImportRequest can be sent with
    /// commit false and then true. Both calls return an ItemImportResult.
    /// </summary>
    Task<ItemImportResult> ImportAdminItemsAsync(ItemImportRequest request, bool commit, CancellationToken cancellationToken);
    Task<ItemAdminRow> UpdateItemSalePricesAsync(ItemSalePriceUpdateRequest request, CancellationToken cancellationToken);
    Task DeleteAdminItemAsync(long userNo, long itemNo, CancellationToken cancellationToken);
    /// <summary>
    /// Parameter order differs across this group. The read takes userNo then formName, and the
    /// delete takes formName then userNo. Both are positional, so callers should name arguments
    /// when changing these calls.
    /// </summary>
    Task<IReadOnlyList<InventoryReferenceRow>> GetInventoryReferencesAsync(long userNo, string formName, string? query, CancellationToken cancellationToken);
    Task<InventoryReferenceRow> SaveInventoryReferenceAsync(string formName, InventoryReferenceSaveRequest request, CancellationToken cancellationToken);
    /// <summary>
    /// formName comes before userNo here, and userNo and no are both long, so swapping them still
    /// compiles.
    /// </summary>
    Task DeleteInventoryReferenceAsync(string formName, long userNo, long no, CancellationToken cancellationToken);
    Task<InventoryInquirySetup> GetInventoryInquirySetupAsync(long userNo, string? formName, CancellationToken cancellationToken);
    /// <summary>
    /// Every filter after userNo is nullable, including limit. A caller may leave all of them
    /// unset, and the signature sets no cap on the number of rows returned.
    /// </summary>
    Task<IReadOnlyList<InventoryInquiryRow>> GetInventoryInquiryAsync(
        long userNo,
        string? formName,
        long? warehouseNo,
        long? activityNo,
        long? categoryNo,
        string? query,
        DateTime? fromDate,
        DateTime? asOfDate,
        string? mode,
        int? limit,
        CancellationToken cancellationToken);
    /// <summary>
    /// All five filters are required here, so a movement query needs one item, one warehouse and a
    /// closed date range.
    /// </summary>
    Task<IReadOnlyList<ItemMovementRow>> GetItemMovementsAsync(long userNo, long itemNo, long warehouseNo, DateTime from, DateTime to, CancellationToken cancellationToken);
    Task<WarehouseTransferResponse> PostWarehouseTransferAsync(WarehouseTransferRequest request, CancellationToken cancellationToken);
    /// <summary>
    /// kind is a string shared by the post, search and read of stock orders. The three members must
    /// be given matching kind values to refer to the same set of documents.
    /// </summary>
    Task<StockOrderResponse> PostStockOrderAsync(string kind, StockOrderRequest request, CancellationToken cancellationToken);
    Task<IReadOnlyList<StockOrderSearchRow>> SearchStockOrdersAsync(string kind, long userNo, string? query, CancellationToken cancellationToken);
    Task<StockOrderDocument> GetStockOrderAsync(string kind, long userNo, long documentNo, CancellationToken cancellationToken);
    Task<IReadOnlyList<WarehouseTransferSearchRow>> SearchWarehouseTransfersAsync(long userNo, string? query, DateTime? from, DateTime? to, long? fromWarehouseNo, long? toWarehouseNo, CancellationToken cancellationToken);
    Task<WarehouseTransferDocument> GetWarehouseTransferAsync(long userNo, long documentNo, CancellationToken cancellationToken);
    /// <summary>
    /// Returns an int whose meaning is not fixed by the signature. mediaPath is a required string
    /// passed through to the implementation.
    /// </summary>
    Task<int> QueueWarehouseTransferWhatsAppAsync(long userNo, long documentNo, string mediaPath, CancellationToken cancellationToken);
    /// <summary>
    /// force is optional and defaults to false. C# requires optional parameters after required
    /// ones, which is why it sits after the CancellationToken, and callers usually supply it by
    /// name.
    /// </summary>
    Task<int> QueueReservationWhatsAppAsync(long userNo, long reservationNo, string mediaPath, CancellationToken cancellationToken, bool force = false);
    Task<StockCountResponse> PostStockCountAsync(StockCountRequest request, CancellationToken cancellationToken);
    Task<StockCountReport> GetStockCountReportAsync(long userNo, long countNo, CancellationToken cancellationToken);
    Task<IReadOnlyList<StockCountSearchRow>> SearchStockCountsAsync(long userNo, long? warehouseNo, string? query, CancellationToken cancellationToken);
    /// <summary>
    /// The count number is passed apart from the StockCountRequest, so the same request type serves
    /// both PostStockCountAsync and this update.
    /// </summary>
    Task<StockCountResponse> UpdateStockCountAsync(long countNo, StockCountRequest request, CancellationToken cancellationToken);
    /// <summary>
    /// Returns a non-nullable PendingStockCount, so the contract lets a warehouse with no pending
    /// count be reported only through the object itself or through an exception.
    /// </summary>
    Task<PendingStockCount> GetPendingStockCountAsync(long userNo, long warehouseNo, CancellationToken cancellationToken);
    Task<ApproveStockBalanceResponse> ApproveStockBalanceAsync(ApproveStockBalanceRequest request, CancellationToken cancellationToken);
    Task<OpeningInventoryResponse> PostOpeningInventoryAsync(OpeningInventoryRequest request, CancellationToken cancellationToken);
    Task<WarehouseFlowSetup> GetWarehouseFlowSetupAsync(long userNo, CancellationToken cancellationToken);
    /// <summary>
    /// direction and source are required strings, and only query is optional, so every flow report
    /// is bound to one warehouse and one date range.
    /// </summary>
    Task<WarehouseFlowReport> GetWarehouseFlowAsync(
        long userNo,
        long warehouseNo,
        DateTime from,
        DateTime to,
        string direction,
        string source,
        string? query,
        CancellationToken cancellationToken);
    Task<SalePostResponse> PostSaleAsync(SaleDraftRequest request, CancellationToken cancellationToken);
    Task<IReadOnlyList<NetworkPaymentMethod>> GetNetworkPaymentMethodsAsync(CancellationToken cancellationToken);
    /// <summary>
    /// The post and UpdateReservationAsync share ReservationDraftRequest. The update carries the
    /// reservation number as a separate argument.
    /// </summary>
    Task<ReservationPostResponse> PostReservationAsync(ReservationDraftRequest request, CancellationToken cancellationToken);
    Task<IReadOnlyList<ReservationSearchRow>> SearchReservationsAsync(long userNo, string? query, string? userName, DateTime? from, DateTime? to, CancellationToken cancellationToken);
    Task<ReservationDocument> GetReservationAsync(long userNo, long reservationNo, CancellationToken cancellationToken);
    Task<ReservationPostResponse> UpdateReservationAsync(long reservationNo, ReservationDraftRequest request, CancellationToken cancellationToken);
    Task DeleteReservationAsync(long userNo, long reservationNo, CancellationToken cancellationToken);
    Task<SavedSale?> GetSavedSaleAsync(long userNo, long saleNo, CancellationToken cancellationToken);
    Task<IReadOnlyList<TailoringPerson>> GetTailoringPeopleAsync(long userNo, long customerNo, CancellationToken cancellationToken);
    Task<TailoringPerson> SaveTailoringPersonAsync(TailoringPersonSaveRequest request, CancellationToken cancellationToken);
    Task<IReadOnlyList<TailoringFieldDefinition>> GetTailoringFieldsAsync(long userNo, bool includeInactive, CancellationToken cancellationToken);
    Task<TailoringFieldDefinition> SaveTailoringFieldAsync(TailoringFieldSaveRequest request, CancellationToken cancellationToken);
    /// <summary>
    /// The nullable ReturnableSale lets a sale number yield null, so callers must check the result
    /// before building a SaleReturnRequest from it.
    /// </summary>
    Task<ReturnableSale?> GetReturnableSaleAsync(long userNo, long saleNo, CancellationToken cancellationToken);
    Task<SaleReturnResponse> PostSaleReturnAsync(SaleReturnRequest request, CancellationToken cancellationToken);
    Task<ReceiptSetupResponse> GetReceiptSetupAsync(long userNo, CancellationToken cancellationToken);
    Task<ReceiptResponse> PostReceiptAsync(ReceiptRequest request, CancellationToken cancellationToken);
    Task<AccountingVoucherSetup> GetAccountingVoucherSetupAsync(long userNo, CancellationToken cancellationToken);
    /// <summary>
    /// voucherType is an int and debitSide a bool, both required, so every account search is tied
    /// to one voucher type and one side.
    /// </summary>
    Task<IReadOnlyList<AccountingAccountLookup>> SearchAccountingAccountsAsync(long userNo, string query,
        int voucherType, bool debitSide, CancellationToken cancellationToken);
    Task<VoucherAccountRootSetup> GetVoucherAccountRootsAsync(long userNo, CancellationToken cancellationToken);
    Task<IReadOnlyList<MasterLookup>> SearchVoucherAccountRootOptionsAsync(long userNo, string query, CancellationToken cancellationToken);
    Task<VoucherAccountRootSetup> SaveVoucherAccountRootsAsync(VoucherAccountRootRequest request, CancellationToken cancellationToken);
    Task<IReadOnlyList<AccountingVoucherRow>> SearchAccountingVouchersAsync(long userNo, string? query,
        CancellationToken cancellationToken);
    /// <summary>
    /// The nullable row lets the implementation return null for a voucher that cannot be acted on,
    /// so callers must test for null first.
    /// </summary>
    Task<AccountingVoucherRow?> GetAccountingVoucherForActionAsync(long userNo, long voucherNo,
        CancellationToken cancellationToken);
    Task<AccountingVoucherResponse> PostAccountingVoucherAsync(AccountingVoucherRequest request,
        CancellationToken cancellationToken);
    /// <summary>
    /// The voucher number is passed apart from the AccountingVoucherRequest, so one request type
    /// serves both post and update.
    /// </summary>
    Task<AccountingVoucherResponse> UpdateAccountingVoucherAsync(long voucherNo, AccountingVoucherRequest request,
        CancellationToken cancellationToken);
    Task DeleteAccountingVoucherAsync(long userNo, long voucherNo, CancellationToken cancellationToken);
    Task<IReadOnlyList<JournalEntrySearchRow>> SearchJournalEntriesAsync(
        long userNo,
        long? entryNo,
        long? yearNo,
        long? accountNo,
        DateTime? from,
        DateTime? to,
        string? query,
        CancellationToken cancellationToken);
    Task<AccountingVoucherSetup> GetJournalEntrySetupAsync(long userNo, CancellationToken cancellationToken);
    Task<IReadOnlyList<AccountingAccountLookup>> SearchJournalAccountsAsync(long userNo, string query, CancellationToken cancellationToken);
    Task<JournalEntryDocument?> GetJournalEntryAsync(long userNo, long entryNo, CancellationToken cancellationToken);
    /// <summary>
    /// Returns a list of entry numbers, which may hold any count including zero, so callers should
    /// not assume exactly one entry per invoice.
    /// </summary>
    Task<IReadOnlyList<long>> GetInvoiceJournalEntryNumbersAsync(long userNo, long invoiceNo, CancellationToken cancellationToken);
    Task<JournalEntryDocument> SaveJournalEntryAsync(JournalEntrySaveRequest request, CancellationToken cancellationToken);
    /// <summary>
    /// serialNo is nullable, so a delete may name a whole entry with null or narrow it with a
    /// serial number.
    /// </summary>
    Task DeleteJournalEntryAsync(long userNo, long entryNo, long? serialNo, CancellationToken cancellationToken);
    /// <summary>
    /// Two overloads share this name. Passing a long as the third positional argument picks this
    /// one, while passing the CancellationToken third picks the overload without parentNo.
    /// </summary>
    Task<IReadOnlyList<AccountTreeRow>> GetAccountTreeAsync(long userNo, string? query, long parentNo, CancellationToken cancellationToken);
    Task<IReadOnlyList<AccountTreeRow>> GetAccountTreeAsync(long userNo, string? query, CancellationToken cancellationToken);
    Task<AccountTreeRow> SaveAccountTreeAsync(AccountTreeSaveRequest request, CancellationToken cancellationToken);
    Task DeleteAccountTreeAsync(long userNo, long accountNo, CancellationToken cancellationToken);
    Task<AccountingReportSetup> GetAccountingReportSetupAsync(long userNo, string formName, CancellationToken cancellationToken);
    Task<IReadOnlyList<AccountingAccountLookup>> SearchReportAccountsAsync(long userNo, string formName, string? query, CancellationToken cancellationToken);
    Task<AccountStatementReport> GetAccountStatementAsync(long userNo, long accountNo, DateTime from, DateTime to, long? activityNo, CancellationToken cancellationToken);
    /// <summary>
    /// rootAccountNo, activityNo and levelNo are optional, while the date range is required.
    /// </summary>
    Task<IReadOnlyList<TrialBalanceRow>> GetTrialBalanceAsync(long userNo, DateTime from, DateTime to, long? activityNo, long? rootAccountNo, int? levelNo, CancellationToken cancellationToken);
    Task<ProfitLossReport> GetProfitLossAsync(long userNo, DateTime from, DateTime to, long? activityNo, int? levelNo, CancellationToken cancellationToken);
    /// <summary>
    /// Unlike GetProfitLossAsync, the balance sheet also takes a formName, so the two reports are
    /// not called interchangeably.
    /// </summary>
    Task<BalanceSheetReport> GetBalanceSheetAsync(long userNo, string formName, DateTime from, DateTime to, long? activityNo, int? levelNo, CancellationToken cancellationToken);
    Task<CashMovementReport> GetCashMovementAsync(long userNo, DateTime from, DateTime to, long? warehouseNo, long? selectedUserNo, CancellationToken cancellationToken);
    Task<IReadOnlyList<VoucherReportRow>> GetVoucherReportAsync(long userNo, DateTime from, DateTime to, int? voucherType, long? accountNo, long? selectedUserNo, long? activityNo, CancellationToken cancellationToken);
    Task<TaxDeclarationReport> GetTaxDeclarationAsync(long userNo, DateTime from, DateTime to, long? activityNo, CancellationToken cancellationToken);
    Task<IReadOnlyList<UnbalancedJournalRow>> GetUnbalancedJournalsAsync(long userNo, DateTime? from, DateTime? to, long? activityNo, CancellationToken cancellationToken);
    Task<IReadOnlyList<AgentMovementRow>> GetAgentMovementAsync(long userNo, DateTime from, DateTime to, long? selectedUserNo, long? activityNo, CancellationToken cancellationToken);
    Task<IReadOnlyList<AgentClosingPeriodRow>> GetAgentClosingsPeriodAsync(long userNo, DateTime from, DateTime to, long? selectedUserNo, CancellationToken cancellationToken);
    /// <summary>
    /// selectedUserNo is nullable here and in CloseAgentMovementAsync, so both members can run
    /// without naming a second user.
    /// </summary>
    Task<AgentClosingDashboard> GetAgentClosingDashboardAsync(long userNo, long? selectedUserNo, CancellationToken cancellationToken);
    Task<AgentClosingDetails> GetAgentClosingDetailsAsync(long userNo, long closingNo, CancellationToken cancellationToken);
    Task<int> QueueAgentClosingWhatsAppAsync(long userNo, long closingNo, string mediaPath, CancellationToken cancellationToken);
    Task<AgentClosingResponse> CloseAgentMovementAsync(long userNo, long? selectedUserNo, CancellationToken cancellationToken);
    Task<IReadOnlyList<QuoteListItem>> SearchQuotesAsync(long userNo, string query, CancellationToken cancellationToken);
    Task<QuoteDetails?> GetQuoteAsync(long userNo, long quoteNo, CancellationToken cancellationToken);
    Task<QuotePostResponse> SaveQuoteAsync(QuoteDraftRequest request, CancellationToken cancellationToken);
    Task<IReadOnlyList<SaleSearchItem>> SearchSalesAsync(long userNo,
        string query,
        DateTime? from,
        DateTime? to,
        CancellationToken cancellationToken);
    Task<SaleSearchItem?> GetLastSaleForUserAsync(long userNo, CancellationToken cancellationToken);
    /// <summary>
    /// automatic defaults to false and captionOverride to null. Both follow the CancellationToken
    /// because optional parameters must come last, so callers set them by name.
    /// </summary>
    Task<int> QueueSaleWhatsAppAsync(long userNo, long saleNo, string mediaPath, CancellationToken cancellationToken,
        bool automatic = false, string? captionOverride = null);
    /// <summary>
    /// The Task has no result, so the only outcomes a caller can observe are completion,
    /// cancellation or an exception.
    /// </summary>
    Task EnsureSaleWhatsAppAllowedAsync(long userNo, long saleNo, CancellationToken cancellationToken);
    /// <summary>
    /// itemNo is required while barcode and customerNo are optional, so an insight can be asked for
    /// with or without a customer.
    /// </summary>
    Task<ProductPriceInsight> GetProductPriceInsightAsync(long userNo, long itemNo, string? barcode, long? customerNo,
        CancellationToken cancellationToken);
    Task<ItemWarehouseStockReport?> GetItemWarehouseStocksAsync(long userNo, long itemNo, string? barcode, CancellationToken cancellationToken);
    /// <summary>
    /// wholesale is a required bool, so every barcode lookup states which sale mode it is for.
    /// </summary>
    Task<BarcodeResolution> ResolveSalesBarcodeAsync(long userNo, string barcode, bool wholesale,
        CancellationToken cancellationToken);
    /// <summary>
    /// Takes no user number, unlike most reads here, so the settings it returns are not tied to a
    /// caller.
    /// </summary>
    Task<ScaleBarcodeSettings> GetScaleBarcodeSettingsAsync(CancellationToken cancellationToken);
    Task<ScaleBarcodeSettings> SaveScaleBarcodeSettingsAsync(ScaleBarcodeSettingsSaveRequest request,
        CancellationToken cancellationToken);
    Task<CustomerSalesInsight> GetCustomerSalesInsightAsync(long userNo, long customerNo, CancellationToken cancellationToken);
    Task<PartySetup> GetPartySetupAsync(long userNo, CancellationToken cancellationToken);
    /// <summary>
    /// partyType is an int that must match across search, delete and the balance members.
    /// DeletePartyAsync needs it as well as partyNo.
    /// </summary>
    Task<IReadOnlyList<PartyRow>> SearchPartiesAsync(long userNo, int partyType, string? query,
        CancellationToken cancellationToken);
    Task<PartyRow> SavePartyAsync(PartySaveRequest request, CancellationToken cancellationToken);
    Task DeletePartyAsync(long userNo, long partyNo, int partyType, CancellationToken cancellationToken);
    Task<PartyBalanceSetup> GetPartyBalanceSetupAsync(long userNo, int partyType, CancellationToken cancellationToken);
    Task<IReadOnlyList<PartyBalanceRow>> GetPartyBalancesAsync(long userNo, int partyType, string? query,
        long? representativeNo, long? regionNo, CancellationToken cancellationToken);
    /// <summary>
    /// formName is nullable in this group, unlike the inventory reference members where it is
    /// required.
    /// </summary>
    Task<IReadOnlyList<SimpleMasterRow>> GetSimpleMasterAsync(long userNo, string? formName, string? query,
        CancellationToken cancellationToken);
    Task<SimpleMasterRow> SaveSimpleMasterAsync(string? formName, SimpleMasterSaveRequest request,
        CancellationToken cancellationToken);
    Task DeleteSimpleMasterAsync(string? formName, long userNo, long no, CancellationToken cancellationToken);
    /// <summary>
    /// The read may return null while SaveCompanySettingsAsync returns a non-null CompanySettings,
    /// so callers can fill an empty result by saving. The same pattern applies to VAT settings
    /// below.
    /// </summary>
    Task<CompanySettings?> GetCompanySettingsAsync(CancellationToken cancellationToken);
    Task<CompanySettings> SaveCompanySettingsAsync(CompanySettingsSaveRequest request, CancellationToken cancellationToken);
    Task<IReadOnlyList<VatOperationRow>> GetVatOperationsAsync(CancellationToken cancellationToken);
    Task<IReadOnlyList<VatOperationRow>> SaveVatOperationsAsync(VatOperationsSaveRequest request,
        CancellationToken cancellationToken);
    Task<VatSettings?> GetVatSettingsAsync(CancellationToken cancellationToken);
    Task<VatSettings> SaveVatSettingsAsync(VatSettingsSaveRequest request, CancellationToken cancellationToken);
    Task<ZatcaSendingSettings> GetZatcaSendingSettingsAsync(long userNo, CancellationToken cancellationToken);
    Task<ZatcaSendingSettings> SaveZatcaSendingSettingsAsync(ZatcaSendingSaveRequest request, CancellationToken cancellationToken);
    Task<WhatsAppSettings> GetWhatsAppSettingsAsync(CancellationToken cancellationToken);
    Task<WhatsAppSettings> SaveWhatsAppSettingsAsync(WhatsAppSettingsSaveRequest request, CancellationToken cancellationToken);
    Task<ZatcaInvoiceMonitorResponse> GetZatcaInvoiceMonitorAsync(
        long userNo,
        DateTime? from,
        DateTime? to,
        string? status,
        long? invoiceNo,
        CancellationToken cancellationToken);
    /// <summary>
    /// The four invoice actions share one signature and one request type, differing only in name.
    /// The invoice number is passed apart from the request.
    /// </summary>
    Task<ZatcaInvoiceActionResult> RepairZatcaInvoiceAsync(long invoiceNo, ZatcaInvoiceActionRequest request, CancellationToken cancellationToken);
    Task<ZatcaInvoiceActionResult> RetryZatcaInvoiceAsync(long invoiceNo, ZatcaInvoiceActionRequest request, CancellationToken cancellationToken);
    Task<ZatcaInvoiceActionResult> PauseZatcaInvoiceAsync(long invoiceNo, ZatcaInvoiceActionRequest request, CancellationToken cancellationToken);
    Task<ZatcaInvoiceActionResult> ResumeZatcaInvoiceAsync(long invoiceNo, ZatcaInvoiceActionRequest request, CancellationToken cancellationToken);
    /// <summary>
    /// invoiceNo comes before userNo here, the reverse of many members. Both are long, so a swap
    /// still compiles.
    /// </summary>
    Task<IReadOnlyList<ZatcaInvoiceAttemptRow>> GetZatcaInvoiceAttemptsAsync(long invoiceNo, long userNo, CancellationToken cancellationToken);
    Task<InvoiceReportSettings> GetInvoiceReportSettingsAsync(CancellationToken cancellationToken);
    Task<InvoiceReportSettings> SaveInvoiceReportSettingsAsync(InvoiceReportSettingsSaveRequest request, CancellationToken cancellationToken);
    /// <summary>
    /// Takes no input and returns no result, so a caller can only observe that it finished or
    /// threw.
    /// </summary>
    Task NormalizeInvoiceReportSettingsAsync(CancellationToken cancellationToken);
    Task<IReadOnlyList<ZatcaErrorRow>> GetZatcaErrorsAsync(string? query, CancellationToken cancellationToken);
    Task<IReadOnlyList<UserAdminRow>> GetUsersAsync(long actorUserNo, string? query, CancellationToken cancellationToken);
    Task<UserAdminSetup> GetUserAdminSetupAsync(long actorUserNo, CancellationToken cancellationToken);
    Task<UserAdminRow> SaveUserAsync(UserAdminSaveRequest request, CancellationToken cancellationToken);
    /// <summary>
    /// actorUserNo and userNo are both long and sit next to each other, so passing them in the
    /// wrong order compiles silently. branchNo is an int rather than a long.
    /// </summary>
    Task SetUserBranchAsync(long actorUserNo, long userNo, int branchNo, CancellationToken cancellationToken);
    Task ChangePasswordAsync(PasswordChangeRequest request, CancellationToken cancellationToken);
    Task<IReadOnlyList<UserPermissionRow>> GetUserPermissionsAsync(long actorUserNo, long userNo, CancellationToken cancellationToken);
    Task SaveUserPermissionsAsync(UserPermissionsSaveRequest request, CancellationToken cancellationToken);
    Task<SalesRepGroupSetup> GetSalesRepGroupsAsync(long actorUserNo, CancellationToken cancellationToken);
    Task<SalesRepGroupSetup> SaveSalesRepGroupsAsync(SalesRepGroupsSaveRequest request, CancellationToken cancellationToken);
    /// <summary>
    /// direction is a required string shared with the setup and detail members, and should match
    /// across them for a report and its details to refer to the same invoices.
    /// </summary>
    Task<IReadOnlyList<InvoiceRegisterRow>> GetInvoiceRegisterAsync(long userNo, string direction, string? query,
        DateTime? from, DateTime? to, int? operationType, long? partyNo, long? selectedUserNo, long? activityNo, CancellationToken cancellationToken);
    Task<IReadOnlyList<TobaccoSaleRow>> GetTobaccoSalesReportAsync(long userNo, DateTime from, DateTime to, CancellationToken cancellationToken);
    Task<InvoiceRegisterSetup> GetInvoiceRegisterSetupAsync(long userNo, string direction, CancellationToken cancellationToken);
    Task<IReadOnlyList<InvoiceRegisterDetailRow>> GetInvoiceRegisterDetailsAsync(long userNo, string direction, string? query, DateTime? from, DateTime? to, int? operationType, long? partyNo, long? selectedUserNo, long? activityNo, CancellationToken cancellationToken);
    Task<IReadOnlyList<InvoiceReportOption>> GetInvoiceReportOptionsAsync(CancellationToken cancellationToken);
    /// <summary>
    /// The logo can be read and saved but has no delete member, unlike the watermark below.
    /// </summary>
    Task<byte[]?> GetCompanyLogoAsync(CancellationToken cancellationToken);
    Task SaveCompanyLogoAsync(byte[] bytes, CancellationToken cancellationToken);
    Task<byte[]?> GetInvoiceWatermarkAsync(CancellationToken cancellationToken);
    Task SaveInvoiceWatermarkAsync(byte[] bytes, CancellationToken cancellationToken);
    Task DeleteInvoiceWatermarkAsync(CancellationToken cancellationToken);
    Task<PurchaseResponse> PostPurchaseAsync(PurchaseRequest request, CancellationToken cancellationToken);
    Task SetPurchaseStatusAsync(long purchaseNo, PurchaseStatusRequest request, CancellationToken cancellationToken);
    /// <summary>
    /// purchaseNo precedes userNo here and in DeletePurchaseAsync, the reverse of
    /// GetReturnablePurchaseAsync. Naming arguments avoids swapping the two long values.
    /// </summary>
    Task<PurchaseDocument?> GetPurchaseAsync(long purchaseNo, long userNo, CancellationToken cancellationToken);
    Task<PurchaseResponse> UpdatePurchaseAsync(long purchaseNo, PurchaseRequest request, CancellationToken cancellationToken);
    Task DeletePurchaseAsync(long purchaseNo, long userNo, CancellationToken cancellationToken);
    /// <summary>
    /// paymentType and confirmed are both nullable ints, so either filter may be left unset.
    /// </summary>
    Task<IReadOnlyList<PurchaseSearchRow>> SearchPurchasesAsync(long userNo, long? supplierNo, DateTime? from, DateTime? to, string? itemQuery, int? paymentType, int? confirmed, CancellationToken cancellationToken);
    Task<PurchaseSetup> GetPurchaseSetupAsync(long userNo, CancellationToken cancellationToken);
    /// <summary>
    /// Takes no user number, unlike the other WhatsApp queue members, and returns an int whose
    /// meaning the signature does not fix.
    /// </summary>
    Task<int> QueuePurchaseWhatsAppAsync(long purchaseNo, string mediaPath, CancellationToken cancellationToken);
    Task<TaxExpenseSetup> GetTaxExpenseSetupAsync(long userNo, CancellationToken cancellationToken);
    Task<TaxExpenseResponse> PostTaxExpenseAsync(TaxExpenseRequest request, CancellationToken cancellationToken);
    Task<TaxExpenseDocument?> GetTaxExpenseAsync(long documentNo, long userNo, CancellationToken cancellationToken);
    Task<TaxExpenseResponse> UpdateTaxExpenseAsync(long documentNo, TaxExpenseRequest request, CancellationToken cancellationToken);
    Task DeleteTaxExpenseAsync(long documentNo, long userNo, CancellationToken cancellationToken);
    Task<IReadOnlyList<TaxExpenseSearchRow>> SearchTaxExpensesAsync(long userNo,
        DateTime? from,
        DateTime? to,
        long? supplierNo,
        long? expenseAccountNo,
        int? paymentType,
        string? query,
        CancellationToken cancellationToken);
    /// <summary>
    /// Takes the same filters as SearchTaxExpensesAsync but returns detail rows, so the two can be
    /// driven from one set of filter values.
    /// </summary>
    Task<IReadOnlyList<TaxExpenseDetailRow>> SearchTaxExpenseDetailsAsync(long userNo, DateTime? from, DateTime? to,
        long? supplierNo, long? expenseAccountNo, int? paymentType, string? query, CancellationToken cancellationToken);
    Task<ReturnablePurchase?> GetReturnablePurchaseAsync(long userNo, long purchaseNo, CancellationToken cancellationToken);
    /// <summary>
    /// supplierNo, warehouseNo and itemNo are all required, and barcode is optional, so a quote is
    /// always for one item in one warehouse from one supplier.
    /// </summary>
    Task<PurchaseReturnItemQuote> GetPurchaseReturnItemQuoteAsync(long userNo, long supplierNo, long warehouseNo,
        long itemNo, string? barcode, CancellationToken cancellationToken);
    Task<PurchaseResponse> PostPurchaseReturnAsync(PurchaseReturnRequest request, CancellationToken cancellationToken);
    /// <summary>
    /// Returns the same PurchaseSearchRow type as SearchPurchasesAsync but has no paymentType
    /// filter.
    /// </summary>
    Task<IReadOnlyList<PurchaseSearchRow>> SearchPurchaseReturnsAsync(long userNo, long? supplierNo, DateTime? from,
        DateTime? to, string? itemQuery, int? confirmed, CancellationToken cancellationToken);
    Task<PurchaseReturnDocument?> GetPurchaseReturnAsync(long returnNo, long userNo, CancellationToken cancellationToken);
    Task<PurchaseResponse> UpdatePurchaseReturnAsync(long returnNo, PurchaseReturnRequest request, CancellationToken cancellationToken);
    /// <summary>
    /// Reuses PurchaseStatusRequest from SetPurchaseStatusAsync, so purchases and their returns
    /// change status through the same request shape.
    /// </summary>
    Task SetPurchaseReturnStatusAsync(long returnNo, PurchaseStatusRequest request, CancellationToken cancellationToken);
    Task DeletePurchaseReturnAsync(long returnNo, long userNo, CancellationToken cancellationToken);
    /// <summary>
    /// saleAmount and receiptAmount are decimals passed with the customer number, so the result
    /// depends on those amounts as well as on the customer.
    /// </summary>
    Task<CustomerBalanceResponse> GetCustomerBalanceAsync(long userNo, long customerNo, decimal saleAmount,
        decimal receiptAmount, CancellationToken cancellationToken);
}
