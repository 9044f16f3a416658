/*
 * Turns closing summaries, kitchen tickets and sales invoices into monochrome receipt images 576
 * pixels wide and prints them. There are two routes: raw ESC/POS raster bytes handed to
 * RawPrinter.Send, or a GDI+ PrintDocument that draws straight onto the printer. Each Render*
 * method draws onto an oversized 203-dpi bitmap from a height estimate and then crops it to the
 * height actually used. BuildEscPosRaster thresholds that bitmap to one bit per pixel and wraps it
 * in printer commands. The invoice layout lives in Draw, which both the bitmap route (203 units
 * per inch) and the PrintDocument route (100 units per inch) share, so layout changes there affect
 * both.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Drawing.Text;
using System.Runtime.InteropServices;
namespace Pritezo.LocalPrintAgent;

static class ReceiptPrinter
{
    /// <summary>
    /// Renders the closing summary, converts it to raster bytes once, and sends those same bytes
    /// once per copy. Unlike the kitchen and invoice paths there is no catch here, so rendering or
    /// JSON access errors reach the caller.
    /// </summary>
    public static bool TryPrintClosingRaw(ClosingPrintRequest request)
    {
        // The bitmap only has to live until the raster is built; the byte array does not depend on
        // it afterwards.
        using var bitmap = RenderClosing(request.Closing);
        var raster = BuildEscPosRaster(bitmap);
        var closingNo = ClosingText(request.Closing, "closingNo");
        // Copies are clamped to 1..5, so 0 or a negative count still prints once and 9 prints five
        // times. The first failed send returns false, and copies already sent stay printed.
        for (var copy = 0; copy < Math.Clamp(request.Copies, 1, 5); copy++)
            if (!RawPrinter.Send(request.PrinterName, raster, "PRITEZO closing " + closingNo)) return false;
        return true;
    }

    /// <summary>
    /// A missing property or a JSON null gives an empty string. Any other kind goes through
    /// JsonElement.ToString, which returns the plain text for strings and the raw JSON text for
    /// numbers or objects. TryGetProperty throws if the row is not a JSON object.
    /// </summary>
    private static string ClosingText(System.Text.Json.JsonElement row, string key)
        => !row.TryGetProperty(key, out var value) || value.ValueKind == System.Text.Json.JsonValueKind.Null
            ? string.Empty
            : value.ToString();

    /// <summary>
    /// Only JSON numbers that fit a decimal are read; a missing property, null, a string such as
    /// "12.5" or an out-of-range number all count as 0.
    /// </summary>
    private static decimal ClosingAmount(System.Text.Json.JsonElement row, string key)
        => !row.TryGetProperty(key, out var value) || value.ValueKind != System.Text.Json.JsonValueKind.Number
            || !value.TryGetDecimal(out var amount) ? 0 : amount;

    /// <summary>
    /// Lays out the closing sheet from the JSON object: a header block, fixed money lines, computed
    /// totals, one line per operation type, an optional guidance block and record ranges. The
    /// bitmap is then cropped to the drawn height.
    /// </summary>
    private static Bitmap RenderClosing(System.Text.Json.JsonElement x)
    {
        // Groups operations by their operationType text, counting rows and summing amounts. Rows
        // with no type all fall under the empty-string key; for example, two "refund" rows of 10
        // and 5 become ("refund", 2, 15).
        var operations = new Dictionary<string, (int Count, decimal Amount)>();
        if (x.TryGetProperty("operations", out var values) && values.ValueKind == System.Text.Json.JsonValueKind.Array)
            foreach (var row in values.EnumerateArray())
            {
                // The label becomes both the grouping key and the printed text, so two spellings
                // of the same type print as separate lines.
                var operationLabel = ClosingText(row, "operationType");
                var current = operations.GetValueOrDefault(operationLabel);
                operations[operationLabel] = (current.Count + 1, current.Amount + ClosingAmount(row, "amount"));
            }
        // Height guess: 980 plus 44 per operation line (matching what Line advances) plus 2 per
        // guidance character, kept within 1100..5000. Three operations and a 50-character message
        // give 980+132+100 = 1212.
        var height = Math.Clamp(980 + operations.Count * 44 + ClosingText(x, "guidanceMessage").Length * 2, 1100, 5000);
        // The 576-pixel width with a 203-dpi resolution matches the raster width that
        // BuildEscPosRaster emits; the height is trimmed at the end.
        using var bitmap = new Bitmap(576, height, PixelFormat.Format24bppRgb);
        bitmap.SetResolution(203, 203);
        using var g = Graphics.FromImage(bitmap);
        // Single-bit grid-fit text rendering gives pure black-and-white glyphs without
        // anti-aliasing grey, so the later threshold to 1 bit loses nothing.
        g.Clear(Color.White); g.TextRenderingHint = TextRenderingHint.SingleBitPerPixelGridFit;
        using var title = new Font("Tahoma", 28f, FontStyle.Bold, GraphicsUnit.Pixel);
        using var label = new Font("Tahoma", 22f, FontStyle.Bold, GraphicsUnit.Pixel);
        using var value = new Font("Tahoma", 21f, FontStyle.Bold, GraphicsUnit.Pixel);
        // The label layout uses right-to-left formats; the amount column uses a left-to-right
        // format so numbers keep their digit order.
        using var center = new StringFormat { Alignment = StringAlignment.Center, FormatFlags = StringFormatFlags.DirectionRightToLeft };
        using var right = new StringFormat { Alignment = StringAlignment.Near, FormatFlags = StringFormatFlags.DirectionRightToLeft };
        using var left = new StringFormat { Alignment = StringAlignment.Near };
        // Header and Line are local functions that capture and advance y, so call order alone sets
        // vertical position.
        var y = 10f; void Header(string text) { g.DrawString(text, title, Brushes.Black, new RectangleF(14, y, 530, 40), center); y += 44; }
        // Draws the label in the right-hand band (x 240..538) and the amount in the left-hand band
        // (x 18..233), then a rule. Each call advances y by 44 in total.
        void Line(string name, string amount)
        {
            g.DrawString(name, label, Brushes.Black, new RectangleF(240, y, 298, 35), right);
            g.DrawString(amount, value, Brushes.Black, new RectangleF(18, y, 215, 35), left);
            y += 39; g.DrawLine(Pens.Black, 18, y, 538, y); y += 5;
        }
        Header("ملخص إقفال اليومية"); Header(ClosingText(x, "userName"));
        g.DrawString("رقم الإقفال: " + ClosingText(x, "closingNo"), label, Brushes.Black, new RectangleF(18, y, 520, 34), center);
        y += 37;
        // The date is parsed with the current culture and reprinted in a fixed invariant format;
        // text that does not parse prints unchanged.
        var date = DateTime.TryParse(ClosingText(x, "date"), out var closingDate)
            ? closingDate.ToString("yyyy/MM/dd HH:mm", System.Globalization.CultureInfo.InvariantCulture) : ClosingText(x, "date");
        g.DrawString(date, label, Brushes.Black, new RectangleF(18, y, 520, 34), center); y += 42;
        g.DrawLine(new Pen(Color.Black, 2), 18, y, 538, y); y += 10;
        Line("المبيعات النقدية", ClosingAmount(x, "cashSales").ToString("N2"));
        Line("المحصل كاش", ClosingAmount(x, "cashCollected").ToString("N2"));
        Line("المحصل شبكة", ClosingAmount(x, "networkSales").ToString("N2"));
        Line("المبيعات الآجلة", ClosingAmount(x, "creditSales").ToString("N2"));
        Line("مرتجع النقدي", ClosingAmount(x, "cashReturns").ToString("N2"));
        Line("مرتجع الآجل", ClosingAmount(x, "creditReturns").ToString("N2"));
        Line("حجز الكميات", ClosingAmount(x, "reservations").ToString("N2"));
        Line("صافي سندات القبض", ClosingAmount(x, "netReceipts").ToString("N2"));
        // Net movement equals cash sales plus credit sales minus both return kinds. For example
        // 1000 + 400 − 50 − 20 = 1330.
        var net = ClosingAmount(x, "cashSales") + ClosingAmount(x, "creditSales") - ClosingAmount(x, "cashReturns") - ClosingAmount(x, "creditReturns");
        // Cash to hand over equals cash collected minus cash returns plus reservations plus net
        // receipts. For example 800 − 50 + 30 + 120 = 900. Credit and network figures are not part
        // of this total.
        var due = ClosingAmount(x, "cashCollected") - ClosingAmount(x, "cashReturns") + ClosingAmount(x, "reservations") + ClosingAmount(x, "netReceipts");
        Line("صافي الحركة", net.ToString("N2")); Line("النقدية المطلوب تسليمها", due.ToString("N2"));
        // Operation lines print in the dictionary's enumeration order, each labelled with its type
        // and row count, for example "refund (2)" with 15.00.
        foreach (var key in operations) Line($"{key.Key} ({key.Value.Count})", key.Value.Amount.ToString("N2"));
        var guidance = ClosingText(x, "guidanceMessage");
        // The guidance block prints only when the message has non-whitespace text, and the title
        // is printed with it. The block is clipped to a fixed 100-pixel box, so long messages can
        // be cut even though the height estimate grew for them.
        if (!string.IsNullOrWhiteSpace(guidance))
        {
            y += 6; g.DrawString(ClosingText(x, "guidanceTitle") + "\n" + guidance, label, Brushes.Black,
                new RectangleF(18, y, 520, 100), right); y += 105;
        }
        // First and last invoice and receipt numbers are printed on one centred line as raw text;
        // missing values leave blank spots around the dashes.
        g.DrawString($"الفواتير {ClosingText(x, "firstRecord")} - {ClosingText(x, "lastRecord")} | السندات {ClosingText(x, "firstReceipt")} - {ClosingText(x, "lastReceipt")}",
            value, Brushes.Black, new RectangleF(18, y, 520, 50), center);
        y += 58;
        // Crops to 12 pixels below the last drawn line but never beyond the allocated height. The
        // clone is a new bitmap owned by the caller; the original is disposed when the method
        // returns.
        return bitmap.Clone(new Rectangle(0, 0, bitmap.Width, Math.Min(bitmap.Height, (int)Math.Ceiling(y + 12))),
            PixelFormat.Format24bppRgb);
    }

    /// <summary>
    /// True only when the trimmed value is exactly 15 ASCII digits. Null, blank, 14 digits or any
    /// letter all give false, and that result decides both the VAT layout and whether the QR code
    /// is drawn.
    /// </summary>
    public static bool HasValidCompanyVat(string? vat)
        => (vat?.Trim() ?? string.Empty) is { Length: 15 } value && value.All(c => c is >= '0' and <= '9');

    /// <summary>
    /// Same send loop as the closing path, but any exception from rendering, conversion or sending
    /// is swallowed and reported as false.
    /// </summary>
    public static bool TryPrintKitchenRaw(KitchenTicketRequest request)
    {
        try
        {
            using var bitmap = RenderKitchen(request);
            var raster = BuildEscPosRaster(bitmap);
            // Copies are clamped to 1..5, and each copy resends the same byte array.
            for (var copy = 0; copy < Math.Clamp(request.Copies, 1, 5); copy++)
                if (!RawPrinter.Send(request.PrinterName, raster, $"PRITEZO kitchen {request.DailyOrderNo}")) return false;
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Produces the kitchen raster bytes without sending them, for callers that deliver the bytes
    /// themselves.
    /// </summary>
    public static byte[] BuildKitchenRaw(KitchenTicketRequest request)
    {
        using var bitmap = RenderKitchen(request);
        return BuildEscPosRaster(bitmap);
    }

    /// <summary>
    /// Produces only the invoice raster. The tailoring measurement sheet that TryPrintRaw may
    /// append is not included here.
    /// </summary>
    public static byte[] BuildReceiptRaw(DirectReceiptRequest request)
    {
        using var bitmap = RenderReceipt(request.Invoice, request.ReportName);
        return BuildEscPosRaster(bitmap);
    }

    /// <summary>
    /// Prints the kitchen bitmap through the Windows spooler instead of raw bytes. PrintPage scales
    /// the image to the page's margin width.
    /// </summary>
    public static void PrintKitchen(KitchenTicketRequest request)
    {
        using var bitmap = RenderKitchen(request);
        using var doc = new PrintDocument { PrinterSettings = { PrinterName = request.PrinterName } };
        doc.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
        // PaperSize is in hundredths of an inch, so the 203-dpi pixel height is converted: a
        // 1015-pixel bitmap becomes 500, and anything under 200 is raised to 200.
        doc.DefaultPageSettings.PaperSize = new PaperSize("PRITEZO kitchen", 315, Math.Max(200, bitmap.Height * 100 / 203));
        doc.PrintController = new StandardPrintController();
        // The image height is scaled by the same ratio as its width to keep the aspect ratio. With
        // a margin width of 315 and a 576×1000 bitmap, it draws 1000*315/576 = 546 high (integer
        // division).
        doc.PrintPage += (_, e) => e.Graphics.DrawImage(bitmap, e.MarginBounds.Left, e.MarginBounds.Top,
            e.MarginBounds.Width, bitmap.Height * e.MarginBounds.Width / bitmap.Width);
        doc.Print();
    }

    /// <summary>
    /// Draws the kitchen ticket: an order-number title (marked when cancelled), invoice and order
    /// type, then one measured, wrapped row per line item. The result is cropped to the drawn
    /// height.
    /// </summary>
    private static Bitmap RenderKitchen(KitchenTicketRequest request)
    {
        // Height guess: 155 plus 55 per line, plus 25 for each full 24 characters a name has
        // beyond 24. A 60-character name adds 55 + (36/24)*25 = 80. The total is kept within
        // 260..8000.
        var estimatedHeight = 155 + request.Lines.Sum(x => 55 + Math.Max(0, (x.Name?.Length ?? 0) - 24) / 24 * 25);
        using var bitmap = new Bitmap(576, Math.Clamp(estimatedHeight, 260, 8000), PixelFormat.Format24bppRgb);
        bitmap.SetResolution(203, 203);
        using var g = Graphics.FromImage(bitmap);
        g.Clear(Color.White); g.TextRenderingHint = TextRenderingHint.SingleBitPerPixelGridFit;
        using var title = new Font("Tahoma", 34, FontStyle.Bold, GraphicsUnit.Pixel);
        using var normal = new Font("Tahoma", 25, FontStyle.Bold, GraphicsUnit.Pixel);
        using var item = new Font("Tahoma", 23, FontStyle.Bold, GraphicsUnit.Pixel);
        using var center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.DirectionRightToLeft };
        using var rtl = new StringFormat { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.DirectionRightToLeft };
        // Only "takeaway" and "delivery" get their own labels. Any other value, including null,
        // falls to the default dine-in label.
        var type = request.OrderType switch { "takeaway" => "سفري", "delivery" => "توصيل", _ => "محلي" };
        var y = 6f;
        g.DrawString(request.IsCancellation ? $"إلغاء طلب رقم {request.DailyOrderNo}" : $"طلب رقم {request.DailyOrderNo}",
            title, Brushes.Black, new RectangleF(6, y, 564, 48), center);
        y += 50;
        g.DrawString("فاتورة " + request.InvoiceNo + "  |  " + type, normal, Brushes.Black, new RectangleF(6, y, 564, 38), center);
        y += 42; g.DrawLine(new Pen(Color.Black, 3), 6, y, 570, y); y += 7;
        foreach (var line in request.Lines)
        {
            // Quantity prints with up to two decimals and no trailing zeros (2 → "2", 1.5 →
            // "1.5"). A note is appended after a dash only when it has visible text.
            var text = $"{line.Quantity:0.##} × {line.Name}" + (string.IsNullOrWhiteSpace(line.Note) ? "" : " — " + line.Note);
            var size = g.MeasureString(text, item, 550, rtl);
            // Each row is at least 45 pixels tall, or the measured wrapped height plus 8 when that
            // is larger, so long names push later rows down rather than overlap.
            var height = Math.Max(45, (float)Math.Ceiling(size.Height) + 8);
            g.DrawString(text, item, Brushes.Black, new RectangleF(10, y, 550, height), rtl);
            y += height; g.DrawLine(Pens.Black, 12, y, 564, y); y += 5;
        }
        // Crops 10 pixels below the last rule, capped at the allocated height. Rows that ran past
        // the estimate are lost at the bottom.
        return bitmap.Clone(new Rectangle(0, 0, bitmap.Width, Math.Min(bitmap.Height, (int)Math.Ceiling(y + 10))),
            PixelFormat.Format24bppRgb);
    }

    /// <summary>
    /// Prints an invoice as raw bytes. For tailoring invoices that ask for measurements, the
    /// measurement sheet's raster is appended, so both print (each with its own cut) in every copy.
    /// Any exception returns false.
    /// </summary>
    public static bool TryPrintRaw(DirectReceiptRequest request)
    {
        try
        {
            using var bitmap = RenderReceipt(request.Invoice, request.ReportName);
            var raster = BuildEscPosRaster(bitmap);
            var payload = raster;
            // Both flags must be true. The measurement raster starts with its own ESC @ reset and
            // ends with its own cut command.
            if (request.Invoice.IsTailoring && request.Invoice.IncludeTailoringMeasurements)
            {
                using var measurements = RenderTailoringMeasurements(request.Invoice);
                var measurementRaster = BuildEscPosRaster(measurements);
                // Concatenates the two complete command streams: invoice bytes first, then
                // measurement bytes.
                payload = new byte[raster.Length + measurementRaster.Length];
                Buffer.BlockCopy(raster, 0, payload, 0, raster.Length);
                Buffer.BlockCopy(measurementRaster, 0, payload, raster.Length, measurementRaster.Length);
            }
            // Copies are clamped to 1..5. A failed send stops the loop and returns false.
            for (var copy = 0; copy < Math.Clamp(request.Copies, 1, 5); copy++)
                if (!RawPrinter.Send(request.PrinterName, payload, "PRITEZO invoice " + request.Invoice.DocumentNo)) return false;
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Allocates a tall bitmap from a height estimate, lets Draw lay out the invoice in 203-dpi
    /// units, and crops to the height Draw reports plus 8.
    /// </summary>
    private static Bitmap RenderReceipt(ReceiptInvoice invoice, string reportName)
    {
        // Approximates wrapped name rows as ceil(length/26), with at least 1. A 30-character name
        // counts as (30+25)/26 = 2, and a null name counts as 1.
        var estimatedNameLines = invoice.Lines.Sum(x => Math.Max(1, ((x.Name?.Length ?? 0) + 25) / 26));
        // Each note counts as ceil(length/32) lines; a null or empty note counts as 0.
        var noteLines = Math.Max(0, ((invoice.InvoiceNote?.Length ?? 0) + 31) / 32)
            + Math.Max(0, ((invoice.WarehouseReceiptNote?.Length ?? 0) + 31) / 32)
            + Math.Max(0, ((invoice.CompanyBillNote?.Length ?? 0) + 31) / 32);
        // Base 1800 plus per-row and per-note allowances, extra space for shisha and tailoring
        // layouts, kept within 2100..12000. Content beyond the clamp is cut off by the crop.
        var estimatedHeight = Math.Clamp(1800 + estimatedNameLines * 55 + invoice.Lines.Count * 45 + noteLines * 38 +
            (invoice.BusinessActivity == "shisha" ? 55 : 0) + (invoice.IsTailoring ? 220 : 0), 2100, 12000);
        using var bitmap = new Bitmap(576, estimatedHeight, PixelFormat.Format24bppRgb);
        bitmap.SetResolution(203, 203);
        using var g = Graphics.FromImage(bitmap);
        g.Clear(Color.White);
        // Draw returns the y just past its last element. Math.Min keeps the crop inside the bitmap
        // even when Draw overran the estimate.
        var usedHeight = Math.Min(estimatedHeight, (int)Math.Ceiling(Draw(g, new Rectangle(8, 5, 536, estimatedHeight - 10), invoice, reportName, 203)) + 8);
        var exact = bitmap.Clone(new Rectangle(0, 0, bitmap.Width, Math.Max(1, usedHeight)), PixelFormat.Format24bppRgb);
        return exact;
    }

    /// <summary>
    /// Produces the label/value pairs for one tailoring line in print order: known measurement
    /// fields, unknown measurements, known specification fields, then unknown specifications. It is
    /// a lazy iterator, so each enumeration recomputes the list.
    /// </summary>
    private static IEnumerable<(string Label, string Value)> TailoringValues(ReceiptTailoringLine line)
    {
        // Duplicate field keys keep only their first occurrence. The survivors are ordered by
        // SortOrder, then ordinally by key, which fixes the row order on paper.
        var fields = (line.Fields ?? [])
            .GroupBy(field => field.FieldKey, StringComparer.Ordinal)
            .Select(group => group.First())
            .OrderBy(field => field.SortOrder)
            .ThenBy(field => field.FieldKey)
            .ToList();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // These three width keys are moved after all other measurement fields while keeping their
        // relative order.
        var handWidthKeys = new HashSet<string>(["handWidth", "sleeveWidthMiddle", "sleeveWidthUpper"], StringComparer.Ordinal);
        var unit = line.MeasurementUnit == "inch" ? "بوصة / in" : "سم / cm";
        // A measurement field prints only when the line has a value for its key. Its key is
        // recorded in seen so the leftover pass below does not repeat it.
        foreach (var field in fields.Where(field => field.Section == "measurement" && !handWidthKeys.Contains(field.FieldKey))
            .Concat(fields.Where(field => field.Section == "measurement" && handWidthKeys.Contains(field.FieldKey))))
            if (line.Measurements is not null && line.Measurements.TryGetValue(field.FieldKey, out var value))
            {
                yield return (FieldLabel(field), value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " " + unit);
                seen.Add(field.FieldKey);
            }
        // Measurements with no matching field definition print with their raw key as the label, in
        // ordinal key order, after the defined ones.
        foreach (var extra in (line.Measurements ?? []).Where(entry => !seen.Contains(entry.Key)).OrderBy(entry => entry.Key, StringComparer.Ordinal))
            yield return (extra.Key, extra.Value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " " + unit);
        // Specification values that are missing or whitespace are skipped; the rest are trimmed
        // and may get an English suffix from SpecificationLabel.
        foreach (var field in fields.Where(field => field.Section == "specification"))
            if (line.Specifications is not null && line.Specifications.TryGetValue(field.FieldKey, out var value) && !string.IsNullOrWhiteSpace(value))
            {
                yield return (FieldLabel(field), SpecificationLabel(field.FieldKey, value.Trim()));
                seen.Add(field.FieldKey);
            }
        // Leftover specifications also use their raw key as the label. The seen set is shared with
        // the measurement passes, so a specification whose key matches a printed measurement is
        // skipped here.
        foreach (var extra in (line.Specifications ?? []).Where(entry => !seen.Contains(entry.Key) && !string.IsNullOrWhiteSpace(entry.Value))
            .OrderBy(entry => entry.Key, StringComparer.Ordinal))
            yield return (extra.Key, extra.Value.Trim());
    }

    /// <summary>
    /// Renders the tailoring measurement sheet to a bitmap sized from a row count, then crops it to
    /// the drawn height.
    /// </summary>
    private static Bitmap RenderTailoringMeasurements(ReceiptInvoice invoice)
    {
        var lines = invoice.TailoringLines ?? [];
        // Enumerates TailoringValues once per line just to count rows: 760 plus 190 per line plus
        // 85 per value. One line with 10 values gives 760+190+850 = 1800, kept within 1200..30000.
        var estimatedHeight = 760 + lines.Sum(line => 190 + TailoringValues(line).Count() * 85);
        using var bitmap = new Bitmap(576, Math.Clamp(estimatedHeight, 1200, 30000), PixelFormat.Format24bppRgb);
        bitmap.SetResolution(203, 203);
        using var g = Graphics.FromImage(bitmap);
        // Crops to 8 pixels past the reported bottom, never beyond the bitmap, with at least one
        // row.
        var usedHeight = Math.Min(bitmap.Height,
            (int)Math.Ceiling(DrawTailoringMeasurements(g, new Rectangle(8, 5, 536, bitmap.Height - 10), invoice)) + 8);
        return bitmap.Clone(new Rectangle(0, 0, bitmap.Width, Math.Max(1, usedHeight)), PixelFormat.Format24bppRgb);
    }

    /// <summary>
    /// Draws the measurement sheet into any Graphics, so the raw bitmap route and
    /// PrintDocument.PrintPage share one layout. The return value is the y just below the footer,
    /// which callers use to crop.
    /// </summary>
    private static float DrawTailoringMeasurements(Graphics g, Rectangle area, ReceiptInvoice invoice)
    {
        // Clearing here, instead of in the caller, is what lets the PrintPage handler use this
        // method unchanged.
        g.Clear(Color.White);
        g.TextRenderingHint = TextRenderingHint.SingleBitPerPixelGridFit;
        using var title = new Font("Tahoma", 22, FontStyle.Bold, GraphicsUnit.Pixel);
        using var subtitle = new Font("Tahoma", 19, FontStyle.Bold, GraphicsUnit.Pixel);
        using var normal = new Font("Tahoma", 18, FontStyle.Regular, GraphicsUnit.Pixel);
        using var rtl = new StringFormat { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.DirectionRightToLeft };
        using var center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.DirectionRightToLeft };
        float y = area.Top;
        // Each row is a bordered box holding "label: value", wrapped to the area width, at least
        // 40 units high or measured height plus 10, and it advances y by that height.
        void Row(string label, string value)
        {
            var text = label + ": " + value;
            var size = g.MeasureString(text, normal, area.Width - 14, rtl);
            var height = Math.Max(40f, (float)Math.Ceiling(size.Height) + 10f);
            g.DrawRectangle(Pens.Black, area.Left, y, area.Width, height);
            g.DrawString(text, normal, Brushes.Black,
                new RectangleF(area.Left + 5, y + 2, area.Width - 10, height - 4), rtl);
            y += height;
        }
        g.DrawString(invoice.CompanyName, title, Brushes.Black, new RectangleF(area.Left, y, area.Width, 38), center);
        y += 39;
        g.DrawString("ورقة المقاسات / Measurements", title, Brushes.Black, new RectangleF(area.Left, y, area.Width, 42), center);
        y += 47;
        Row("رقم الفاتورة / Invoice No.", invoice.DocumentNo);
        Row("تاريخ الفاتورة / Invoice Date", invoice.Date.ToString("yyyy/MM/dd", System.Globalization.CultureInfo.InvariantCulture));
        Row("موعد الاستلام / Delivery Date", invoice.TailoringDeliveryDate?.ToString("yyyy/MM/dd", System.Globalization.CultureInfo.InvariantCulture) ?? "-");
        Row("اسم العميل / Customer", invoice.CustomerName);
        if (!string.IsNullOrWhiteSpace(invoice.Mobile)) Row("الجوال / Mobile", invoice.Mobile);
        // Each tailoring line gets a shaded header with item name and quantity, then the wearer
        // row and every TailoringValues pair. A null TailoringLines prints only the invoice rows.
        foreach (var line in invoice.TailoringLines ?? [])
        {
            y += 9;
            var service = line.ItemName + "  |  العدد / Qty: " + line.Quantity.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            var measured = g.MeasureString(service, subtitle, area.Width - 12, rtl);
            // The header height follows the wrapped text, with a floor of 44, so long item names
            // stay inside their shaded box.
            var height = Math.Max(44, (float)Math.Ceiling(measured.Height) + 12);
            g.FillRectangle(Brushes.Gainsboro, area.Left, y, area.Width, height);
            g.DrawRectangle(Pens.Black, area.Left, y, area.Width, height);
            g.DrawString(service, subtitle, Brushes.Black, new RectangleF(area.Left + 5, y + 2, area.Width - 10, height - 4), rtl);
            y += height;
            Row("صاحب الثوب / Wearer", line.PersonName);
            foreach (var value in TailoringValues(line))
                Row(value.Label, value.Value);
        }
        y += 10;
        g.DrawString("يرجى إبراز رقم الفاتورة عند الاستلام / Present invoice number at pickup",
            subtitle, Brushes.Black, new RectangleF(area.Left, y, area.Width, 70), center);
        return y + 72;
    }

    /// <summary>
    /// Converts a bitmap into an ESC/POS print job: reset, centre alignment, one GS v 0 raster
    /// image, three line feeds and a feed-and-partial-cut command.
    /// </summary>
    private static byte[] BuildEscPosRaster(Bitmap bitmap)
    {
        // Packs 8 pixels per byte, rounding up, so a 576-pixel row is 72 bytes and a 570-pixel row
        // would be 72 with padding bits left clear.
        var bytesPerRow = (bitmap.Width + 7) / 8;
        var raster = new byte[bytesPerRow * bitmap.Height];
        var rect = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
        var locked = bitmap.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
        try
        {
            // GDI+ rows are padded to the stride, so offsets use the stride rather than width*3.
            var stride = Math.Abs(locked.Stride);
            var bytes = new byte[stride * bitmap.Height];
            Marshal.Copy(locked.Scan0, bytes, 0, bytes.Length);
            for (var row = 0; row < bitmap.Height; row++)
            {
                // With a positive stride the buffer row matches the image row; otherwise the row
                // index is read from the opposite end.
                var source = locked.Stride > 0 ? row : bitmap.Height - 1 - row;
                var offset = source * stride;
                for (var x = 0; x < bitmap.Width; x++)
                {
                    var p = offset + x * 3;
                    // GDI+ 24-bit pixels are stored blue, green, red, and the 299/587/114 weights
                    // give a luminance from 0 to 255. Pure red (0,0,255 in memory) gives 76.
                    var gray = (bytes[p + 2] * 299 + bytes[p + 1] * 587 + bytes[p] * 114) / 1000;
                    // Pixels darker than 185 become black dots, with the most significant bit as
                    // the leftmost pixel of each group of 8. Light grey such as Gainsboro (about
                    // 220) prints as white.
                    if (gray < 185) raster[row * bytesPerRow + x / 8] |= (byte)(0x80 >> (x & 7));
                }
            }
        }
        finally { bitmap.UnlockBits(locked); }
        using var ms = new MemoryStream(raster.Length + 32);
        // ESC @ resets the printer and ESC a 1 centres the image.
        ms.Write([0x1B, 0x40, 0x1B, 0x61, 0x01]);
        // GS v 0 in normal mode, followed by the width in bytes and the height in dots as
        // little-endian 16-bit values. A height of 1800 is written as 0x08, 0x07.
        ms.Write([0x1D, 0x76, 0x30, 0x00, (byte)(bytesPerRow & 255), (byte)(bytesPerRow >> 8), (byte)(bitmap.Height & 255), (byte)(bitmap.Height >> 8)]);
        ms.Write(raster);
        // Three line feeds, then GS V 65 3 to feed and make a partial cut.
        ms.Write([0x0A, 0x0A, 0x0A, 0x1D, 0x56, 0x41, 0x03]);
        return ms.ToArray();
    }

    /// <summary>
    /// Spooler route for invoices: the page height is estimated in hundredths of an inch, Draw
    /// renders straight onto the page at 100 units per inch, and a second document follows for
    /// tailoring measurements when requested.
    /// </summary>
    public static void Print(DirectReceiptRequest request)
    {
        var invoice = request.Invoice;
        var estimatedNameLines = invoice.Lines.Sum(x => Math.Max(1, ((x.Name?.Length ?? 0) + 25) / 26));
        var noteLines = Math.Max(0, ((invoice.InvoiceNote?.Length ?? 0) + 31) / 32)
            + Math.Max(0, ((invoice.WarehouseReceiptNote?.Length ?? 0) + 31) / 32)
            + Math.Max(0, ((invoice.CompanyBillNote?.Length ?? 0) + 31) / 32);
        // The constants are smaller than RenderReceipt's because the units here are hundredths of
        // an inch, not 203-dpi pixels. The result is kept within 1150..10000.
        var estimatedHeight = Math.Clamp(850 + estimatedNameLines * 42 + invoice.Lines.Count * 30 + noteLines * 28 +
            (invoice.IsTailoring ? 240 : 0), 1150, 10000);
        using var doc = new PrintDocument { PrinterSettings = { PrinterName = request.PrinterName } };
        doc.DefaultPageSettings.Margins = new Margins(8, 8, 5, 5);
        doc.DefaultPageSettings.PaperSize = new PaperSize("PRITEZO 80mm", 315, estimatedHeight);
        doc.PrintController = new StandardPrintController();
        // MarginBounds already excludes the 8/5 margins, so Draw's area starts inside them.
        doc.PrintPage += (_, e) => Draw(e.Graphics, e.MarginBounds, invoice, request.ReportName, 100);
        doc.Print();

        // Sent as a separate print job after the invoice has printed, using the same printer.
        if (invoice.IsTailoring && invoice.IncludeTailoringMeasurements)
        {
            using var measurementsDoc = new PrintDocument { PrinterSettings = { PrinterName = request.PrinterName } };
            measurementsDoc.DefaultPageSettings.Margins = new Margins(8, 8, 5, 5);
            var lines = invoice.TailoringLines ?? [];
            // Height is 520 plus 85 for every value and two extra rows per line. One line with 10
            // values gives 520 + 12*85 = 1540, kept within 1100..14000.
            var height = 520 + lines.Sum(line => 2 + TailoringValues(line).Count()) * 85;
            measurementsDoc.DefaultPageSettings.PaperSize = new PaperSize("PRITEZO 80mm measurements", 315, Math.Clamp(height, 1100, 14000));
            measurementsDoc.PrintController = new StandardPrintController();
            measurementsDoc.PrintPage += (_, e) => DrawTailoringMeasurements(e.Graphics, e.MarginBounds, invoice);
            measurementsDoc.Print();
        }
    }

    /// <summary>
    /// Lays out the full invoice: logo, invoice kind, company block, date and customer boxes, item
    /// table, totals in one of three layouts, payment and tailoring rows, notes, QR code and a
    /// closing line. It returns the y below the last element; unitsPerInch scales the logo and QR
    /// box to the target surface.
    /// </summary>
    private static float Draw(Graphics g, Rectangle area, ReceiptInvoice x, string reportName, int unitsPerInch)
    {
        // Clears the whole surface, not just the area, so on a bitmap everything outside the
        // margins stays white.
        g.Clear(Color.White); g.TextRenderingHint = TextRenderingHint.SingleBitPerPixelGridFit;
        using var title = new Font("Tahoma", 24, FontStyle.Bold, GraphicsUnit.Pixel);
        using var normal = new Font("Tahoma", 18, FontStyle.Regular, GraphicsUnit.Pixel);
        using var boldMid = new Font("Tahoma", 22, FontStyle.Bold, GraphicsUnit.Pixel);
        using var item = new Font("Tahoma", 17, FontStyle.Bold, GraphicsUnit.Pixel);
        using var total = new Font("Tahoma", 20, FontStyle.Bold, GraphicsUnit.Pixel);
        using var bold = new Font("Tahoma", 22, FontStyle.Bold, GraphicsUnit.Pixel);
        using var rtl = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.DirectionRightToLeft };
        using var right = new StringFormat { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.DirectionRightToLeft };
        // The bundled symbol font is optional. When the file is absent or yields no family, Row
        // draws the currency symbol in the row's own font.
        using var privateFonts = new PrivateFontCollection();
        var bundledFont = Path.Combine(AppContext.BaseDirectory, "Assets", "Reports", "SaudiRiyalSymbol.ttf");
        Font? riyalFont = null;
        if (File.Exists(bundledFont))
        {
            privateFonts.AddFontFile(bundledFont);
            if (privateFonts.Families.Length > 0) riyalFont = new Font(privateFonts.Families[0], 21, FontStyle.Regular, GraphicsUnit.Pixel);
        }
        float y = area.Top;
        // A logo that fails to decode or load is silently skipped, and y does not advance.
        if (!string.IsNullOrWhiteSpace(x.CompanyLogoBase64))
        {
            try
            {
                using var logoStream = new MemoryStream(Convert.FromBase64String(x.CompanyLogoBase64));
                using var logo = Image.FromStream(logoStream);
                // The maximum logo size is a fixed length in inches times unitsPerInch, so the
                // logo prints the same physical size on the 203-dpi bitmap and on the 100-unit
                // page.
                var maxWidth = 1.968504f * unitsPerInch;
                var availableWidth = Math.Min(area.Width, maxWidth);
                // Resolutions outside 50..1200 dpi are treated as 96 so bad image metadata cannot
                // make the logo tiny or huge.
                var horizontalResolution = logo.HorizontalResolution is >= 50 and <= 1200 ? logo.HorizontalResolution : 96;
                var verticalResolution = logo.VerticalResolution is >= 50 and <= 1200 ? logo.VerticalResolution : 96;
                var originalWidthPrinter = logo.Width * unitsPerInch / horizontalResolution;
                var originalHeightPrinter = logo.Height * unitsPerInch / verticalResolution;
                // Shrinks only, never enlarges. A 400×200 logo at 96 dpi on the bitmap is
                // 845.8×422.9 units; against a limit of about 399.6 the scale is min(1, 0.472,
                // 0.945) = 0.472, giving roughly 399.6×199.8.
                var scale = Math.Min(1f, Math.Min(availableWidth / originalWidthPrinter,
                    maxWidth / originalHeightPrinter));
                var logoWidthPrinter = originalWidthPrinter * scale;
                var logoHeightPrinter = originalHeightPrinter * scale;
                g.DrawImage(logo, area.Left + (area.Width - logoWidthPrinter) / 2f, y,
                    logoWidthPrinter,
                    logoHeightPrinter);
                y += logoHeightPrinter + 4;
            }
            catch { }
        }
        // Computed once because it gates both the VAT layout and, separately, the QR code.
        var hasValidVat = HasValidCompanyVat(x.CompanyVat);
        // A report name containing "novat" in any case forces the no-VAT layout even with a valid
        // VAT number, but the QR below still depends only on hasValidVat.
        var isNoVat = !hasValidVat || (reportName ?? string.Empty).Contains("novat", StringComparison.OrdinalIgnoreCase);
        // Three kinds: sales invoice without VAT, simplified tax invoice when the customer has no
        // VAT number, and full tax invoice otherwise.
        var invoiceKind = isNoVat ? "فاتورة مبيعات" : string.IsNullOrWhiteSpace(x.CustomerVat)
            ? "فاتورة ضريبية مبسطة"
            : "فاتورة ضريبية";
        // Trial mode adds a second line to the kind box and grows it from 35 to 52 units.
        Box(x.Trial ? "نسخة غير مرخصة — تجريبية فقط\n" + invoiceKind : invoiceKind, total,
            x.Trial ? 52 : 35, rtl, Brushes.Gainsboro);
        Head("رقم الفاتورة", item, 21); Head(x.DocumentNo, title, 31); Head(x.CompanyName, title, 32);
        if (!string.IsNullOrWhiteSpace(x.CompanyCommercialRegister)) Head("السجل التجاري: " + x.CompanyCommercialRegister, item, 25);
        if (!isNoVat) Head("الرقم الضريبي: " + x.CompanyVat, item, 25);
        if (!string.IsNullOrWhiteSpace(x.CompanyAddress))
        {
            var addressText = "العنوان: " + x.CompanyAddress;
            const float minimumAddressHeight = 25;
            // The address wraps within area.Width − 10 and its row grows to fit, with a floor of
            // 25.
            var measuredAddress = g.MeasureString(addressText, item, area.Width - 10, rtl);
            var addressHeight = Math.Max(minimumAddressHeight, (float)Math.Ceiling(measuredAddress.Height) + 4);
            Head(addressText, item, addressHeight);
        }
        // A TypeOp of 2 prints the credit wording; every other value prints the cash wording.
        y += 3; Box("التاريخ والوقت:  " + x.Date.ToString("yyyy/MM/dd", System.Globalization.CultureInfo.InvariantCulture) + "   " + x.Time + "\nنوع الفاتورة:  " + (x.TypeOp == 2 ? "آجل" : "نقدي"), bold, 78, right);
        var customerText = "اسم العميل: " + x.CustomerName + (isNoVat ? string.Empty :
            "\nالرقم الضريبي للعميل: " + x.CustomerVat);
        Box(customerText, bold, isNoVat ? 48 : 78, right);
        Box("نوع العملية: " + (x.TypeOp == 2 ? "مبيعات آجلة" : "مبيعات نقدية") + "        البائع: " + x.UserName, item, 39, rtl);
        // Column widths are 22%, 20% and 14% of the area, with the name column taking the
        // remaining 44%. On the 536-wide bitmap that is about 117.9, 107.2, 75.0 and 235.8.
        var totalW = area.Width * .22f; var priceW = area.Width * .2f; var qtyW = area.Width * .14f; var nameW = area.Width - totalW - priceW - qtyW;
        Cell("الإجمالي", total, area.Left, totalW, 43, rtl, Brushes.Gainsboro); Cell("السعر", total, area.Left + totalW, priceW, 43, rtl, Brushes.Gainsboro);
        Cell("الكمية", total, area.Left + totalW + priceW, qtyW, 43, rtl, Brushes.Gainsboro); Cell("اسم الصنف", total, area.Left + totalW + priceW + qtyW, nameW, 43, rtl, Brushes.Gainsboro);
        y += 43;
        foreach (var line in x.Lines)
        {
            // The line total is quantity times tax-inclusive price minus the line discount,
            // rounded to 2 places. For example 3 × 10.50 − 1.50 = 30.00.
            var amount = Math.Round(line.Quantity * line.InclusivePrice - line.Discount, 2);
            var measured = g.MeasureString(line.Name ?? string.Empty, normal, (int)nameW - 8, right);
            // Row height follows the wrapped name measured in the name column, with a floor of 46,
            // and all four cells share that height.
            var height = Math.Max(46, (float)Math.Ceiling(measured.Height) + 18);
            Cell(amount.ToString("N2"), normal, area.Left, totalW, height, rtl); Cell(line.InclusivePrice.ToString("N2"), normal, area.Left + totalW, priceW, height, rtl);
            Cell(line.Quantity.ToString("0.##"), normal, area.Left + totalW + priceW, qtyW, height, rtl);
            Cell(line.Name ?? string.Empty, normal, area.Left + totalW + priceW + qtyW, nameW, height, right);
            y += height;
        }
        y += 3;
        // Gross is net plus tax, rounded, and it is the amount used in every layout below.
        var gross = Math.Round(x.NetAmount + x.TaxAmount, 2);
        // Removes tax from each inclusive price before summing. A price of 115 at 15% with
        // quantity 2 gives 2 × 115 × 100/115 = 200. Lines with zero or negative tax keep their
        // price.
        var lineSubtotal = Math.Round(x.Lines.Sum(line => line.Quantity *
            (line.TaxPercent <= 0 ? line.InclusivePrice : line.InclusivePrice * 100m / (100m + line.TaxPercent))), 2);
        // The discount before tax is the gap between the tax-exclusive subtotal and NetAmount,
        // never below zero. A subtotal of 200 with net 190 gives 10.
        var lineDiscount = Math.Max(0m, Math.Round(lineSubtotal - x.NetAmount, 2));
        // The shisha layout applies only to TypeOp 1 or 2; other operation types use the general
        // layouts.
        var isShishaReceipt = x.BusinessActivity == "shisha" && x.TypeOp is 1 or 2;
        if (isShishaReceipt)
        {
            // The tobacco fee total is split out of the subtotal, so the first row shows the
            // subtotal minus tobacco and the next row shows the fee.
            var tobacco = Math.Round(x.Lines.Sum(line => line.Quantity * line.TobaccoFee), 2);
            Row("الإجمالي الفرعي", lineSubtotal - tobacco, total); Row("رسوم التبغ ١٠٠٪", tobacco, total);
            Row(lineDiscount > 0 ? "الإجمالي قبل الخصم والضريبة" : "إجمالي الفاتورة قبل الضريبة", lineSubtotal, total);
            if (lineDiscount > 0)
            {
                Row("الخصم قبل الضريبة", lineDiscount, total);
                Row("إجمالي الفاتورة بعد الخصم وقبل الضريبة", x.NetAmount, total);
            }
            // The rate appears in the tax label only when every line has the same positive rate.
            // Mixed or zero rates print the plain label.
            var rates = x.Lines.Select(line => line.TaxPercent).Distinct().ToArray();
            var taxLabel = rates.Length == 1 && rates[0] > 0
                ? "ضريبة القيمة المضافة " + rates[0].ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "٪"
                : "ضريبة القيمة المضافة";
            Row(taxLabel, x.TaxAmount, total);
            Row("الإجمالي المستحق", gross, boldMid);
        }
        else if (isNoVat)
        {
            // The no-VAT layout derives the pre-discount figure by adding the invoice-level
            // Discount back to gross, not from line prices.
            Row("الإجمالي قبل الخصم", Math.Round(gross + x.Discount, 2), total);
            Row("الخصم", x.Discount, total);
            Row("الصافي", gross, boldMid);
        }
        else
        {
            // The VAT layout always shows the discount row, even when it is 0.00.
            Row("الإجمالي قبل الخصم والضريبة", lineSubtotal, total);
            Row("الخصم قبل الضريبة", lineDiscount, total);
            Row("الإجمالي بعد الخصم وقبل الضريبة", x.NetAmount, total);
            // Report names containing "cash2" or "cash3" get the longer tax label; all others get
            // the short one.
            var taxLabel = (reportName ?? string.Empty).Contains("cash2", StringComparison.OrdinalIgnoreCase)
                || (reportName ?? string.Empty).Contains("cash3", StringComparison.OrdinalIgnoreCase)
                ? "ضريبة القيمة المضافة" : "الضريبة";
            Row(taxLabel, x.TaxAmount, total);
            Row("الإجمالي شامل الضريبة", gross, boldMid);
        }
        // Payment rows appear only for TypeOp 1.
        if (x.TypeOp == 1)
        {
            // CashReceived is used for change when positive; otherwise CashPaid counts as the
            // tendered amount.
            var cash = x.CashReceived > 0 ? x.CashReceived : x.CashPaid;
            Row("مدفوعات الشبكة", x.NetworkPaid, normal);
            Row("المدفوع نقدًا", x.CashPaid, normal);
            Row("إجمالي المدفوع", x.CashPaid + x.NetworkPaid, normal);
            // Change is tendered cash plus network minus gross, never negative. Gross 90 with 100
            // received and 0 network gives 10.
            Row("الباقي للعميل", Math.Max(0, cash + x.NetworkPaid - gross), normal);
        }
        if (x.IsTailoring)
        {
            // Cash-type tailoring invoices count as fully paid. Otherwise the paid amount is the
            // deposit capped at gross, so a 50 deposit on 120 leaves 70 due.
            var paid = x.TypeOp == 1 ? gross : Math.Min(gross, x.TailoringDeposit);
            Row("المدفوع عند إصدار الفاتورة", paid, total);
            Row("المتبقي عند إصدار الفاتورة", Math.Max(0, gross - paid), boldMid);
            Box("موعد الاستلام: " + (x.TailoringDeliveryDate?.ToString("yyyy/MM/dd", System.Globalization.CultureInfo.InvariantCulture) ?? "-"), total, 42, right);
        }
        y += 5;
        // Each note box grows to its wrapped height, with a floor (40 here, 44 for the next two),
        // so long notes push the QR code and footer down.
        if (!string.IsNullOrWhiteSpace(x.InvoiceNote))
        {
            var noteText = "ملاحظة: " + x.InvoiceNote.Trim();
            const float minimumNoteHeight = 40f;
            var measuredNote = g.MeasureString(noteText, total, area.Width - 12, right);
            var noteHeight = Math.Max(minimumNoteHeight, (float)Math.Ceiling(measuredNote.Height) + 12);
            Box(noteText, total, noteHeight, right);
            y += 4;
        }
        // The warehouse note is drawn as free text below a rule, without a border box.
        if (!string.IsNullOrWhiteSpace(x.WarehouseReceiptNote))
        {
            const float minimumNoteHeight = 44f;
            var measuredNote = g.MeasureString(x.WarehouseReceiptNote, total, area.Width - 12, right);
            var noteHeight = Math.Max(minimumNoteHeight, (float)Math.Ceiling(measuredNote.Height) + 16);
            y += 4;
            g.DrawLine(Pens.Black, area.Left + 4, y, area.Right - 4, y);
            y += 6;
            g.DrawString(x.WarehouseReceiptNote, total, Brushes.Black,
                new RectangleF(area.Left + 4, y, area.Width - 8, noteHeight), right);
            y += noteHeight;
        }
        if (!string.IsNullOrWhiteSpace(x.CompanyBillNote))
        {
            const float minimumNoteHeight = 44f;
            var measuredNote = g.MeasureString(x.CompanyBillNote, total, area.Width - 12, right);
            var noteHeight = Math.Max(minimumNoteHeight, (float)Math.Ceiling(measuredNote.Height) + 16);
            // Dash adds a rule with spacing above the company note, which also prints without a
            // border.
            Dash(); 
            g.DrawString(x.CompanyBillNote, total, Brushes.Black, new RectangleF(area.Left + 4, y, area.Width - 8, noteHeight), right); 
            y += noteHeight;
        }
        // The QR code needs a valid company VAT number and QR data; it still prints on a no-VAT
        // report name when the VAT number itself is valid.
        if (hasValidVat && !string.IsNullOrWhiteSpace(x.QrPngBase64))
        {
            // The QR box has the same physical width as the logo limit, converted to the target
            // units and rounded to whole units.
            var qrBoxWidth = (int)Math.Round(1.968503937007874 * unitsPerInch);
            try
            {
                using var qrStream = new MemoryStream(Convert.FromBase64String(x.QrPngBase64));
                using var qr = Image.FromStream(qrStream);
                var oldMode = g.InterpolationMode;
                // Nearest-neighbour scaling keeps QR modules square-edged instead of blurred; the
                // previous mode is restored after drawing.
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                g.DrawImage(qr, area.Left + (area.Width - qrBoxWidth) / 2, y, qrBoxWidth, qrBoxWidth);
                g.InterpolationMode = oldMode;
                y += qrBoxWidth + 10;
            }
            catch (Exception exception)
            {
                // Unlike the logo, a QR code that cannot be decoded is an error. It is rethrown
                // with the original as the inner exception, and TryPrintRaw turns it into false.
                throw new InvalidDataException("تعذر رسم رمز QR في فاتورة الكاشير.", exception);
            }
        }
        // Head advances y by 26, so the returned value includes the footer.
        Head("شكراً لتعاملكم معنا", total, 26);
        // The symbol font was created from the private collection and is released here, before the
        // collection is disposed.
        riyalFont?.Dispose();
        return y;
        // Head draws centred text in a full-width band of height h and moves y down by h. It and
        // the helpers below are local functions that capture g, area and y.
        void Head(string text, Font font, float h = 29) { g.DrawString(text, font, Brushes.Black, new RectangleF(area.Left, y, area.Width, h), rtl); y += h; }
        // Box draws an optional fill, a border and padded text across the full width, then
        // advances y by its height.
        void Box(string text, Font font, float h, StringFormat format, Brush? background = null) { var rect = new RectangleF(area.Left, y, area.Width, h); if (background is not null) g.FillRectangle(background, rect); g.DrawRectangle(Pens.Black, rect.X, rect.Y, rect.Width, rect.Height); g.DrawString(text, font, Brushes.Black, RectangleF.Inflate(rect, -5, -2), format); y += h; }
        // Cell draws one bordered cell at an explicit x without moving y, so a table row calls it
        // several times and then advances y once.
        void Cell(string text, Font font, float left, float width, float height, StringFormat format, Brush? background = null) { var rect = new RectangleF(left, y, width, height); if (background is not null) g.FillRectangle(background, rect); g.DrawRectangle(Pens.Black, rect.X, rect.Y, rect.Width, rect.Height); g.DrawString(text, font, Brushes.Black, RectangleF.Inflate(rect, -3, -2), format); }
        // Dash moves down 2, draws a full-width rule, then moves down by the gap (5 by default).
        void Dash(float gap = 5) { y += 2; g.DrawLine(Pens.Black, area.Left, y, area.Right, y); y += gap; }
        // Each money row puts the amount with its currency symbol in the left 35% and the label in
        // the right 65%. The row is 42 units high.
        void Row(string label, decimal value, Font font)
        {
            var rect = new RectangleF(area.Left, y, area.Width * .35f, 42);
            g.DrawRectangle(Pens.Black, rect.X, rect.Y, rect.Width, rect.Height);
            var amount = value.ToString("N2");
            var amountSize = g.MeasureString(amount, font);
            const string riyal = "⃁";
            var symbolFont = riyalFont ?? font;
            var riyalSize = g.MeasureString(riyal, symbolFont);
            var groupWidth = amountSize.Width + riyalSize.Width + 4;
            // Centres the symbol-plus-amount group in the left cell, with at least 3 units of left
            // padding when the group is wider than the cell.
            var startX = rect.Left + Math.Max(3, (rect.Width - groupWidth) / 2);
            var textY = rect.Top + Math.Max(0, (rect.Height - amountSize.Height) / 2);
            g.DrawString(riyal, symbolFont, Brushes.Black, startX, rect.Top + Math.Max(0, (rect.Height - riyalSize.Height) / 2));
            g.DrawString(amount, font, Brushes.Black, startX + riyalSize.Width + 2, textY);
            Cell(label, font, area.Left + area.Width * .35f, area.Width * .65f, 42, right); y += 42;
        }
    }

    /// <summary>
    /// Shows "Arabic / English" only when an English label exists and differs from the Arabic one,
    /// ignoring case; otherwise only the Arabic label.
    /// </summary>
    internal static string FieldLabel(ReceiptTailoringField field)
        => !string.IsNullOrWhiteSpace(field.LabelEn) && !string.Equals(field.LabelAr, field.LabelEn, StringComparison.OrdinalIgnoreCase)
            ? field.LabelAr + " / " + field.LabelEn
            : field.LabelAr;

    /// <summary>
    /// Adds an English translation to a small fixed set of specification key/value pairs. The match
    /// is exact and case-sensitive on both key and value.
    /// </summary>
    internal static string SpecificationLabel(string fieldKey, string value)
    {
        string? english = (fieldKey, value) switch
        {
            ("collar", "قلاب صغير") => "Small folded collar",
            ("collar", "قلاب كبير") => "Large folded collar",
            ("collar", "عادي بدون قلاب") => "Plain collar",
            ("cuffs", "بدون كبك") => "No cuff",
            ("cuffs", "كبك قماش") => "Fabric cuff",
            ("cuffs", "كبك كرتون") => "Cardboard cuff",
            ("tailoringStyle", "سعودي") => "Saudi style",
            ("tailoringStyle", "قطري") => "Qatari style",
            ("fit", "عادي") => "Regular fit",
            ("fit", "واسع") => "Wide fit",
            _ => null
        };
        // Unknown pairs return the value unchanged, with no suffix.
        return english is not null ? value + " / " + english : value;
    }
}
