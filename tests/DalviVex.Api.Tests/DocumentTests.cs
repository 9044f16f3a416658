/*
 * Integration tests that build the document services in a small DI container, generate PDFs,
 * spreadsheets and print jobs, and check their contents by reading them back. The database tests
 * follow one order: seed a migrated TestDatabase, post a sale or reservation through
 * IOracleSalesGateway, call the document service for that number, then extract text. They depend
 * on external programs: chromium to render, pdftotext and pdfdetach to inspect, and CUPS queues
 * plus a SumatraPDF.exe from the stubs folder for printing. A few tests need no database and
 * construct TabularExportService directly from a configuration.
 */
using System.Diagnostics;
using DalviVex.Api.Contracts;
using DalviVex.Api.Data;
using DalviVex.Api.Services;
using DalviVex.Api.Zatca;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting.Internal;
using Microsoft.Extensions.Logging.Abstractions;
using Npgsql;

namespace DalviVex.Api.Tests;

// The documents, rendered by Debian's chromium and read back with pdftotext; the sale, reservation and label
// documents run against a fresh database (TestDatabase) where the gateway posts the source document.
public sealed class DocumentTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new class instance for each test, so every test gets its own output directory,
    /// and Dispose deletes it recursively with everything the services wrote there.
    /// </summary>
    private readonly string output = Directory.CreateTempSubdirectory("pritezo-docs-").FullName;

    public void Dispose() => Directory.Delete(output, true);

    /// <summary>
    /// Wires the services from in-memory configuration: the database, the browser executable, the
    /// output directory, the sRGB ICC profile path and an optional silent PDF printer. The gateway
    /// is scoped, so tests resolve it through CreateScope, while the document services are
    /// singletons taken from the root provider.
    /// </summary>
    private ServiceProvider Services(string connectionString, string browser = "/usr/bin/chromium", string? printer = null)
    {
        var services = new ServiceCollection();
        services.AddSingleton<IConfiguration>(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["PostgreSQL:ConnectionString"] = connectionString,
            ["Reports:BrowserExecutable"] = browser,
            ["Reports:OutputDirectory"] = output,
            ["Reports:SrgbIccProfile"] = "/usr/share/color/icc/colord/sRGB.icc",
            ["Reports:SilentPdfPrinterExecutable"] = printer,
        }).Build());
        // ContentRootPath points at the same temp directory, so anything a service writes relative
        // to the content root is also removed in Dispose.
        services.AddSingleton<Microsoft.Extensions.Hosting.IHostEnvironment>(new HostingEnvironment { ContentRootPath = output });
        services.AddLogging();
        services.AddSingleton<AccountSessionStore>();
        services.AddScoped<IOracleSalesGateway, OracleSalesGateway>();
        services.AddSingleton<TabularExportService>();
        services.AddSingleton<PdfA3InvoiceService>();
        services.AddSingleton<InvoicePdfService>();
        services.AddSingleton<ReservationPdfService>();
        services.AddSingleton<BarcodeLabelPdfService>();
        return services.BuildServiceProvider();
    }

    /// <summary>
    /// -layout keeps the column positions and "-" sends the text to stdout. Stdout is read to the
    /// end before WaitForExit, because waiting first could block once the pipe buffer fills.
    /// </summary>
    private static string PdfText(string path)
    {
        using var process = Process.Start(new ProcessStartInfo("pdftotext", ["-layout", path, "-"]) { RedirectStandardOutput = true })!;
        var text = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return text;
    }

    /// <summary>
    /// The bytes go to a GUID-named file in the given folder, which is normally the test's output
    /// directory, so the file is cleaned up with it.
    /// </summary>
    private static string PdfText(byte[] pdf, string folder)
    {
        var path = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".pdf");
        File.WriteAllBytes(path, pdf);
        return PdfText(path);
    }

    // A migrated database with a company and one item (12.50 before 15 % VAT) that the gateway can sell.
    private static async Task<TestDatabase> SeededDatabaseAsync()
    {
        var database = await TestDatabase.CreateAsync();
        await database.MigrateAsync();
        await using var cn = new NpgsqlConnection(database.ConnectionString);
        await cn.OpenAsync();
        // price_1 14.375 is 12.50 plus 15 % (12.50 × 1.15). The app_window and pr_users rows give
        // user 1 every right on window 90.
        await using var seed = new NpgsqlCommand("""
            INSERT INTO ad_report(act_no,re_arabic,vat_no,sejel_co,city) VALUES(1,'مؤسسة النور','300000000000003','1010101010','الرياض');
            INSERT INTO items(it_no,it_name,act_no,t_cost,cost_avr,texpercent) VALUES(501,'قهوة عربية',1,5,5,15);
            INSERT INTO bar_items(it_no,bar_no,units,total,price_1,price_low,def_state) VALUES(501,'6281000000501','1',1,14.375,14.375,1);
            -- The reservation window the gateway's reservation read checks (the base seed has no such row yet).
            INSERT INTO app_window(win_no,ad_no,w_no,w_namea,w_namee) VALUES(90,1,90,'حجز كميات','reservation_management');
            INSERT INTO pr_users(us_no,ad_no,win_no,w_view,w_query,w_insert,w_update,w_delete) VALUES(1,1,90,1,1,1,1,1);
            """, cn);
        await seed.ExecuteNonQueryAsync();
        return database;
    }

    /// <summary>
    /// Posts a cash retail sale of 2 units of item 501, looked up by its barcode, with 100
    /// received; each call uses a fresh GUID string as the draft's first argument.
    /// </summary>
    private static async Task<SalePostResponse> PostSaleAsync(IServiceProvider provider) =>
        await provider.CreateScope().ServiceProvider.GetRequiredService<IOracleSalesGateway>().PostSaleAsync(
            new SaleDraftRequest(Guid.NewGuid().ToString("N"), "test", 1, null, SaleMode.Retail, SalePaymentType.Cash, 100m, null, null,
                [new SaleLineRequest(501, "6281000000501", 2, null, 0)], CashReceivedAmount: 100m), CancellationToken.None);

    [Fact]
    public async Task Sale_invoice_pdf_shows_the_posted_sale_number_lines_and_totals()
    {
        await using var database = await SeededDatabaseAsync();
        using var provider = Services(database.ConnectionString);
        var sale = await PostSaleAsync(provider);
        var pdf = provider.GetRequiredService<InvoicePdfService>();

        Assert.True(await pdf.GenerateAsync(sale.SaleNo, CancellationToken.None));

        var text = PdfText(pdf.GetExistingPath(sale.SaleNo)!);
        Assert.Contains(sale.InvoiceNo, text);
        Assert.Contains("قهوة عربية", text);
        Assert.Contains("6281000000501", text);
        // Amounts are formatted N2 with the invariant culture, so 28.75 is matched as "28.75"
        // whatever culture the machine uses.
        Assert.Contains(sale.NetAmount.ToString("N2", System.Globalization.CultureInfo.InvariantCulture), text);
        Assert.Contains(sale.TaxAmount.ToString("N2", System.Globalization.CultureInfo.InvariantCulture), text);
        Assert.Contains(sale.GrandTotal.ToString("N2", System.Globalization.CultureInfo.InvariantCulture), text);
        Assert.Contains("مؤسسة النور", text);
    }

    [Fact]
    public async Task Signed_sale_invoice_pdf_carries_its_zatca_xml_as_pdfa3()
    {
        await using var database = await SeededDatabaseAsync();
        using var provider = Services(database.ConnectionString);
        var sale = await PostSaleAsync(provider);
        await using (var cn = new NpgsqlConnection(database.ConnectionString))
        {
            await cn.OpenAsync();
            // Writing zatca_xml straight into the sale row is what lets the PDF service treat this
            // sale as signed and embed the XML.
            await using var sign = new NpgsqlCommand($"UPDATE fwatir_sale SET zatca_xml='<Invoice><ID>{sale.InvoiceNo}</ID></Invoice>' WHERE fs_no={sale.SaleNo}", cn);
            await sign.ExecuteNonQueryAsync();
        }
        var pdf = provider.GetRequiredService<InvoicePdfService>();

        Assert.True(await pdf.GenerateAsync(sale.SaleNo, CancellationToken.None));

        var path = pdf.GetExistingPath(sale.SaleNo)!;
        // pdfdetach -list prints the names of the files embedded in the PDF, and the test expects
        // one named after the sale number.
        using var detach = Process.Start(new ProcessStartInfo("pdfdetach", ["-list", path]) { RedirectStandardOutput = true })!;
        Assert.Contains($"invoice-{sale.SaleNo}.xml", detach.StandardOutput.ReadToEnd());
        // Latin-1 maps each byte to one character, so the raw PDF and its XMP metadata can be
        // searched as text without decode errors.
        var raw = System.Text.Encoding.Latin1.GetString(File.ReadAllBytes(path));
        // pdfaid:part="3" in the XMP declares PDF/A-3, and /GTS_PDFA1 is the output-intent subtype
        // that PDF/A files carry.
        Assert.Contains("pdfaid:part=\"3\"", raw);
        Assert.Contains("/GTS_PDFA1", raw);
    }

    [Fact]
    public async Task Cashier_receipt_pdf_shows_the_sale_lines_and_total()
    {
        await using var database = await SeededDatabaseAsync();
        using var provider = Services(database.ConnectionString);
        var sale = await PostSaleAsync(provider);

        // The cashier download must come back as a PhysicalFileHttpResult, whose FileName is a
        // path on disk that pdftotext can read.
        var result = await provider.GetRequiredService<InvoicePdfService>().DownloadCashierAsync(sale.SaleNo, false, CancellationToken.None, new ZatcaWakeSignal());

        var text = PdfText(Assert.IsType<PhysicalFileHttpResult>(result).FileName);
        Assert.Contains(sale.InvoiceNo, text);
        Assert.Contains("قهوة عربية", text);
        Assert.Contains(sale.GrandTotal.ToString("N2", System.Globalization.CultureInfo.InvariantCulture), text);
    }

    [Fact]
    public async Task Reservation_pdf_lists_the_reserved_items()
    {
        await using var database = await SeededDatabaseAsync();
        using var provider = Services(database.ConnectionString);
        // Reserves 3 units of the seeded item, which needs the reservation window and user rights
        // added in the seed.
        var reservation = await provider.CreateScope().ServiceProvider.GetRequiredService<IOracleSalesGateway>().PostReservationAsync(
            new ReservationDraftRequest(Guid.NewGuid().ToString("N"), "test", 1, [new ReservationLineRequest(501, "6281000000501", 3, null)]),
            CancellationToken.None);
        var documents = provider.GetRequiredService<ReservationPdfService>();

        var created = await documents.GenerateAsync("erp/system/company", reservation.ReservationNo, CancellationToken.None);

        // Created confirms a new file was written, not an existing one returned, before the
        // download is read.
        Assert.True(created.Created);
        var text = PdfText(Assert.IsType<PhysicalFileHttpResult>(await documents.DownloadAsync(reservation.ReservationNo)).FileName);
        Assert.Contains("حجز كميات", text);
        Assert.Contains(reservation.TransferNo.ToString(), text);
        Assert.Contains("قهوة عربية", text);
    }

    [Fact]
    public async Task Barcode_label_pdf_carries_the_item_and_its_barcode()
    {
        await using var database = await SeededDatabaseAsync();
        using var provider = Services(database.ConnectionString);
        var labels = provider.GetRequiredService<BarcodeLabelPdfService>();

        // On a 40x25 mm label full with the dates, the name keeps its line.
        var label = await labels.CreateAsync(new BarcodeLabelRequest(1, 501, "6281000000501", 2, 14.38m, DateTime.Today, DateTime.Today.AddYears(1), 40, 25, null, null, null, 1,
            "CODE128", true, true, true, false, null), CancellationToken.None);

        var text = PdfText(Assert.IsType<PhysicalFileHttpResult>(labels.Download(label.FileName)).FileName);
        // Splitting on the barcode gives one more piece than there are occurrences, so Length - 1
        // == 2 means the barcode text appears exactly twice.
        Assert.Equal(2, text.Split("6281000000501").Length - 1);
        Assert.Contains("قهوة عربية", text);
        // The 14.38 price passed in the request must come out unchanged on the label.
        Assert.Contains("14.38", text);
    }

    [Fact]
    public async Task Account_statement_export_is_a_letter_with_the_folios_the_rows_and_the_notice()
    {
        await using var database = await SeededDatabaseAsync();
        await using (var cn = new NpgsqlConnection(database.ConnectionString))
        {
            await cn.OpenAsync();
            // Adds a level-4 account and a journal entry dated today that debits it 230. The
            // report range from yesterday to today includes that entry.
            await using var seed = new NpgsqlCommand($"""
                INSERT INTO acc_tree(acc_no,acc_name,level_no) VALUES(10300100007,'عميل الكشف',4);
                INSERT INTO parent_kaid(k_no,k_no_year,dt,notes,act_no) VALUES(9001,1,'{DateTime.Today:yyyy-MM-dd}','فاتورة آجلة',1);
                INSERT INTO child_kaid(k_no,ser_no,hisab_no,madin,dain,notes) VALUES(9001,1,10300100007,230,0,'فاتورة آجلة');
                """, cn);
            await seed.ExecuteNonQueryAsync();
        }
        using var provider = Services(database.ConnectionString);
        var export = provider.GetRequiredService<TabularExportService>();
        var gateway = provider.CreateScope().ServiceProvider.GetRequiredService<IOracleSalesGateway>();

        // "W-17" and "S-42" are arbitrary markers that the assertions below expect to find in the
        // rendered letter.
        var result = await export.AccountingReportAsync(1, "account-statement", "pdf", DateTime.Today.AddDays(-1), DateTime.Today, null, null, null, null, null,
            10300100007, null, null, "W-17", "S-42", gateway, new CashMovementPdfService(export), CancellationToken.None);

        var text = PdfText(Assert.IsType<FileContentHttpResult>(result).FileContents.ToArray(), output);
        Assert.Contains("عميل الكشف", text);
        Assert.Contains("W-17", text);
        Assert.Contains("S-42", text);
        Assert.Contains("230", text);
        Assert.Contains("عشرة", text);
        Assert.Contains("مؤسسة النور", text);
    }

    [Fact]
    public async Task Cashier_print_sends_each_copy_to_the_printers_queue()
    {
        // SumatraPDF's stand-in hands the receipt to CUPS; POS80_Receipt (stubs/printers.sh) saves its raw jobs.
        var stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs"));
        await using var database = await SeededDatabaseAsync();
        using var provider = Services(database.ConnectionString, printer: Path.Combine(stubs, "SumatraPDF.exe"));
        var sale = await PostSaleAsync(provider);
        // Print jobs are read from PRITEZO_PRINT_OUT, or from /tmp/pritezo-print when the variable
        // is unset.
        var jobs = Path.Combine(Environment.GetEnvironmentVariable("PRITEZO_PRINT_OUT") ?? "/tmp/pritezo-print");
        // Snapshots the existing job files so that only jobs created by this test are counted.
        var before = Directory.GetFiles(jobs, "POS80_Receipt-*.prn").ToHashSet();

        // The candidate callback returns a single candidate bound to POS80_Receipt, and the final
        // argument asks for 2 copies.
        var result = await provider.GetRequiredService<InvoicePdfService>().PrintCashierAsync(sale.SaleNo, false, CancellationToken.None, new ZatcaWakeSignal(),
            _ => Task.FromResult<(IResult?, IReadOnlyList<InvoicePrintCandidate>)>((null, [new InvoicePrintCandidate(1, "POS80_Receipt", new InvoicePrintBinding(1, "test"))])), 2);

        Assert.True(Assert.IsType<Ok<CashierPrintResponse>>(result).Value!.Printed);
        // Other tests print to the same queue: the jobs are the new ones that hold this sale's receipt, one a copy.
        string[] printed = [];
        // Polls up to 150 times with 100 ms between tries, about 15 seconds, and stops as soon as
        // two new PDF jobs containing this invoice number appear.
        for (var i = 0; i < 150 && printed.Length < 2; i++, await Task.Delay(100))
            printed = Directory.GetFiles(jobs, "POS80_Receipt-*.prn").Where(x => !before.Contains(x))
                .Where(x => File.ReadAllBytes(x).AsSpan().StartsWith("%PDF"u8) && PdfText(x).Contains(sale.InvoiceNo)).ToArray();
        Assert.Equal(2, printed.Length);
    }

    [Fact]
    public async Task Printer_lists_name_the_server_queues()
    {
        // The CUPS queues stubs/printers.sh adds (the README's test command runs it first).
        using var provider = Services("Host=127.0.0.1");

        var printers = await provider.GetRequiredService<BarcodeLabelPdfService>().GetServerPrintersAsync(CancellationToken.None);

        Assert.Contains("XPrinter_TSPL_Label", printers);
        Assert.Contains("POS80_Receipt", printers);
    }

    [Fact]
    public void Excel_export_opens_as_a_workbook_whose_first_sheet_holds_the_rows()
    {
        var export = new TabularExportService(new ConfigurationBuilder().Build());

        // Mixes a long, a string and a decimal per row, so the check covers both inline strings
        // and numeric cells.
        var bytes = export.Excel("أرصدة العملاء", ["الرقم", "الاسم", "الرصيد"], [[1L, "عميل أول", 150.5m], [2L, "عميل ثان", -20m]]);

        using var document = SpreadsheetDocument.Open(new MemoryStream(bytes), false);
        var workbook = document.WorkbookPart!;
        var sheet = workbook.Workbook.Sheets!.Elements<Sheet>().First();
        // Inline-string cells are read from their InlineString text and all other cells from
        // CellValue, so numbers come back as stored, e.g. 150.5m as "150.5" and -20m as "-20".
        var rows = ((WorksheetPart)workbook.GetPartById(sheet.Id!)).Worksheet.Descendants<Row>()
            .Select(r => r.Elements<Cell>().Select(c => c.DataType?.Value == CellValues.InlineString ? c.InlineString!.Text!.Text : c.CellValue!.Text).ToArray())
            .ToList();
        // Row 0 holds the title and row 1 the headers, so data starts at row 2.
        Assert.Equal(["أرصدة العملاء"], rows[0]);
        Assert.Equal(["الرقم", "الاسم", "الرصيد"], rows[1]);
        Assert.Equal(["1", "عميل أول", "150.5"], rows[2]);
        Assert.Equal(["2", "عميل ثان", "-20"], rows[3]);
    }

    [Fact]
    public async Task Item_import_template_has_the_columns_the_importer_reads()
    {
        var export = new TabularExportService(new ConfigurationBuilder().Build());

        var template = Assert.IsType<FileContentHttpResult>(await export.ItemImportTemplateAsync("ar"));

        // The importer finds its name column in the template and stops only because no item row follows.
        var refused = Assert.Throws<InvalidOperationException>(() => ItemImportFileParser.Parse("template.xlsx", template.FileContents.ToArray()));
        Assert.Equal("IMPORT_NO_DATA_ROWS", refused.Message);

        // A price written with a decimal comma is read in the machine's number format, not as a thousands separator.
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // de-DE uses a decimal comma. The quotes keep "12,5" in one CSV field, which should parse
        // as 12.5, not 125.
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
        try { Assert.Equal(12.5m, Assert.Single(ItemImportFileParser.Parse("items.csv", "name,retail\nشاي,\"12,5\"\n"u8.ToArray())).RetailInclusive); }
        finally { System.Globalization.CultureInfo.CurrentCulture = culture; }
    }

    [Fact]
    public async Task Account_tree_pdf_lists_the_accounts()
    {
        await using var database = await SeededDatabaseAsync();
        using var provider = Services(database.ConnectionString);

        var result = await provider.GetRequiredService<TabularExportService>().AccountTreeAsync(1,
            provider.CreateScope().ServiceProvider.GetRequiredService<IOracleSalesGateway>(), CancellationToken.None);

        var text = PdfText(Assert.IsType<FileContentHttpResult>(result).FileContents.ToArray(), output);
        Assert.Contains("دليل الحسابات", text);
        Assert.Contains("صندوق الكاشير", text);
        // This account number comes from the migrated base data, since this class's seed does not
        // insert it.
        Assert.Contains("10200100001", text);
    }

    [Fact]
    public async Task Table_pdf_export_holds_the_title_and_rows()
    {
        // Only the browser is configured, because PdfAsync renders from the given rows and needs
        // no database or output directory.
        var export = new TabularExportService(new ConfigurationBuilder().AddInMemoryCollection(
            new Dictionary<string, string?> { ["Reports:BrowserExecutable"] = "/usr/bin/chromium" }).Build());

        var text = PdfText(await export.PdfAsync("تقرير المصروفات", ["الرقم", "البيان"], [[7L, "إيجار المحل"]], CancellationToken.None), output);

        Assert.Contains("تقرير المصروفات", text);
        Assert.Contains("إيجار المحل", text);
    }

    [Fact]
    public async Task Unknown_sale_number_makes_no_document()
    {
        await using var database = await SeededDatabaseAsync();
        using var provider = Services(database.ConnectionString);
        await PostSaleAsync(provider);
        var pdf = provider.GetRequiredService<InvoicePdfService>();

        // Sale 987654 was never posted, so generating it answers 404, leaves no file behind, and a
        // download also answers 404.
        Assert.Equal(404, Assert.IsAssignableFrom<IStatusCodeHttpResult>(await pdf.GenerateSaleAsync(987654, CancellationToken.None)).StatusCode);
        Assert.Null(pdf.GetExistingPath(987654));
        Assert.Equal(404, Assert.IsAssignableFrom<IStatusCodeHttpResult>(await pdf.DownloadAsync(987654, CancellationToken.None)).StatusCode);
    }

    [Fact]
    public async Task Pdf_export_without_a_browser_is_refused()
    {
        var export = new TabularExportService(new ConfigurationBuilder().AddInMemoryCollection(
            new Dictionary<string, string?> { ["Reports:BrowserExecutable"] = "/nonexistent/chromium" }).Build());

        // A browser path that does not exist must fail with InvalidOperationException rather than
        // time out or return an empty PDF.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => export.HtmlPdfAsync("<p>x</p>", CancellationToken.None));

        // StartsWith allows the message to carry details after the error code.
        Assert.StartsWith("PDF_BROWSER_NOT_FOUND", refused.Message);
    }
}
