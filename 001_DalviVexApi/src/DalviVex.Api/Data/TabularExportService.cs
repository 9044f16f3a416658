using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Security;
using System.Text;

namespace DalviVex.Api.Data;

/// <summary>
/// Exports report tables as an Excel workbook (.xlsx, Open XML parts written directly) or as a PDF printed by the browser.
/// </summary>
public sealed class TabularExportService(IConfiguration configuration)
{
    private readonly string _browserPath = configuration["Reports:BrowserExecutable"] ?? string.Empty;

    public byte[] Excel(string title, IReadOnlyList<string> headers, IReadOnlyList<IReadOnlyList<object?>> rows)
    {
        var sheet = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
            "<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetViews><sheetView rightToLeft=\"1\" workbookViewId=\"0\"/></sheetViews><sheetData>");
        AppendRow(sheet, 1, [title], 1);
        AppendRow(sheet, 2, headers.Cast<object?>().ToList(), 1);
        for (var i = 0; i < rows.Count; i++) AppendRow(sheet, i + 3, rows[i], 0);
        sheet.Append("</sheetData></worksheet>");

        using var stream = new MemoryStream();
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
        {
            void Part(string name, string xml)
            {
                using var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
                writer.Write(xml);
            }
            Part("[Content_Types].xml", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">" +
                "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/>" +
                "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>" +
                "<Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>" +
                "<Override PartName=\"/xl/styles.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml\"/></Types>");
            Part("_rels/.rels", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
                "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
            Part("xl/workbook.xml", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\">" +
                $"<sheets><sheet name=\"{SecurityElement.Escape(SheetName(title))}\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>");
            Part("xl/_rels/workbook.xml.rels", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
                "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet1.xml\"/>" +
                "<Relationship Id=\"rId2\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles\" Target=\"styles.xml\"/></Relationships>");
            Part("xl/styles.xml", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><styleSheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\">" +
                "<fonts count=\"2\"><font><sz val=\"11\"/><name val=\"Arial\"/></font><font><b/><sz val=\"11\"/><name val=\"Arial\"/></font></fonts>" +
                "<fills count=\"2\"><fill><patternFill patternType=\"none\"/></fill><fill><patternFill patternType=\"gray125\"/></fill></fills>" +
                "<borders count=\"1\"><border/></borders><cellStyleXfs count=\"1\"><xf/></cellStyleXfs>" +
                "<cellXfs count=\"2\"><xf fontId=\"0\"/><xf fontId=\"1\" applyFont=\"1\"/></cellXfs></styleSheet>");
            Part("xl/worksheets/sheet1.xml", sheet.ToString());
        }
        return stream.ToArray();
    }

    public Task<byte[]> PdfAsync(string title, IReadOnlyList<string> headers, IReadOnlyList<IReadOnlyList<object?>> rows, CancellationToken ct)
    {
        static string H(object? value) => WebUtility.HtmlEncode(Text(value));
        var html = new StringBuilder("<!doctype html><html lang=\"ar\" dir=\"rtl\"><head><meta charset=\"utf-8\"><style>" +
            "@page{size:A4 landscape;margin:8mm}*{box-sizing:border-box}body{font-family:Tahoma,Arial,sans-serif;color:#17211d;font-size:10px;margin:0}" +
            "h1{text-align:center;font-size:17px;color:#244d40;margin:0 0 4px}.sub{text-align:center;color:#5d6c66;margin-bottom:7px}" +
            "table{width:100%;border-collapse:collapse}thead{display:table-header-group}tr{page-break-inside:avoid}" +
            "th,td{border:1px solid #8c9b95;padding:3px 4px;text-align:right;overflow-wrap:anywhere}th{background:#dcece5;color:#173e31}.n{text-align:left;direction:ltr}" +
            "</style></head><body>");
        html.Append($"<h1>{H(title)}</h1><div class=\"sub\">تاريخ الإصدار: {DateTime.Now.ToString("yyyy/MM/dd HH:mm", CultureInfo.InvariantCulture)}</div><table><thead><tr>");
        foreach (var header in headers) html.Append($"<th>{H(header)}</th>");
        html.Append("</tr></thead><tbody>");
        foreach (var row in rows)
        {
            html.Append("<tr>");
            foreach (var value in row) html.Append(value is decimal or double or float or int or long ? $"<td class=\"n\">{H(value)}</td>" : $"<td>{H(value)}</td>");
            html.Append("</tr>");
        }
        html.Append("</tbody></table></body></html>");
        return HtmlPdfAsync(html.ToString(), ct);
    }

    public async Task<byte[]> HtmlPdfAsync(string html, CancellationToken ct)
    {
        var root = Path.Combine(Path.GetTempPath(), "pritezo-export", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        try
        {
            var htmlPath = Path.Combine(root, "document.html");
            var pdfPath = Path.Combine(root, "document.pdf");
            await File.WriteAllTextAsync(htmlPath, html, new UTF8Encoding(false), ct);
            await BrowserPdfRenderer.RenderAsync(htmlPath, pdfPath, root, _browserPath, TimeSpan.FromSeconds(60), ct);
            return await File.ReadAllBytesAsync(pdfPath, ct);
        }
        finally { try { Directory.Delete(root, true); } catch { } }
    }

    // The columns ItemImportFileParser reads back.
    public Task<IResult> ItemImportTemplateAsync(string? language)
    {
        string[] headers = string.Equals(language, "en", StringComparison.OrdinalIgnoreCase)
            ? ["Item No", "Item Name", "Barcode", "Category", "Unit", "Factor", "Cost", "Retail Inclusive", "Wholesale Inclusive", "Tax Percent"]
            : ["رقم الصنف", "اسم الصنف", "الباركود", "المجموعة", "الوحدة", "المعامل", "التكلفة قبل الضريبة", "سعر التجزئة شامل الضريبة", "سعر الجملة شامل الضريبة", "نسبة الضريبة %"];
        var sheet = Excel(string.Equals(language, "en", StringComparison.OrdinalIgnoreCase) ? "Items import" : "استيراد الأصناف", headers, []);
        return Task.FromResult(Results.File(sheet, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", "items-import-template.xlsx"));
    }

    public async Task<IResult> DirectTaxExpenseDocumentAsync(long userNo, long documentNo, string format, IOracleSalesGateway gateway, CancellationToken ct)
    {
        var document = await gateway.GetTaxExpenseAsync(documentNo, userNo, ct);
        if (document is null) return Results.NotFound();
        var rows = document.Lines.Select(x => (IReadOnlyList<object?>)new object?[]
        {
            x.ItemNo, x.Barcode, x.Description, x.AmountBeforeTax, x.TaxPercent, Math.Round(x.AmountBeforeTax * x.TaxPercent / 100, 2),
            Math.Round(x.AmountBeforeTax * (100 + x.TaxPercent) / 100, 2)
        }).ToList();
        return await Program.DownloadTableAsync(format, $"مصروف ضريبي رقم {document.SequenceNo} - {document.SupplierName} - {document.Date.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture)}",
            ["رقم الصنف", "الباركود", "البيان", "قبل الضريبة", "نسبة الضريبة", "الضريبة", "الإجمالي"], rows, $"tax-expense-{documentNo}", this, ct);
    }

    public async Task<IResult> DownloadJournalEntryAsync(long userNo, long entryNo, IOracleSalesGateway gateway, CancellationToken ct)
    {
        var entry = await gateway.GetJournalEntryAsync(userNo, entryNo, ct);
        if (entry is null) return Results.NotFound();
        var rows = entry.Lines.Select(x => (IReadOnlyList<object?>)new object?[] { x.AccountNo, x.AccountName, x.Debit, x.Credit, x.Notes })
            .Append(["", "الإجمالي", entry.TotalDebit, entry.TotalCredit, ""]).ToList();
        var pdf = await PdfAsync($"قيد يومية رقم {entry.EntryNo} - {entry.Date.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture)} - {entry.Notes}",
            ["رقم الحساب", "اسم الحساب", "مدين", "دائن", "البيان"], rows, ct);
        return Results.File(pdf, "application/pdf", $"journal-{entryNo}.pdf");
    }

    public async Task<IResult> AccountTreeAsync(long userNo, IOracleSalesGateway gateway, CancellationToken ct)
    {
        var accounts = await gateway.GetAccountTreeAsync(userNo, null, -1, ct);
        var rows = accounts.Select(x => (IReadOnlyList<object?>)new object?[]
        {
            x.AccountNo, x.AccountName, x.ParentAccountNo, x.LevelNo, x.DebitCreditType switch { 1 => "مدين", 2 => "دائن", _ => "مدين / دائن" }
        }).ToList();
        var pdf = await PdfAsync("دليل الحسابات", ["رقم الحساب", "اسم الحساب", "الحساب الأب", "المستوى", "الطبيعة"], rows, ct);
        return Results.File(pdf, "application/pdf", "account-tree.pdf");
    }

    private static void AppendRow(StringBuilder sheet, int rowNo, IReadOnlyList<object?> values, int style)
    {
        sheet.Append($"<row r=\"{rowNo}\">");
        for (var i = 0; i < values.Count; i++)
        {
            var cell = $"{Column(i)}{rowNo}";
            var value = values[i];
            if (value is decimal or double or float or int or long or short)
                sheet.Append($"<c r=\"{cell}\" s=\"{style}\"><v>{Convert.ToString(value, CultureInfo.InvariantCulture)}</v></c>");
            else
                sheet.Append($"<c r=\"{cell}\" s=\"{style}\" t=\"inlineStr\"><is><t xml:space=\"preserve\">{SecurityElement.Escape(Text(value))}</t></is></c>");
        }
        sheet.Append("</row>");
    }

    private static string Text(object? value) => value switch
    {
        null => string.Empty,
        DateTime date => date.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture),
        decimal number => number.ToString("0.##", CultureInfo.InvariantCulture),
        _ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty
    };

    private static string Column(int index) => index < 26 ? ((char)('A' + index)).ToString() : Column(index / 26 - 1) + (char)('A' + index % 26);

    private static string SheetName(string title)
    {
        var name = new string(title.Where(c => !"[]:*?/\\".Contains(c)).ToArray()).Trim();
        return string.IsNullOrEmpty(name) ? "Sheet1" : name[..Math.Min(name.Length, 31)];
    }
}
