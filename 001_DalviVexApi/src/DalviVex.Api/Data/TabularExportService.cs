/*
 * Turns report data into downloadable files. Excel writes a one-sheet .xlsx by putting Open XML
 * parts straight into a zip, and HtmlPdfAsync prints any HTML page to PDF with BrowserPdfRenderer
 * inside a temporary folder of its own. TableHtml builds the landscape table page that PdfAsync
 * and LetterAsync print. The report methods fetch data from a gateway, the control centre or a
 * scoped gateway, shape it into rows of objects with total rows, and pass these with a title and
 * file name to Program.DownloadTableAsync or LetterAsync. Text is the value-to-text rule shared by
 * sheet cells and HTML cells. The two salon methods need the optional scope factory to have been
 * supplied.
 */
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Security;
using System.Text;
using DalviVex.Api.Contracts;

namespace DalviVex.Api.Data;

/// <summary>
/// Exports report tables as an Excel workbook (.xlsx, Open XML parts written directly) or as a PDF printed by the browser.
/// </summary>
public sealed class TabularExportService(IConfiguration configuration, IServiceScopeFactory? scopes = null)
{
    /// <summary>
    /// Empty when not configured; the value is passed to BrowserPdfRenderer as it is.
    /// </summary>
    private readonly string _browserPath = configuration["Reports:BrowserExecutable"] ?? string.Empty;

    /// <summary>
    /// The title goes in row 1 and the headers in row 2, both with style 1 (the bold font). Data
    /// rows start at row 3 with style 0, so four data rows take rows 3 to 6.
    /// </summary>
    public byte[] Excel(string title, IReadOnlyList<string> headers, IReadOnlyList<IReadOnlyList<object?>> rows)
    {
        // The sheet view is right-to-left to match the Arabic headers.
        var sheet = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
            "<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetViews><sheetView rightToLeft=\"1\" workbookViewId=\"0\"/></sheetViews><sheetData>");
        AppendRow(sheet, 1, [title], 1);
        // Headers are cast to object only so they can share AppendRow; being strings, they become
        // inline text cells.
        AppendRow(sheet, 2, headers.Cast<object?>().ToList(), 1);
        for (var i = 0; i < rows.Count; i++) AppendRow(sheet, i + 3, rows[i], 0);
        sheet.Append("</sheetData></worksheet>");

        using var stream = new MemoryStream();
        // The archive is created with leaveOpen set, so disposing it writes the zip directory
        // without closing the stream. ToArray must therefore come after this block.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
        {
            // Each part is written and closed before the next entry is created, because an archive
            // in create mode allows only one open entry at a time.
            void Part(string name, string xml)
            {
                // UTF8Encoding(false) writes no byte-order mark before the XML declaration.
                using var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
                writer.Write(xml);
            }
            // Every part other than the rels and plain xml defaults needs an override here as well
            // as a relationship below; a part added without both would not be part of the package.
            Part("[Content_Types].xml", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">" +
                "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/>" +
                "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>" +
                "<Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>" +
                "<Override PartName=\"/xl/styles.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml\"/></Types>");
            Part("_rels/.rels", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
                "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
            // The title becomes the sheet name after SheetName removes the forbidden characters
            // and shortens it. It is then XML-escaped because it comes from report text.
            Part("xl/workbook.xml", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\">" +
                $"<sheets><sheet name=\"{SecurityElement.Escape(SheetName(title))}\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>");
            Part("xl/_rels/workbook.xml.rels", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
                "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet1.xml\"/>" +
                "<Relationship Id=\"rId2\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles\" Target=\"styles.xml\"/></Relationships>");
            // The cellXfs order gives the style indexes AppendRow writes: 0 is the plain font and
            // 1 the bold one.
            Part("xl/styles.xml", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><styleSheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\">" +
                "<fonts count=\"2\"><font><sz val=\"11\"/><name val=\"Arial\"/></font><font><b/><sz val=\"11\"/><name val=\"Arial\"/></font></fonts>" +
                "<fills count=\"2\"><fill><patternFill patternType=\"none\"/></fill><fill><patternFill patternType=\"gray125\"/></fill></fills>" +
                "<borders count=\"1\"><border/></borders><cellStyleXfs count=\"1\"><xf/></cellStyleXfs>" +
                "<cellXfs count=\"2\"><xf fontId=\"0\"/><xf fontId=\"1\" applyFont=\"1\"/></cellXfs></styleSheet>");
            Part("xl/worksheets/sheet1.xml", sheet.ToString());
        }
        return stream.ToArray();
    }

    /// <summary>
    /// The same table page with no letterhead lines and no closing note.
    /// </summary>
    public Task<byte[]> PdfAsync(string title, IReadOnlyList<string> headers, IReadOnlyList<IReadOnlyList<object?>> rows, CancellationToken ct) =>
        HtmlPdfAsync(TableHtml(title, [], headers, rows, null), ct);

    // The table page of PdfAsync, with letterhead lines under the title and a closing note.
    private static string TableHtml(string title, IReadOnlyList<string> lines, IReadOnlyList<string> headers, IReadOnlyList<IReadOnlyList<object?>> rows, string? note)
    {
        // Values are first formatted by Text and then HTML-encoded, so dates and decimals read the
        // same as in the Excel cells.
        static string H(object? value) => WebUtility.HtmlEncode(Text(value));
        // Landscape A4; thead is shown as a header group, so the column headers repeat on every
        // printed page.
        var html = new StringBuilder("<!doctype html><html lang=\"ar\" dir=\"rtl\"><head><meta charset=\"utf-8\"><style>" +
            "@page{size:A4 landscape;margin:8mm}*{box-sizing:border-box}body{font-family:Tahoma,Arial,sans-serif;color:#17211d;font-size:10px;margin:0}" +
            "h1{text-align:center;font-size:17px;color:#244d40;margin:0 0 4px}.sub{text-align:center;color:#5d6c66;margin-bottom:7px}" +
            "table{width:100%;border-collapse:collapse}thead{display:table-header-group}tr{page-break-inside:avoid}" +
            "th,td{border:1px solid #8c9b95;padding:3px 4px;text-align:right;overflow-wrap:anywhere}th{background:#dcece5;color:#173e31}.n{text-align:left;direction:ltr}" +
            "</style></head><body>");
        html.Append($"<h1>{H(title)}</h1>");
        foreach (var line in lines) html.Append($"<div class=\"sub\">{H(line)}</div>");
        // The issue time comes from the server's local clock.
        html.Append($"<div class=\"sub\">تاريخ الإصدار: {DateTime.Now.ToString("yyyy/MM/dd HH:mm", CultureInfo.InvariantCulture)}</div><table><thead><tr>");
        foreach (var header in headers) html.Append($"<th>{H(header)}</th>");
        html.Append("</tr></thead><tbody>");
        foreach (var row in rows)
        {
            html.Append("<tr>");
            // Numeric values get class n, left-aligned and left-to-right inside the right-to-left
            // table. A decimal such as 10.50 shows as "10.5".
            foreach (var value in row) html.Append(value is decimal or double or float or int or long ? $"<td class=\"n\">{H(value)}</td>" : $"<td>{H(value)}</td>");
            html.Append("</tr>");
        }
        html.Append("</tbody></table>");
        // A null note adds nothing.
        if (note is not null) html.Append($"<p class=\"sub\">{H(note)}</p>");
        html.Append("</body></html>");
        return html.ToString();
    }

    /// <summary>
    /// A new GUID folder per call keeps concurrent exports from sharing the HTML or PDF file.
    /// </summary>
    public async Task<byte[]> HtmlPdfAsync(string html, CancellationToken ct)
    {
        var root = Path.Combine(Path.GetTempPath(), "pritezo-export", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        try
        {
            var htmlPath = Path.Combine(root, "document.html");
            var pdfPath = Path.Combine(root, "document.pdf");
            await File.WriteAllTextAsync(htmlPath, html, new UTF8Encoding(false), ct);
            // The browser is given 60 seconds, and the temp folder is passed to it as well.
            await BrowserPdfRenderer.RenderAsync(htmlPath, pdfPath, root, _browserPath, TimeSpan.FromSeconds(60), ct);
            // The bytes are read before the finally block deletes the folder. Errors during
            // deletion are swallowed, so they replace neither the result nor an exception from
            // rendering.
            return await File.ReadAllBytesAsync(pdfPath, ct);
        }
        finally { try { Directory.Delete(root, true); } catch { } }
    }

    // The columns ItemImportFileParser reads back.
    public Task<IResult> ItemImportTemplateAsync(string? language)
    {
        // Only "en", in any letter case, selects English; any other value, null included, gives
        // Arabic.
        string[] headers = string.Equals(language, "en", StringComparison.OrdinalIgnoreCase)
            ? ["Item No", "Item Name", "Barcode", "Category", "Unit", "Factor", "Cost", "Retail Inclusive", "Wholesale Inclusive", "Tax Percent"]
            : ["رقم الصنف", "اسم الصنف", "الباركود", "المجموعة", "الوحدة", "المعامل", "التكلفة قبل الضريبة", "سعر التجزئة شامل الضريبة", "سعر الجملة شامل الضريبة", "نسبة الضريبة %"];
        // No data rows, so the template holds only the title row and the header row.
        var sheet = Excel(string.Equals(language, "en", StringComparison.OrdinalIgnoreCase) ? "Items import" : "استيراد الأصناف", headers, []);
        return Task.FromResult(Results.File(sheet, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", "items-import-template.xlsx"));
    }

    public async Task<IResult> DirectTaxExpenseDocumentAsync(long userNo, long documentNo, string format, IOracleSalesGateway gateway, CancellationToken ct)
    {
        var document = await gateway.GetTaxExpenseAsync(documentNo, userNo, ct);
        if (document is null) return Results.NotFound();
        // Tax is rounded on its own, and so is the total: round(amount × percent / 100, 2) and
        // round(amount × (100 + percent) / 100, 2). For example, 200 at 15 gives 30 and 230.
        var rows = document.Lines.Select(x => (IReadOnlyList<object?>)new object?[]
        {
            x.ItemNo, x.Barcode, x.Description, x.AmountBeforeTax, x.TaxPercent, Math.Round(x.AmountBeforeTax * x.TaxPercent / 100, 2),
            Math.Round(x.AmountBeforeTax * (100 + x.TaxPercent) / 100, 2)
        }).ToList();
        // The format argument decides between the Excel and the PDF output inside
        // Program.DownloadTableAsync.
        return await Program.DownloadTableAsync(format, $"مصروف ضريبي رقم {document.SequenceNo} - {document.SupplierName} - {document.Date.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture)}",
            ["رقم الصنف", "الباركود", "البيان", "قبل الضريبة", "نسبة الضريبة", "الضريبة", "الإجمالي"], rows, $"tax-expense-{documentNo}", this, ct);
    }

    /// <summary>
    /// Always a PDF; this method takes no format.
    /// </summary>
    public async Task<IResult> DownloadJournalEntryAsync(long userNo, long entryNo, IOracleSalesGateway gateway, CancellationToken ct)
    {
        var entry = await gateway.GetJournalEntryAsync(userNo, entryNo, ct);
        if (entry is null) return Results.NotFound();
        // A totals row follows the lines, with empty strings in the account number and notes
        // columns.
        var rows = entry.Lines.Select(x => (IReadOnlyList<object?>)new object?[] { x.AccountNo, x.AccountName, x.Debit, x.Credit, x.Notes })
            .Append(["", "الإجمالي", entry.TotalDebit, entry.TotalCredit, ""]).ToList();
        var pdf = await PdfAsync($"قيد يومية رقم {entry.EntryNo} - {entry.Date.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture)} - {entry.Notes}",
            ["رقم الحساب", "اسم الحساب", "مدين", "دائن", "البيان"], rows, ct);
        return Results.File(pdf, "application/pdf", $"journal-{entryNo}.pdf");
    }

    public async Task<IResult> AccountTreeAsync(long userNo, IOracleSalesGateway gateway, CancellationToken ct)
    {
        var accounts = await gateway.GetAccountTreeAsync(userNo, null, -1, ct);
        // DebitCreditType 1 and 2 each get their own label; any other value gets the combined
        // label.
        var rows = accounts.Select(x => (IReadOnlyList<object?>)new object?[]
        {
            x.AccountNo, x.AccountName, x.ParentAccountNo, x.LevelNo, x.DebitCreditType switch { 1 => "مدين", 2 => "دائن", _ => "مدين / دائن" }
        }).ToList();
        var pdf = await PdfAsync("دليل الحسابات", ["رقم الحساب", "اسم الحساب", "الحساب الأب", "المستوى", "الطبيعة"], rows, ct);
        return Results.File(pdf, "application/pdf", "account-tree.pdf");
    }

    // The exports of /api/accounting/reports/{kind}: the account statement (of an account, a party or a bank account) as a
    // letter with the company's letterhead, the incoming/outgoing folio numbers, the debt ages and the discrepancy notice;
    // the trial balance, profit and loss, balance sheet (balanceType: its form) and cash movement (accountNo: the warehouse).
    public async Task<IResult> AccountingReportAsync(long userNo, string kind, string format, DateTime fromDate, DateTime toDate,
        long? accountNo, long? currencyNo, long? selectedUserNo, int? level, long? bankAccountNo, long? partyNo, string? balanceType,
        string? section, string? loginFolio, string? logoutFolio, IOracleSalesGateway gateway, CashMovementPdfService cashMovementPdf, CancellationToken ct)
    {
        // The period text goes into the trial balance, profit and loss, balance sheet and cash
        // movement titles.
        var period = $"{fromDate.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture)} - {toDate.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture)}";
        // The kind is lowered with invariant rules, so matching ignores case; an unknown kind
        // reaches the not-found answer after the switch.
        switch (kind.ToLowerInvariant())
        {
            case "account-statement":
            {
                // The first number given among account, party and bank account is used; with none
                // of them it is 0.
                var statement = await gateway.GetAccountStatementAsync(userNo, accountNo ?? partyNo ?? bankAccountNo ?? 0, fromDate, toDate, currencyNo, ct);
                // The table is the opening-balance row, then the movements, then the totals row,
                // all in the seven columns of the headers below.
                var rows = new List<IReadOnlyList<object?>> { new object?[] { null, null, "رصيد افتتاحي", null, statement.OpeningDebit, statement.OpeningCredit, statement.OpeningBalance } };
                rows.AddRange(statement.Rows.Select(x => (IReadOnlyList<object?>)new object?[] { x.Date, x.EntryNo, x.Notes, x.SourceTitle, x.Debit, x.Credit, x.Balance }));
                rows.Add([null, null, "الإجمالي", null, statement.TotalDebit, statement.TotalCredit, statement.ClosingBalance]);
                var company = await gateway.GetCompanySettingsAsync(ct);
                var aging = Program.BuildAgingText(statement, toDate);
                // Without company settings, the letterhead shrinks to an account line and the
                // aging text. Otherwise Program builds the full letterhead with the aging text.
                var lines = (company is null ? [$"الحساب: {statement.AccountNo} - {statement.AccountName}", aging]
                    : Program.BuildStatementReportletterHeader(company, fromDate, toDate, statement.AccountNo, statement.AccountName, aging)).ToList();
                // Blank folio numbers are dropped and the rest are trimmed. For example, only
                // logoutFolio " 12 " gives a single part whose value is "12".
                var folios = string.Join("   |   ", new[] { (loginFolio, "رقم الوارد"), (logoutFolio, "رقم الصادر") }
                    .Where(x => !string.IsNullOrWhiteSpace(x.Item1)).Select(x => $"{x.Item2}: {x.Item1!.Trim()}"));
                // The folio line goes second, right after the first letterhead line.
                if (folios.Length > 0) lines.Insert(1, folios);
                return await LetterAsync(format, "كشف حساب", lines, ["التاريخ", "رقم القيد", "البيان", "المصدر", "مدين", "دائن", "الرصيد"], rows,
                    Program.DebtDiscrepancyNotice(), $"account-statement-{statement.AccountNo}", ct);
            }
            case "trial-balance":
            {
                var rows = await gateway.GetTrialBalanceAsync(userNo, fromDate, toDate, currencyNo, accountNo, level, ct);
                return await Program.DownloadTableAsync(format, $"ميزان المراجعة {period}",
                    ["رقم الحساب", "اسم الحساب", "المستوى", "افتتاحي مدين", "افتتاحي دائن", "حركة مدين", "حركة دائن", "ختامي مدين", "ختامي دائن", "الرصيد"],
                    rows.Select(x => (IReadOnlyList<object?>)new object?[] { x.AccountNo, x.AccountName, x.LevelNo, x.OpeningDebit, x.OpeningCredit, x.PeriodDebit, x.PeriodCredit, x.ClosingDebit, x.ClosingCredit, x.Balance }).ToList(),
                    "trial-balance", this, ct);
            }
            case "profit-loss":
            {
                var report = await gateway.GetProfitLossAsync(userNo, fromDate, toDate, currencyNo, level, ct);
                var rows = report.Rows.Select(x => (IReadOnlyList<object?>)new object?[] { x.AccountNo, x.AccountName, x.LevelNo, x.PeriodDebit, x.PeriodCredit, x.Balance }).ToList();
                rows.Add([null, "إجمالي المصروفات", null, null, null, report.TotalExpenses]);
                rows.Add([null, "إجمالي الإيرادات", null, null, null, report.TotalRevenue]);
                // A positive NetLoss picks the loss label and value. Otherwise the profit label is
                // shown with NetProfit, even when that is zero.
                rows.Add([null, report.NetLoss > 0 ? "صافي الخسارة" : "صافي الربح", null, null, null, report.NetLoss > 0 ? report.NetLoss : report.NetProfit]);
                return await Program.DownloadTableAsync(format, $"قائمة الأرباح والخسائر {period}", ["رقم الحساب", "اسم الحساب", "المستوى", "مدين", "دائن", "الرصيد"], rows, "profit-loss", this, ct);
            }
            case "balance-sheet":
            {
                // Without balanceType the gateway is asked for "balance_sheet".
                var report = await gateway.GetBalanceSheetAsync(userNo, balanceType ?? "balance_sheet", fromDate, toDate, currencyNo, level, ct);
                var rows = report.Rows.Select(x => (IReadOnlyList<object?>)new object?[] { x.AccountNo, x.AccountName, x.LevelNo, x.ClosingDebit, x.ClosingCredit, x.Balance }).ToList();
                rows.Add([null, "إجمالي الأصول", null, null, null, report.TotalAssets]);
                rows.Add([null, "إجمالي الخصوم وحقوق الملكية", null, null, null, report.TotalLiabilitiesAndEquity]);
                rows.Add([null, report.NetLoss > 0 ? "صافي الخسارة" : "صافي الربح", null, null, null, report.NetLoss > 0 ? report.NetLoss : report.NetProfit]);
                rows.Add([null, "الفرق", null, null, null, report.Difference]);
                return await Program.DownloadTableAsync(format, $"الميزانية العمومية {period}", ["رقم الحساب", "اسم الحساب", "المستوى", "مدين", "دائن", "الرصيد"], rows, "balance-sheet", this, ct);
            }
            case "cash-movement":
            {
                var report = await gateway.GetCashMovementAsync(userNo, fromDate, toDate, accountNo, selectedUserNo, ct);
                // A PDF goes to CashMovementPdfService. Every other format gets the two-column
                // list of items and amounts below.
                if (format.Equals("pdf", StringComparison.OrdinalIgnoreCase))
                {
                    var setup = await gateway.GetAccountingReportSetupAsync(userNo, "check_inpout", ct);
                    var company = await gateway.GetCompanySettingsAsync(ct);
                    // Missing company settings are replaced by blank ones so the PDF can still be
                    // built. The warehouse and user are named from the setup lists; no match, null
                    // included, gives the "all warehouses" and "all users" labels.
                    var pdf = await cashMovementPdf.GenerateAsync(report, company ?? new CompanySettings("", "", "", "", 0, "", "", "", "", "", "", "", "", "", "", "", "", false), fromDate, toDate,
                        setup.Warehouses.FirstOrDefault(x => x.No == accountNo)?.Name ?? "جميع المخازن", setup.Users.FirstOrDefault(x => x.No == selectedUserNo)?.Name ?? "جميع المستخدمين", "A4", ct);
                    return Results.File(pdf, "application/pdf", "cash-movement.pdf");
                }
                (string, decimal)[] values =
                [
                    ("مبيعات نقدية", report.CashSales), ("مبيعات آجلة", report.CreditSales), ("مرتجع نقدي", report.CashReturns), ("مرتجع آجل", report.CreditReturns),
                    ("خصم النقدي", report.CashSalesDiscount), ("خصم الآجل", report.CreditSalesDiscount), ("خصم المرتجع النقدي", report.CashReturnDiscount), ("خصم المرتجع الآجل", report.CreditReturnDiscount),
                    ("تكلفة المبيعات النقدية", report.CashSalesCost), ("تكلفة المبيعات الآجلة", report.CreditSalesCost), ("تكلفة المرتجع النقدي", report.CashReturnCost), ("تكلفة المرتجع الآجل", report.CreditReturnCost),
                    ("سندات القبض", report.Receipts), ("سندات الصرف", report.Payments), ("الاستبدال", report.Replacement), ("نقد مستلم", report.PaidCash), ("الشبكة", report.Network),
                    ("التبرعات", report.Charities), ("صافي المبيعات", report.NetSales), ("صافي تكلفة المبيعات", report.NetSalesCost), ("إجمالي الكاش والشبكة", report.CollectedTotal),
                    ("الربح التقديري", report.EstimatedProfit), ("صافي حركة الصندوق", report.NetCash)
                ];
                // The items keep the fixed order of the array above, one row each.
                return await Program.DownloadTableAsync(format, $"تقرير حركة اليوم {period}", ["البند", "القيمة"],
                    values.Select(x => (IReadOnlyList<object?>)new object?[] { x.Item1, x.Item2 }).ToList(), "cash-movement", this, ct);
            }
        }
        return Results.NotFound();
    }

    // The exports of /api/reports/operations/{kind}: vouchers (jobKind: the voucher type, partyNo: the account, agentNo: the
    // user), the tax declaration, unbalanced journals, agents' movement (jobNo: the agent) and an agent's closings in the period.
    public async Task<IResult> OperationalReportAsync(long userNo, string kind, string format, DateTime fromDate, DateTime toDate,
        int? jobKind, long? agentNo, long? jobNo, long? partyNo, IOracleSalesGateway gateway, CancellationToken ct)
    {
        // Every date column in these reports uses this year/month/day form.
        static string Day(DateTime date) => date.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);
        switch (kind.ToLowerInvariant())
        {
            case "vouchers":
            {
                var rows = await gateway.GetVoucherReportAsync(userNo, fromDate, toDate, jobKind, partyNo, agentNo, null, ct);
                // Voucher type 1 gets one label and every other type the other.
                return await Program.DownloadTableAsync(format, "تقرير سندات القبض والصرف", ["رقم السند", "النوع", "التاريخ", "الحساب المدين", "الحساب الدائن", "المبلغ", "البيان", "المستخدم"],
                    rows.Select(r => (IReadOnlyList<object?>)new object?[] { r.SerialNo, r.VoucherType == 1 ? "قبض" : "صرف", Day(r.Date), $"{r.DebitAccountNo} - {r.DebitAccountName}", $"{r.CreditAccountNo} - {r.CreditAccountName}", r.Amount, r.Note, r.UserName }).ToList(),
                    "vouchers", this, ct);
            }
            case "tax-declaration":
            {
                var report = await gateway.GetTaxDeclarationAsync(userNo, fromDate, toDate, null, ct);
                // Each band becomes six rows, and a final tax-due row is appended, so two bands
                // give 13 rows.
                var rows = report.Bands.SelectMany(r => new IReadOnlyList<object?>[]
                {
                    new object?[] { r.Band, "المبيعات", r.Sales, r.SalesTax, r.SalesDiscount },
                    new object?[] { r.Band, "المرتجعات", r.SalesReturns, r.SalesReturnTax, r.SalesReturnDiscount },
                    new object?[] { r.Band, "صافي المبيعات", r.NetSales, r.NetSalesTax, r.NetSalesDiscount },
                    new object?[] { r.Band, "المشتريات", r.Purchases, r.PurchaseTax, r.PurchaseDiscount },
                    new object?[] { r.Band, "مرتجع المشتريات", r.PurchaseReturns, r.PurchaseReturnTax, r.PurchaseReturnDiscount },
                    new object?[] { r.Band, "صافي المشتريات", r.NetPurchases, r.NetPurchaseTax, r.NetPurchaseDiscount }
                }).Append(new object?[] { "الضريبة المستحقة", "", null, report.TaxDue, null }).ToList();
                return await Program.DownloadTableAsync(format, "الإقرار الضريبي", ["الفئة", "الحركة", "قبل الضريبة", "الضريبة", "الخصم"], rows, "tax-declaration", this, ct);
            }
            case "unbalanced-journals":
            {
                var rows = await gateway.GetUnbalancedJournalsAsync(userNo, fromDate, toDate, null, ct);
                return await Program.DownloadTableAsync(format, "القيود غير الموزونة", ["رقم القيد", "رقم السنة", "التاريخ", "البيان", "المدين", "الدائن", "الفرق", "عدد السطور"],
                    rows.Select(r => (IReadOnlyList<object?>)new object?[] { r.EntryNo, r.YearNo, Day(r.Date), r.Notes, r.Debit, r.Credit, r.Difference, r.Lines }).ToList(),
                    "unbalanced-journals", this, ct);
            }
            case "agent-movement":
            {
                var rows = await gateway.GetAgentMovementAsync(userNo, fromDate, toDate, jobNo, null, ct);
                return await Program.DownloadTableAsync(format, "تقرير حركة المناديب", ["المندوب", "نقدي", "آجل", "مرتجع نقدي", "مرتجع آجل", "سندات القبض", "سندات الصرف", "صافي الحركة", "الفواتير"],
                    rows.Select(r => (IReadOnlyList<object?>)new object?[] { r.UserName, r.CashSales, r.CreditSales, r.CashReturns, r.CreditReturns, r.Receipts, r.Payments, r.NetMovement, r.Invoices }).ToList(),
                    "agent-movement", this, ct);
            }
            case "agent-period":
            {
                var rows = await gateway.GetAgentClosingsPeriodAsync(userNo, fromDate, toDate, agentNo, ct);
                return await Program.DownloadTableAsync(format, "إقفالات المندوب خلال الفترة", ["الرقم", "التاريخ", "مبيعات نقدية", "حجز كميات", "سندات القبض", "مبيعات آجلة", "إجمالي النقدية"],
                    rows.Select(r => (IReadOnlyList<object?>)new object?[] { r.ClosingNo, Day(r.Date), r.CashSales, r.Reservations, r.Receipts, r.CreditSales, r.CashTotal }).ToList(),
                    "agent-period", this, ct);
            }
        }
        return Results.NotFound();
    }

    // The control centre's report (ControlCenterService.LoadAsync: accountNo is the warehouse, customerNo the customer
    // group, documentKind the search text) with its summary under the title.
    public async Task<IResult> ControlAsync(string formName, long userNo, DateTime fromDate, DateTime toDate, long? selectedUserNo, long? customerNo,
        long? accountNo, string? documentKind, string format, ControlCenterService control, CancellationToken ct)
    {
        // LoadAsync takes accountNo before selectedUserNo, the reverse of this method's parameter
        // order.
        var report = await control.LoadAsync(formName, userNo, fromDate, toDate, accountNo, selectedUserNo, customerNo, documentKind, ct);
        // The summary lines follow the period line, which is inserted at the top.
        var lines = report.Summary.Select(x => $"{x.Key}: {Text(x.Value)}").ToList();
        lines.Insert(0, $"الفترة: {fromDate.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture)} - {toDate.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture)}");
        return await LetterAsync(format, formName, lines, report.Columns, report.Rows, null, $"control-{formName}", ct);
    }

    public async Task<IResult> SalonTechnicianParticipationAsync(long userNo, DateTime fromDate, DateTime toDate, long? technicianNo, string format, CancellationToken ct)
    {
        using var scope = scopes!.CreateScope();
        var rows = await scope.ServiceProvider.GetRequiredService<IOracleSalesGateway>().GetSalonTechnicianReportAsync(userNo, fromDate, toDate, technicianNo, ct);
        var data = rows.Select(x => (IReadOnlyList<object?>)new object?[]
        {
            x.TechnicianName, x.InvoiceDate, x.InvoiceNo, x.ServiceName, x.Quantity, x.AmountBeforeTax, x.TaxAmount, x.AmountIncludingTax, x.Commission
        }).ToList();
        // The totals row sums each numeric column; with no rows every sum is 0.
        data.Add(["الإجمالي", null, null, null, rows.Sum(x => x.Quantity), rows.Sum(x => x.AmountBeforeTax), rows.Sum(x => x.TaxAmount), rows.Sum(x => x.AmountIncludingTax), rows.Sum(x => x.Commission)]);
        return await Program.DownloadTableAsync(format, $"مشاركة الفنيين {fromDate.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture)} - {toDate.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture)}",
            ["الفني", "تاريخ الفاتورة", "رقم الفاتورة", "الخدمة", "الكمية", "قبل الضريبة", "الضريبة", "شامل الضريبة", "العمولة"], data, "salon-technicians", this, ct);
    }

    // The technician's ticket for one sale: the services the sale gave them, on 80 mm paper.
    public async Task<IResult> SalonSaleTicketAsync(long userNo, long saleNo, long technicianNo, CancellationToken ct)
    {
        using var scope = scopes!.CreateScope();
        // All of the technician's tasks are fetched, then filtered to this sale in memory and
        // sorted by line number.
        var tasks = (await scope.ServiceProvider.GetRequiredService<IOracleSalesGateway>().GetSalonTasksAsync(userNo, technicianNo, null, null, null, ct))
            .Where(x => x.SaleNo == saleNo).OrderBy(x => x.LineNo).ToList();
        // No task of this technician on this sale gives not found with the SALON_TICKET_NOT_FOUND
        // message.
        if (tasks.Count == 0) return Results.NotFound(new { message = "SALON_TICKET_NOT_FOUND" });
        static string H(object? value) => WebUtility.HtmlEncode(Text(value));
        // The page grows with the task count, 60 mm plus 10 mm per task: three tasks give an 80 mm
        // by 90 mm page.
        var html = new StringBuilder("<!doctype html><html lang=\"ar\" dir=\"rtl\"><head><meta charset=\"utf-8\"><style>" +
            $"@page{{size:80mm {60 + tasks.Count * 10}mm;margin:3mm}}body{{font-family:Tahoma,Arial,sans-serif;font-size:12px;font-weight:600;margin:0}}" +
            ".c{text-align:center}.t{font-size:16px;font-weight:900}.row{display:flex;justify-content:space-between;border-bottom:1px dashed #555;padding:3px 0}" +
            "</style></head><body>");
        // The technician, invoice number and time all come from the first task after sorting.
        html.Append($"<div class=\"c t\">تذكرة الفني</div><div class=\"c\">{H(tasks[0].TechnicianName)}</div>");
        html.Append($"<div class=\"row\"><span>رقم الفاتورة</span><strong>{H(tasks[0].InvoiceNo)}</strong></div><div class=\"row\"><span>التاريخ</span><strong>{H(tasks[0].CreatedAt.ToString("yyyy/MM/dd HH:mm", CultureInfo.InvariantCulture))}</strong></div>");
        foreach (var task in tasks) html.Append($"<div class=\"row\"><span>{H(task.ServiceName)}</span><strong>{H(task.Quantity)}</strong></div>");
        html.Append("</body></html>");
        return Results.File(await HtmlPdfAsync(html.ToString(), ct), "application/pdf", $"salon-ticket-{saleNo}-{technicianNo}.pdf");
    }

    // The pending stock count of a warehouse (supervisorNo) against the book balance, in Arabic or English (language "en").
    public async Task<IResult> PendingStockCountsAsync(long userNo, long supervisorNo, string format, string language, IOracleSalesGateway gateway, CancellationToken ct)
    {
        var counting = await gateway.GetPendingStockCountAsync(userNo, supervisorNo, ct);
        var english = string.Equals(language, "en", StringComparison.OrdinalIgnoreCase);
        string[] headers = english
            ? ["Item No", "Item Name", "Counted", "Book", "Difference", "Cost", "Difference Value"]
            : ["رقم الصنف", "اسم الصنف", "الرصيد الفعلي", "الرصيد الدفتري", "الفرق", "التكلفة", "قيمة الفرق"];
        // The difference value is round(difference × cost, 2): a difference of −3 at cost 2.5
        // gives −7.5.
        var rows = counting.Lines.Select(v => (IReadOnlyList<object?>)new object?[] { v.ItemNo, v.ItemName, v.CountedQuantity, v.BookQuantity, v.Difference, v.Cost, Math.Round(v.Difference * v.Cost, 2) }).ToList();
        // The file name uses the warehouse number that the count carries, not supervisorNo.
        return await Program.DownloadTableAsync(format, english ? $"Pending stock count - {counting.WarehouseName}" : $"الجرد المعلق - {counting.WarehouseName}",
            headers, rows, $"pending-stock-count-{counting.WarehouseNo}", this, ct);
    }

    private async Task<IResult> LetterAsync(string format, string title, IReadOnlyList<string> lines, IReadOnlyList<string> headers,
        IReadOnlyList<IReadOnlyList<object?>> rows, string? note, string fileName, CancellationToken ct)
    {
        // Any format other than pdf, in any letter case, goes through the table download; the
        // letterhead lines and the note are appended as rows of one cell after the data.
        // OfType<string> drops a null note.
        if (!format.Equals("pdf", StringComparison.OrdinalIgnoreCase))
            return await Program.DownloadTableAsync(format, title, headers, rows.Concat(lines.Append(note).OfType<string>().Select(x => (IReadOnlyList<object?>)new object?[] { x })).ToList(), fileName, this, ct);
        // A PDF shows the letterhead lines under the title and the note under the table.
        return Results.File(await HtmlPdfAsync(TableHtml(title, lines, headers, rows, note), ct), "application/pdf", $"{fileName}.pdf");
    }

    private static void AppendRow(StringBuilder sheet, int rowNo, IReadOnlyList<object?> values, int style)
    {
        sheet.Append($"<row r=\"{rowNo}\">");
        for (var i = 0; i < values.Count; i++)
        {
            var cell = $"{Column(i)}{rowNo}";
            var value = values[i];
            // Numbers are written as invariant values, so Excel sees them as numbers. Everything
            // else becomes an escaped inline string, and xml:space keeps leading and trailing
            // spaces.
            if (value is decimal or double or float or int or long or short)
                sheet.Append($"<c r=\"{cell}\" s=\"{style}\"><v>{Convert.ToString(value, CultureInfo.InvariantCulture)}</v></c>");
            else
                sheet.Append($"<c r=\"{cell}\" s=\"{style}\" t=\"inlineStr\"><is><t xml:space=\"preserve\">{SecurityElement.Escape(Text(value))}</t></is></c>");
        }
        sheet.Append("</row>");
    }

    /// <summary>
    /// Dates lose their time, and decimals drop trailing zeros: 1.50 becomes "1.5". Every other
    /// type goes through invariant conversion.
    /// </summary>
    private static string Text(object? value) => value switch
    {
        null => string.Empty,
        DateTime date => date.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture),
        decimal number => number.ToString("0.##", CultureInfo.InvariantCulture),
        _ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty
    };

    /// <summary>
    /// Zero-based index to a column letter: 0 gives A and 25 gives Z. For 26 the call Column(0)
    /// gives "A" and then "A" is appended, making AA; 52 gives BA.
    /// </summary>
    private static string Column(int index) => index < 26 ? ((char)('A' + index)).ToString() : Column(index / 26 - 1) + (char)('A' + index % 26);

    private static string SheetName(string title)
    {
        // The characters Excel forbids in sheet names are removed and the result is trimmed. A
        // title left empty becomes "Sheet1", and longer names are cut to the 31-character limit.
        var name = new string(title.Where(c => !"[]:*?/\\".Contains(c)).ToArray()).Trim();
        return string.IsNullOrEmpty(name) ? "Sheet1" : name[..Math.Min(name.Length, 31)];
    }
}
