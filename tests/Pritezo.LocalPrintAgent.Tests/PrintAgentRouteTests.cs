/*
 * Integration tests that start the print agent in memory through WebApplicationFactory, post JSON
 * to its routes, and check the bytes the spooler saved. Each print call is wrapped in NewFiles or
 * NextRawJob. These list the output folder before the post, then poll until new files appear and
 * their sizes stop changing. The receipt and kitchen tests also send the same request to the
 * matching render route and require the spooled job to be byte-identical. All tests share one
 * output folder, and each test's own before-listing is how it tells its file apart from files that
 * were already there.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using Microsoft.AspNetCore.Mvc.Testing;

namespace Pritezo.LocalPrintAgent.Tests;

// The agent's routes against the CUPS stand-in queues that stubs/printers.sh adds; each job is read back
// from what the queue saved (raw jobs as <queue>-<job>.prn, GDI and PDF jobs as cups-pdf files).
public sealed class PrintAgentRouteTests : IClassFixture<WebApplicationFactory<Program>>
{
    /// <summary>
    /// These names must match the queues the stub script creates; the health test checks that all
    /// four are listed.
    /// </summary>
    private const string Tspl = "XPrinter_TSPL_Label", Zpl = "Zebra_ZPL_Label", Receipt = "POS80_Receipt", Pdf = "pritezo_pdf";
    /// <summary>
    /// Raw jobs land directly in this folder, and PDF output lands in its "pdf" subfolder.
    /// </summary>
    private static readonly string Out = Environment.GetEnvironmentVariable("PRITEZO_PRINT_OUT") ?? "/tmp/pritezo-print";
    private readonly HttpClient client;

    public PrintAgentRouteTests(WebApplicationFactory<Program> factory) => client = factory.CreateClient();

    [Fact]
    public async Task Health_and_printers_list_the_spooler_queues()
    {
        Assert.Contains("\"status\":\"ok\"", await client.GetStringAsync("/health"));
        var printers = await client.GetFromJsonAsync<string[]>("/printers");
        // Superset lets the spooler report extra queues, but each of the four must be present.
        Assert.Superset(new HashSet<string> { Tspl, Zpl, Receipt, Pdf }, printers!.ToHashSet());
    }

    [Fact]
    public async Task Print_downloads_the_pdf_and_spools_each_copy()
    {
        // A label is first printed to the PDF queue only to get a real PDF file that the local
        // listener can serve.
        var pdf = await NewFiles(Path.Combine(Out, "pdf"), 1, () => Post("/print-label", Label(Pdf, "windows")));
        using var server = new HttpListener();
        var url = $"http://127.0.0.1:{FreePort()}/";
        server.Prefixes.Add(url);
        server.Start();
        // Only one request is ever answered, so both copies below must come from a single
        // download.
        _ = Task.Run(async () =>
        {
            var context = await server.GetContextAsync();
            await context.Response.OutputStream.WriteAsync(await File.ReadAllBytesAsync(pdf[0]));
            context.Response.Close();
        });
        // The request asks for copies = 2, so NewFiles waits for at least two new, settled PDF
        // files.
        var printed = await NewFiles(Path.Combine(Out, "pdf"), 2,
            () => Post("/print", new { pdfUrl = url + "label.pdf", printerName = Pdf, copies = 2 }));
        Assert.All(printed, file => Assert.StartsWith("%PDF", Encoding.ASCII.GetString(File.ReadAllBytes(file), 0, 4)));

        // A PDF on a host that is neither loopback nor a listed origin is not fetched.
        var other = await client.PostAsJsonAsync("/print", new { pdfUrl = "http://files.example.invalid/label.pdf", printerName = Pdf });
        Assert.Equal(HttpStatusCode.BadRequest, other.StatusCode);
    }

    [Fact]
    public async Task Print_label_sends_a_tspl_bitmap_to_a_tspl_printer()
    {
        // Latin1 maps each byte to one char, so string indexes line up with the raw bitmap bytes.
        var job = Encoding.Latin1.GetString(await NextRawJob(Tspl, () => Post("/print-label", Label(Tspl, "auto", copies: 2))));
        Assert.StartsWith("SIZE 40 mm,22 mm\r\nGAP 2 mm,0 mm\r\n", job);
        // TSPL BITMAP takes width in bytes and height in dots. 40 bytes is 320 dots and 176 rows;
        // at 8 dots per mm that is 40 x 22 mm, four times the 80 x 44 test image.
        var bitmap = job.IndexOf("BITMAP 0,0,40,176,0,", StringComparison.Ordinal);
        Assert.True(bitmap > 0);
        // The label image is all black, and TSPL's BITMAP prints a dot for each 0 bit.
        Assert.Equal('\0', job[bitmap + "BITMAP 0,0,40,176,0,".Length]);
        // PRINT 2,1 is two sets of one copy, matching copies: 2.
        Assert.EndsWith("\r\nPRINT 2,1\r\n", job);
    }

    [Fact]
    public async Task Print_label_on_a_plain_printer_prints_the_image_at_the_label_size()
    {
        var pdf = await NewFiles(Path.Combine(Out, "pdf"), 1, () => Post("/print-label", Label(Pdf, "auto")));
        // Needs pdfinfo on PATH; its text output is searched for the page size.
        var info = Run("pdfinfo", pdf[0]);
        // 40 x 22 mm at 72 points per inch is about 113 x 62 points, the same label size the TSPL
        // test uses.
        Assert.Contains("113 x 62 pts", info);
    }

    [Fact]
    public async Task Test_label_raw_sends_zpl_and_refuses_a_printer_without_a_label_language()
    {
        var job = Encoding.ASCII.GetString(await NextRawJob(Zpl, () => Post("/test-label-raw", new { printerName = Zpl, barcode = "6281000000019" })));
        // ^PW320 and ^LL176 give the same 320 x 176 dot label as the TSPL bitmap.
        Assert.StartsWith("^XA^PW320^LL176", job);
        Assert.Contains("^BCN,96,Y,N,N^FD6281000000019^FS", job);

        var refused = await client.PostAsJsonAsync("/test-label-raw", new { printerName = Receipt });
        // A receipt queue has no label language, and the route answers 500 with a message naming
        // the choices.
        Assert.Equal(HttpStatusCode.InternalServerError, refused.StatusCode);
        Assert.Contains("Choose TSPL or ZPL", await refused.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Print_label_content_raw_draws_the_text_and_lets_the_printer_draw_the_barcode()
    {
        var request = new
        {
            printerName = Tspl, language = "auto", copies = 3, pageWidthMm = 60, pageHeightMm = 40, gapMm = 2, dpi = 203,
            barcode = "628100001", codeType = "code128", itemName = "حليب طازج", unitName = "حبة", price = 5.75m,
            showPrice = true, showItemName = true, showCompanyName = true, companyName = "متجر الرياض",
            productionDate = "2026-12-01", expiryDate = "2027-01-01", barcodeHeightMm = 9, unitFactor = 1
        };
        // The Arabic text and dates are rendered into the bitmap, and the barcode becomes a TSPL
        // BARCODE command.
        var job = Encoding.Latin1.GetString(await NextRawJob(Tspl, () => Post("/print-label-content-raw", request)));
        Assert.StartsWith("SIZE 60 mm,40 mm\r\n", job);
        // 60 bytes per row is 480 dots; 320 rows at 8 dots per mm is the 40 mm page height.
        Assert.Contains("BITMAP 0,0,60,320,0,", job);
        // Height 72 is barcodeHeightMm 9 times 8 dots per mm. The fields after it are
        // human-readable 0, rotation 0, and narrow and wide bar widths of 2. PRINT 3,1 carries
        // copies = 3.
        Assert.Contains(",\"128\",72,0,0,2,2,\"628100001\"\r\nPRINT 3,1\r\n", job);
    }

    [Fact]
    public async Task Print_receipt_spools_the_same_escpos_raster_that_render_receipt_returns()
    {
        var request = ReceiptRequest(Receipt, qr: true);
        var rendered = await (await client.PostAsJsonAsync("/render-receipt", request)).Content.ReadAsByteArrayAsync();
        // ESC @ resets the printer, ESC a 1 centres, and GS v 0 starts a raster image with width
        // bytes 72, 0, which is 72 bytes or 576 dots per row.
        Assert.Equal(new byte[] { 0x1B, 0x40, 0x1B, 0x61, 0x01, 0x1D, 0x76, 0x30, 0x00, 72, 0 }, rendered[..11]);
        // The job ends with GS V 'A' 3, the feed-and-cut command.
        Assert.Equal(new byte[] { 0x1D, 0x56, 0x41, 0x03 }, rendered[^4..]);
        var job = await NextRawJob(Receipt, () => Post("/print-receipt", request));
        Assert.Equal(rendered, job);
    }

    [Fact]
    public async Task Print_receipt_refuses_what_it_cannot_print()
    {
        // An empty printer name gives 400 and an unknown queue gives 404. A receipt without a QR
        // image gives 400 on both the print and render routes.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/print-receipt", ReceiptRequest("", qr: true))).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsJsonAsync("/print-receipt", ReceiptRequest("No_Such_Printer", qr: true))).StatusCode);
        var noQr = await client.PostAsJsonAsync("/print-receipt", ReceiptRequest(Receipt, qr: false));
        Assert.Equal(HttpStatusCode.BadRequest, noQr.StatusCode);
        Assert.Contains("QR", await noQr.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/render-receipt", ReceiptRequest(Receipt, qr: false))).StatusCode);
    }

    [Fact]
    public async Task Kitchen_ticket_is_spooled_as_rendered_and_needs_lines()
    {
        var request = KitchenRequest([new { name = "شاورما", quantity = 2, note = "بدون بصل" }]);
        var rendered = await (await client.PostAsJsonAsync("/render-kitchen-ticket", request)).Content.ReadAsByteArrayAsync();
        // Only bytes 5 to 10 are pinned: the raster header with the same 72-byte row width as the
        // receipt.
        Assert.Equal(new byte[] { 0x1D, 0x76, 0x30, 0x00, 72, 0 }, rendered[5..11]);
        Assert.Equal(rendered, await NextRawJob(Receipt, () => Post("/print-kitchen-ticket", request)));

        // An order with no lines is refused before anything is spooled or rendered.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/print-kitchen-ticket", KitchenRequest([]))).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/render-kitchen-ticket", KitchenRequest([]))).StatusCode);
    }

    [Fact]
    public async Task Agent_closing_is_spooled_as_an_escpos_raster_and_needs_the_details()
    {
        var closing = new
        {
            closingNo = 55, userName = "admin", date = "2026-12-10T20:00:00", cashSales = 1000, creditSales = 200, cashReturns = 50,
            creditReturns = 0, reservations = 0, netReceipts = 100, cashCollected = 900, networkSales = 100,
            operations = new[] { new { operationType = "بيع", amount = 1000 } }, firstRecord = 1, lastRecord = 40
        };
        var job = await NextRawJob(Receipt, () => Post("/print-agent-closing", new { printerName = Receipt, copies = 1, closing }));
        Assert.Equal(new byte[] { 0x1B, 0x40, 0x1B, 0x61, 0x01, 0x1D, 0x76, 0x30, 0x00, 72, 0 }, job[..11]);
        // A closing sent as a number instead of an object is rejected with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/print-agent-closing", new { printerName = Receipt, closing = 5 })).StatusCode);
    }

    private static object Label(string printer, string language, int copies = 1)
        => new { imageBase64 = BlackPng(), printerName = printer, copies, language };

    /// <summary>
    /// An all-black image makes every bitmap byte predictable, which the TSPL and ZPL assertions
    /// rely on.
    /// </summary>
    private static string BlackPng()
    {
        using var bitmap = new Bitmap(80, 44);
        using (var graphics = Graphics.FromImage(bitmap)) graphics.Clear(Color.Black);
        using var png = new MemoryStream();
        bitmap.Save(png, ImageFormat.Png);
        return Convert.ToBase64String(png.ToArray());
    }

    private static object KitchenRequest(object[] lines) => new
    {
        printerName = Receipt, copies = 1, saleNo = 1001, stationName = "المطبخ", dailyOrderNo = 17, orderType = "takeaway",
        isCancellation = false, invoiceNo = "INV-1001", lines
    };

    private static object ReceiptRequest(string printer, bool qr) => new
    {
        printerName = printer, copies = 1, reportName = "cash1",
        invoice = new
        {
            saleNo = 1001, date = "2026-12-10T00:00:00", time = "18:05", customerName = "عميل نقدي", customerVat = "",
            netAmount = 115m, taxAmount = 15m, discount = 0m, typeOp = 1, companyName = "متجر الرياض",
            companyVat = "300000000000003", documentNo = "INV-1001", userName = "admin", cashPaid = 115m, cashReceived = 120m,
            networkPaid = 0m, qrPngBase64 = qr ? BlackPng() : null, trial = false,
            lines = new[] { new { name = "حليب", quantity = 2m, inclusivePrice = 57.5m, discount = 0m, taxPercent = 15m, tobaccoFee = 0m } }
        }
    };

    private async Task Post(string path, object body)
    {
        var response = await client.PostAsJsonAsync(path, body);
        // The response body goes into the failure message, so the agent's error text shows in a
        // failed test.
        Assert.True(response.IsSuccessStatusCode, path + ": " + await response.Content.ReadAsStringAsync());
    }

    private static async Task<byte[]> NextRawJob(string queue, Func<Task> act)
    {
        // Raw jobs are matched as "<queue>-*.prn" so that another queue's job cannot be taken for
        // this one.
        var files = await NewFiles(Out, 1, act, queue + "-*.prn");
        return await File.ReadAllBytesAsync(files[0]);
    }

    /// <summary>
    /// Polls 150 times at 200 ms, about 30 seconds in all. A file counts only when its size is
    /// nonzero and matches the previous poll. For example, sizes "0", then "1200", then "1200"
    /// return on the third poll.
    /// </summary>
    private static async Task<string[]> NewFiles(string folder, int count, Func<Task> act, string pattern = "*.pdf")
    {
        var before = Directory.GetFiles(folder, pattern).ToHashSet();
        await act();
        var sizes = "";
        for (var wait = 0; wait < 150; wait++)
        {
            // Order sorts by path, so multiple copies come back in file-name order.
            var added = Directory.GetFiles(folder, pattern).Where(file => !before.Contains(file)).Order().ToArray();
            // cups-pdf writes its file in place: take it once its size holds still.
            var now = string.Join(",", added.Select(file => new FileInfo(file).Length));
            // Splitting on commas checks whole sizes, so a size such as 1200 is not mistaken for
            // an empty file.
            if (added.Length >= count && now == sizes && !now.Split(',').Contains("0")) return added;
            sizes = now;
            await Task.Delay(200);
        }
        throw new TimeoutException($"No new {pattern} in {folder}");
    }

    private static int FreePort()
    {
        // Port 0 lets the OS pick a free loopback port, which is read back and released when the
        // listener is disposed.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    private static string Run(string program, string argument)
    {
        using var process = Process.Start(new ProcessStartInfo(program, argument) { RedirectStandardOutput = true })!;
        // Reading all of the output before WaitForExit keeps a full output pipe from blocking the
        // child process while the test waits.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }
}
