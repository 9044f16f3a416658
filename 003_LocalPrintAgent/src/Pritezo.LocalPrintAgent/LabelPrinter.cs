/*
 * Turns label requests into printer jobs by one of three routes. PrintRawContent lays out text
 * into a bitmap sized from millimetres and dpi, packs it into a 1-bit raster with RasterBytes, and
 * wraps it in a TSPL or ZPL stream whose native Code 128 or QR command draws the barcode over the
 * bitmap. PrintRawTest sends a fixed text-and-barcode job. Print either rasterises a
 * caller-supplied image for TSPL/ZPL or draws it through the Windows print system once per copy.
 * ResolveLanguage picks the route, RawPrinter.Send delivers raw bytes, and a false result from it
 * becomes an InvalidOperationException.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

internal static class LabelPrinter
{
    /// <summary>
    /// Returns a tag naming the route taken. Throws if the language is not raw, the cleaned barcode
    /// is empty, a barcode is too wide for one of the two fixed layouts, or the printer rejects the
    /// job.
    /// </summary>
    public static string PrintRawContent(RawLabelContentRequest request)
    {
        // ResolveLanguage can also return "windows", which this raw-only path refuses.
        var language = ResolveLanguage(request.Language, request.PrinterName);
        if (language != "tspl" && language != "zpl")
            throw new InvalidOperationException("Choose TSPL or ZPL for direct RAW label printing.");
        // Millimetres become dots through inches, with a floor of 80: for example, 50 mm at 203
        // dpi gives 50 / 25.4 * 203 = 399.6, which rounds to 400 px.
        var dpi = Math.Clamp(request.Dpi, 100, 1200);
        var widthPixels = Math.Max(80, (int)Math.Round(request.PageWidthMm / 25.4 * dpi));
        var heightPixels = Math.Max(80, (int)Math.Round(request.PageHeightMm / 25.4 * dpi));
        // Only an exact 70x13 mm or 60x40 mm page, within 0.01 mm, switches to a special layout.
        // Every other size uses the general layout.
        var jewelryTag = Math.Abs(request.PageWidthMm - 70) < 0.01
                         && Math.Abs(request.PageHeightMm - 13) < 0.01;
        var shelfLabel = Math.Abs(request.PageWidthMm - 60) < 0.01
                         && Math.Abs(request.PageHeightMm - 40) < 0.01;
        // The tag's left tail is 3 cm wide and its barcode panel 2 cm, converted through 2.54 cm
        // per inch. At 203 dpi these are 240 and 160 dots. Other layouts place the barcode across
        // the full width.
        var tailWidth = jewelryTag ? (int)Math.Round(3d / 2.54 * dpi) : 0;
        var tagPrintableWidth = jewelryTag
            ? (int)Math.Round(2d / 2.54 * dpi)
            : widthPixels;
        // Quotes, carets, tildes and non-printable characters are stripped before the value is
        // embedded in quoted printer commands. A value that strips to nothing is rejected.
        var barcodeValue = CleanNativeText(request.Barcode);
        if (string.IsNullOrWhiteSpace(barcodeValue))
            throw new InvalidOperationException("Barcode is empty.");
        // Counts the header lines that will actually be drawn. Only the general layout sizes its
        // reserved text band from this count.
        var textBlocks = 0;
        if (request.ShowCompanyName && !string.IsNullOrWhiteSpace(request.CompanyName)) textBlocks++;
        if (request.ShowItemName && !string.IsNullOrWhiteSpace(request.ItemName)) textBlocks++;
        // Example for the general layout: a 25 mm label at 203 dpi is 200 px tall. Two blocks give
        // 200 * 0.24 = 48, kept inside 32..48. One block would give 32, inside 22..34.
        var textHeight = jewelryTag
            ? 2
            : shelfLabel
                ? (int)Math.Round(heightPixels * 0.52)
                : textBlocks >= 2
                ? Math.Clamp((int)Math.Round(heightPixels * 0.24), 32, 48)
                : textBlocks == 1
                    ? Math.Clamp((int)Math.Round(heightPixels * 0.16), 22, 34)
                    : 2;
        // One bottom row holds price and barcode text; a second row is needed when either date is
        // present.
        var bottomBlocks = string.IsNullOrWhiteSpace(request.ProductionDate)
                           && string.IsNullOrWhiteSpace(request.ExpiryDate) ? 1 : 2;
        var bottomHeight = jewelryTag
            ? 24
            : shelfLabel
            ? 46
            : Math.Clamp((int)Math.Round(heightPixels * (bottomBlocks == 1 ? 0.20 : 0.32)), 30, 62);
        // Whatever height the text bands leave, minus 6 px of spacing, with 28 px as a floor. In
        // the example: 200 - 48 - 40 - 6 = 106.
        var availableBarcodeHeight = Math.Max(28, heightPixels - textHeight - bottomHeight - 6);
        // Jewelry tags force at least 5 mm. The result is then capped at a share of the label
        // height and clamped between 28 and the available height. For example, 10 mm at 203 dpi is
        // 80 dots, and min(80, 200 * 0.34 = 68) gives 68.
        var preferredCodeHeight = (int)Math.Round(
            (jewelryTag ? Math.Max(request.BarcodeHeightMm, 5) : request.BarcodeHeightMm) / 25.4 * dpi);
        var codeHeight = Math.Clamp(Math.Min(preferredCodeHeight, (int)Math.Round(heightPixels * (jewelryTag ? 0.42 : 0.34))), 28, availableBarcodeHeight);
        // In the general layout the barcode starts 2 px below the reserved text band, so
        // RenderLabelText must treat barcodeTop as the end of its text area.
        var barcodeTop = jewelryTag
            ? (int)Math.Round(heightPixels * 0.20)
            : shelfLabel
            ? (int)Math.Round(heightPixels * 0.53)
            : textHeight + 2;
        // Module width is estimated against the barcode panel, not the full page, for jewelry
        // tags.
        var moduleWidth = BarcodeModuleWidth(tagPrintableWidth, barcodeValue);
        // The shelf check assumes 2-dot modules and a 55-module overhead, measured against the
        // width minus a dpi-scaled margin. At 203 dpi the limit is 480 - 32 = 448: 13 characters
        // need 396 and pass, while 16 characters need 462 and throw. QR codes skip this check.
        if (shelfLabel && !request.CodeType.Equals("qr", StringComparison.OrdinalIgnoreCase)
            && ((barcodeValue.Length * 11 + 55) * 2) > widthPixels - (int)Math.Round(0.15748031496062992 * dpi))
            throw new InvalidOperationException("BARCODE_TOO_LONG_FOR_60X40_AT_SELECTED_DPI");
        // The tag check uses the chosen module width against the 2 cm panel minus 8 dots.
        if (jewelryTag
            && ((barcodeValue.Length * 11 + 35) * moduleWidth) > tagPrintableWidth - 8
            && !request.CodeType.Equals("qr", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("BARCODE_TOO_LONG_FOR_20MM_PANEL");
        // The bitmap carries only the text. The barcode itself comes from the printer command
        // built below, placed with the same barcodeTop and codeHeight.
        using var bitmap = RenderLabelText(request, widthPixels, heightPixels, barcodeTop, codeHeight,
            dpi, tagPrintableWidth, jewelryTag, shelfLabel, tailWidth);
        var raster = RasterBytes(bitmap);
        // Out-of-range copy counts are clamped, so 0 prints once and anything above 1000 prints
        // 1000.
        var copies = Math.Clamp(request.Copies, 1, 1000);
        byte[] payload;
        if (language == "tspl")
        {
            // Invariant culture keeps a dot as the decimal separator in the sizes. BITMAP takes
            // the row width in bytes and the height in rows, and the binary raster follows
            // directly after the trailing comma.
            var header = Encoding.ASCII.GetBytes(
                $"SIZE {request.PageWidthMm.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)} mm,{request.PageHeightMm.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)} mm\r\n" +
                $"GAP {Math.Max(0, request.GapMm).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)} mm,0 mm\r\nDIRECTION 1\r\nREFERENCE 0,0\r\nCLS\r\n" +
                $"BITMAP 0,0,{raster.WidthBytes},{bitmap.Height},0,");
            // X positions are offset by tailWidth so the code lands in the barcode panel. QR sits
            // at a third of the panel width, at least 4 dots. Both module sizes use moduleWidth,
            // and human-readable text is off because RenderLabelText draws it.
            var barcodeCommand = request.CodeType.Equals("qr", StringComparison.OrdinalIgnoreCase)
                ? $"\r\nQRCODE {tailWidth + Math.Max(4, tagPrintableWidth / 3)},{barcodeTop},L,4,A,0,M2,S7,\"{barcodeValue}\"\r\n"
                : $"\r\nBARCODE {tailWidth + BarcodeLeft(tagPrintableWidth, barcodeValue, moduleWidth)},{barcodeTop},\"128\",{codeHeight},0,0,{moduleWidth},{moduleWidth},\"{barcodeValue}\"\r\n";
            var footer = Encoding.ASCII.GetBytes(barcodeCommand + $"PRINT {copies},1\r\n");
            // The header, the inverted raster and then the barcode command are concatenated in
            // that order, so the barcode is drawn after, and on top of, the bitmap. Inversion
            // turns each dark-pixel set bit into a cleared bit in the TSPL stream.
            payload = header.Concat(raster.Bytes.Select(b => (byte)~b)).Concat(footer).ToArray();
        }
        else
        {
            // ZPL takes the same bits uncomplemented, as hexadecimal text.
            var zplHex = Convert.ToHexString(raster.Bytes);
            // ^BCN turns off the interpretation line, and EscapeZpl strips command prefixes from
            // the field data.
            var barcode = request.CodeType.Equals("qr", StringComparison.OrdinalIgnoreCase)
                ? $"^FO{tailWidth + Math.Max(4, tagPrintableWidth / 3)},{barcodeTop}^BQN,2,4^FDLA,{EscapeZpl(barcodeValue)}^FS"
                : $"^FO{tailWidth + BarcodeLeft(tagPrintableWidth, barcodeValue, moduleWidth)},{barcodeTop}^BY{moduleWidth}^BCN,{codeHeight},N,N,N^FD{EscapeZpl(barcodeValue)}^FS";
            // ^GFA is given the total byte count twice, then the bytes per row. ^PW and ^LL set
            // the label size in dots from the computed pixels.
            var command = $"^XA^PW{widthPixels}^LL{heightPixels}^LH0,0^FO0,0^GFA,{raster.Bytes.Length},{raster.Bytes.Length},{raster.WidthBytes},{zplHex}^FS{barcode}^PQ{copies},0,1,N^XZ";
            payload = Encoding.ASCII.GetBytes(command);
        }
        if (!RawPrinter.Send(request.PrinterName, payload, "PRITEZO " + language.ToUpperInvariant() + " label " + barcodeValue)) throw new InvalidOperationException("The printer rejected the " + language.ToUpperInvariant() + " RAW job.");
        return "raw-" + language + "-local-content";
    }

    /// <summary>
    /// Returns a white 24bpp bitmap holding all label text except the barcode bars; the caller owns
    /// and disposes it. Each of the three layouts draws and returns on its own.
    /// </summary>
    private static Bitmap RenderLabelText(RawLabelContentRequest request, int width, int height,
        int barcodeTop, int codeHeight, int dpi, int printableWidth, bool jewelryTag, bool shelfLabel,
        int tailWidth)
    {
        var bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb);
        bitmap.SetResolution(dpi, dpi);
        using var graphics = Graphics.FromImage(bitmap);
        graphics.Clear(Color.White);
        // Fonts below are created in GraphicsUnit.Pixel, so their sizes are in printer dots
        // whatever dpi is set.
        graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        // Shared centred, right-to-left format used for names and dates.
        using var format = new StringFormat
        {
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Center,
            FormatFlags = StringFormatFlags.DirectionRightToLeft
        };
        if (jewelryTag)
        {
            // Sizes are tuned for 203 dpi and scaled, so 300 dpi multiplies them by about 1.48.
            var scale = dpi / 203f;
            // Names longer than 18 characters get the smaller font.
            var nameSize = (request.ItemName?.Length ?? 0) > 18 ? 18f : 22f;
            using var nameFont = new Font("Arial", nameSize * scale, FontStyle.Bold, GraphicsUnit.Pixel);
            using var priceFont = new Font("Arial", 23f * scale, FontStyle.Bold, GraphicsUnit.Pixel);
            using var tailFont = new Font("Arial", 19f * scale, FontStyle.Bold, GraphicsUnit.Pixel);
            // The name and price column starts right of the tail and the barcode panel. The name
            // takes the top two thirds when a price is shown, and otherwise nearly the full
            // height.
            var panelX = tailWidth + printableWidth;
            if (request.ShowItemName)
                graphics.DrawString(request.ItemName ?? string.Empty, nameFont, Brushes.Black,
                    new RectangleF(panelX + 3, 2, printableWidth - 6, request.ShowPrice ? height * 0.67f : height - 4), format);
            if (request.ShowPrice)
                graphics.DrawString("SR " + request.Price.ToString("0.00"), priceFont, Brushes.Black,
                    new RectangleF(panelX + 3, height * 0.67f, printableWidth - 6, height * 0.33f - 2), new StringFormat
                    {
                        Alignment = StringAlignment.Center,
                        LineAlignment = StringAlignment.Center
                    });
            // The human-readable barcode sits just under the bars in the barcode panel, using the
            // trimmed request value.
            graphics.DrawString(request.Barcode.Trim(), tailFont, Brushes.Black,
                new RectangleF(tailWidth + 3, barcodeTop + codeHeight + 2, printableWidth - 6, height * 0.20f), new StringFormat
                {
                    Alignment = StringAlignment.Center,
                    LineAlignment = StringAlignment.Center
                });
            return bitmap;
        }
        if (shelfLabel)
        {
            // The shelf layout uses fixed bands measured in 203-dpi dots and scaled. The company
            // name fills 0..23, the item runs down to 94, the unit fills 94..119 and the price
            // 119..167.
            var scale = dpi / 203f;
            var company = request.ShowCompanyName && !string.IsNullOrWhiteSpace(request.CompanyName) ? request.CompanyName.Trim() : string.Empty;
            var item = request.ShowItemName && !string.IsNullOrWhiteSpace(request.ItemName) ? request.ItemName.Trim() : string.Empty;
            using var companyFont = new Font("Arial", 15f * scale, FontStyle.Bold, GraphicsUnit.Pixel);
            using var itemFont = new Font("Arial", 27f * scale, FontStyle.Bold, GraphicsUnit.Pixel);
            using var unitFont = new Font("Arial", 18f * scale, FontStyle.Bold, GraphicsUnit.Pixel);
            using var priceFont = new Font("Arial", 44f * scale, FontStyle.Bold, GraphicsUnit.Pixel);
            using var barcodeFont = new Font("Arial", 20f * scale, FontStyle.Bold, GraphicsUnit.Pixel);
            using var dateFont = new Font("Arial", 14f * scale, FontStyle.Regular, GraphicsUnit.Pixel);
            using var shelfFormat = new StringFormat
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Center,
                FormatFlags = StringFormatFlags.DirectionRightToLeft,
                Trimming = StringTrimming.EllipsisCharacter
            };
            // With no company, the band height is 0 and the item band grows upward to the top
            // edge.
            var companyHeight = company.Length > 0 ? (int)Math.Round(23f * scale) : 0;
            if (companyHeight > 0)
                graphics.DrawString(company, companyFont, Brushes.Black,
                    new RectangleF(8f * scale, 0, width - 16f * scale, companyHeight),
                    shelfFormat);
            var itemBottom = (int)Math.Round(94f * scale);
            graphics.DrawString(item, itemFont, Brushes.Black,
                new RectangleF(8f * scale, companyHeight, width - 16f * scale, itemBottom - companyHeight),
                shelfFormat);
            // A factor of exactly 1 shows only the unit name; any other factor is appended after
            // the multiplication sign, formatted to at most two decimals.
            var unit = request.UnitFactor == 1
                ? request.UnitName
                : request.UnitName + " × " + request.UnitFactor.ToString("0.##");
            graphics.DrawString(unit, unitFont, Brushes.Black,
                new RectangleF(8f * scale, 94f * scale, width - 16f * scale, 25f * scale), shelfFormat);
            if (request.ShowPrice)
                graphics.DrawString("SR " + request.Price.ToString("0.00"), priceFont, Brushes.Black,
                    new RectangleF(8f * scale, 119f * scale, width - 16f * scale, 48f * scale),
                    new StringFormat
                    {
                        Alignment = StringAlignment.Center,
                        LineAlignment = StringAlignment.Center
                    });
            // The human-readable text goes just below where the native barcode ends.
            var barcodeBottom = barcodeTop + codeHeight;
            graphics.DrawString(request.Barcode.Trim(), barcodeFont, Brushes.Black,
                new RectangleF(8f * scale, barcodeBottom + 2f * scale, width - 16f * scale, 26f * scale),
                new StringFormat
                {
                    Alignment = StringAlignment.Center,
                    LineAlignment = StringAlignment.Center
                });
            // Only non-empty dates are kept, so a single date shows with no separator.
            if (!string.IsNullOrWhiteSpace(request.ProductionDate)
                || !string.IsNullOrWhiteSpace(request.ExpiryDate))
            {
                var dateLine = string.Join(" | ", new[] {
                    string.IsNullOrWhiteSpace(request.ProductionDate) ? "" : "إنتاج " + request.ProductionDate,
                    string.IsNullOrWhiteSpace(request.ExpiryDate) ? "" : "انتهاء " + request.ExpiryDate
                }.Where(value => value.Length > 0));
                // The date band keeps at least 12 scaled dots even when the barcode reaches near
                // the bottom edge.
                graphics.DrawString(dateLine, dateFont, Brushes.Black,
                    new RectangleF(8f * scale, barcodeBottom + 28f * scale, width - 16f * scale, Math.Max(12f * scale, height - barcodeBottom - 30f * scale)), shelfFormat);
            }
            return bitmap;
        }
        {
            // The text band is everything above the barcode, at least 20 px.
            var textAreaHeight = Math.Max(20, barcodeTop - 2);
            var company = request.ShowCompanyName && !string.IsNullOrWhiteSpace(request.CompanyName)
                ? request.CompanyName.Trim() : null;
            var item = request.ShowItemName && !string.IsNullOrWhiteSpace(request.ItemName)
                ? request.ItemName.Trim() : null;
            // With both lines, the company gets 40% and the item 60%, with font sizes proportional
            // and clamped. For a 48 px band, the company band is 19.2 px with an 11.9 px font, and
            // the item band 28.8 px with a 24.8 px font.
            if (company is not null && item is not null)
            {
                var companyTextHeight = textAreaHeight * 0.40f;
                var itemTextHeight = textAreaHeight - companyTextHeight;
                using var companyFont = new Font("Arial", Math.Clamp(companyTextHeight * .62f, 9, 18), FontStyle.Bold, GraphicsUnit.Pixel);
                using var itemFont = new Font("Arial", Math.Clamp(itemTextHeight * .86f, 14, 28), FontStyle.Bold, GraphicsUnit.Pixel);
                graphics.DrawString(company, companyFont, Brushes.Black,
                    new RectangleF(2, 0, width - 4, companyTextHeight), format);
                graphics.DrawString(item, itemFont, Brushes.Black,
                    new RectangleF(2, companyTextHeight, width - 4, itemTextHeight), format);
            }
            else if (item is not null)
            {
                using var font = new Font("Arial", Math.Clamp(textAreaHeight * .78f, 15, 30), FontStyle.Bold, GraphicsUnit.Pixel);
                graphics.DrawString(item, font, Brushes.Black, new RectangleF(2, 0, width - 4, textAreaHeight), format);
            }
            else if (company is not null)
            {
                using var font = new Font("Arial", Math.Clamp(textAreaHeight * .62f, 11, 22), FontStyle.Bold, GraphicsUnit.Pixel);
                graphics.DrawString(company, font, Brushes.Black, new RectangleF(2, 0, width - 4, textAreaHeight), format);
            }
            // The bottom rows start 2 px under the barcode, but never closer than 28 px to the
            // bottom edge.
            var priceStart = barcodeTop + codeHeight;
            var textTop = Math.Min(height - 28, priceStart + 2);
            var showDates = !string.IsNullOrWhiteSpace(request.ProductionDate)
                            || !string.IsNullOrWhiteSpace(request.ExpiryDate);
            // Height left below textTop, halved when a date row follows, with a 14 px floor. In
            // the example: the barcode ends at 50 + 68 = 118, textTop is 120, and without dates
            // the row is 80 px high with a font clamped to 20.
            var priceHeight = Math.Max(14f, (height - textTop) / (showDates ? 2f : 1f));
            var priceText = request.ShowPrice ? "SR " + request.Price.ToString("0.00") : string.Empty;
            using var priceCenter = new StringFormat
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Center
            };
            using var priceFont = new Font("Arial", Math.Clamp(priceHeight * .55f, 10, 20), FontStyle.Bold, GraphicsUnit.Pixel);
            // Price goes in the left half and the barcode text in the right half, using one font.
            // An empty price string leaves the left half blank.
            graphics.DrawString(priceText, priceFont, Brushes.Black,
                new RectangleF(2, textTop, width / 2f - 2, priceHeight), priceCenter);
            graphics.DrawString(request.Barcode.Trim(), priceFont, Brushes.Black,
                new RectangleF(width / 2f, textTop, width / 2f - 2, priceHeight), priceCenter);
            if (showDates)
            {
                // Dates share one full-width row beneath the price row.
                var dateLine = string.Join("     ", new[] {
                    string.IsNullOrWhiteSpace(request.ProductionDate) ? "" : "إنتاج " + request.ProductionDate,
                    string.IsNullOrWhiteSpace(request.ExpiryDate) ? "" : "انتهاء " + request.ExpiryDate
                }.Where(value => value.Length > 0));
                using var dateFont = new Font("Arial", Math.Clamp(priceHeight * .48f, 9, 17), FontStyle.Regular, GraphicsUnit.Pixel);
                graphics.DrawString(dateLine, dateFont, Brushes.Black,
                    new RectangleF(2, textTop + priceHeight, width - 4, priceHeight), format);
            }
        }
        return bitmap;
    }
    /// <summary>
    /// Centres an estimated Code 128 width: 11 modules per character plus 35, at least 80, capped
    /// at width - 8, and never starting left of 4. For a 160-dot panel, 8 characters and module 1,
    /// the code is 123 wide, so it starts at (160 - 123) / 2 = 18.
    /// </summary>
    private static int BarcodeLeft(int width, string barcode, int moduleWidth)
    {
        var barcodeWidth = Math.Min(width - 8, Math.Max(80, ((barcode.Length * 11) + 35) * moduleWidth));
        return Math.Max(4, (width - barcodeWidth) / 2);
    }
    /// <summary>
    /// Picks 2-dot modules only if the estimate at double width fits inside width - 8. For 12
    /// characters on 400 dots, 167 * 2 = 334 ≤ 392, giving 2.
    /// </summary>
    private static int BarcodeModuleWidth(int width, string barcode)
    {
        var rawWidth = Math.Max(35, (barcode.Length * 11) + 35);
        return rawWidth * 2 <= width - 8 ? 2 : 1;
    }


    /// <summary>
    /// Keeps printable ASCII only and drops the quote, which delimits TSPL strings, and the caret
    /// and tilde, which are ZPL command prefixes.
    /// </summary>
    private static string CleanNativeText(string? value) =>
        new((value ?? string.Empty).Where(c => c >= 32 && c <= 126 && c != '"' && c != '^' && c != '~').ToArray());
    /// <summary>
    /// Removes the ZPL prefix characters rather than escaping them.
    /// </summary>
    private static string EscapeZpl(string value) =>
        value.Replace("^", string.Empty).Replace("~", string.Empty);
    /// <summary>
    /// Sends a fixed test job with no bitmap. Only an empty barcode falls back to the built-in
    /// sample value.
    /// </summary>
    public static string PrintRawTest(RawLabelTestRequest request)
    {
        var language = ResolveLanguage(request.Language, request.PrinterName);
        if (language != "tspl" && language != "zpl")
            throw new InvalidOperationException("Choose TSPL or ZPL for the direct RAW test.");
        // These pixel sizes feed only the ZPL ^PW and ^LL; TSPL takes millimetres directly.
        var widthPixels = Math.Max(8, (int)Math.Round(request.PageWidthMm / 25.4 * Math.Clamp(request.Dpi, 100, 1200)));
        var heightPixels = Math.Max(8, (int)Math.Round(request.PageHeightMm / 25.4 * Math.Clamp(request.Dpi, 100, 1200)));
        // This filter keeps carets and tildes; the ZPL branch removes them through EscapeZpl.
        var barcode = new string((request.Barcode ?? string.Empty).Where(c => c >= 32 && c <= 126 && c != '"').ToArray());
        if (string.IsNullOrWhiteSpace(barcode)) barcode = "123456789012";
        byte[] payload;
        if (language == "tspl")
        {
            // Bar height is the label height minus 80 dots, at least 30, with human-readable text
            // turned on.
            var header = Encoding.ASCII.GetBytes(
                $"SIZE {request.PageWidthMm.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)} mm,{request.PageHeightMm.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)} mm\r\n" +
                $"GAP {Math.Max(0, request.GapMm).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)} mm,0 mm\r\n" +
                "DIRECTION 1\r\nREFERENCE 0,0\r\nCLS\r\nTEXT 12,8,\"3\",0,1,1,\"PRITEZO RAW TSPL\"\r\n" +
                $"BARCODE 12,38,\"128\",{Math.Max(30, heightPixels - 80)},1,0,2,2,\"{barcode}\"\r\nPRINT 1,1\r\n");
            payload = header;
        }
        else
        {
            var command = $"^XA^PW{widthPixels}^LL{heightPixels}^LH0,0^FO12,8^A0N,24,24^FDPRITEZO RAW ZPL^FS" +
                          $"^FO12,38^BY2^BCN,{Math.Max(30, heightPixels - 80)},Y,N,N^FD{EscapeZpl(barcode)}^FS^PQ1,0,1,N^XZ";
            payload = Encoding.ASCII.GetBytes(command);
        }
        if (!RawPrinter.Send(request.PrinterName, payload, "PRITEZO " + language.ToUpperInvariant() + " RAW test")) throw new InvalidOperationException("The printer rejected the " + language.ToUpperInvariant() + " RAW job.");
        return "raw-" + language + "-direct-test";
    }

    /// <summary>
    /// For TSPL and ZPL, the image is resampled to the page's dot grid and sent as one raw bitmap
    /// job. Otherwise it is printed through GDI. The image is not disposed here.
    /// </summary>
    public static string Print(LabelPrintRequest request, Image image)
    {
        var language = ResolveLanguage(request.Language, request.PrinterName);
        if (language == "tspl" || language == "zpl")
        {
            using var prepared = PrepareMonochromeSource(image, request.PageWidthMm, request.PageHeightMm, request.Dpi);
            var bytes = language == "tspl" ? BuildTspl(prepared, request) : BuildZpl(prepared, request);
            if (!RawPrinter.Send(request.PrinterName, bytes, "PRITEZO " + language.ToUpperInvariant() + " label")) throw new InvalidOperationException("The printer rejected the " + language.ToUpperInvariant() + " RAW job.");
            return "raw-" + language;
        }

        // Each copy is a separate one-page document with Copies fixed at 1, so the copy count is
        // carried by the loop.
        for (var copy = 0; copy < Math.Clamp(request.Copies, 1, 1000); copy++)
        {
            using var document = new PrintDocument();
            document.PrinterSettings.PrinterName = request.PrinterName;
            document.PrinterSettings.Copies = 1;
            document.PrintController = new StandardPrintController();
            document.OriginAtMargins = false;
            document.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
            // PaperSize is in hundredths of an inch: 50 mm becomes 50 / 25.4 * 100 = 196.85, which
            // rounds to 197.
            var width = Math.Max(1, (int)Math.Round(request.PageWidthMm / 25.4 * 100));
            var height = Math.Max(1, (int)Math.Round(request.PageHeightMm / 25.4 * 100));
            document.DefaultPageSettings.Landscape = false;
            document.DefaultPageSettings.PaperSize = new PaperSize(
                $"PRITEZO {request.PageWidthMm:0.##}x{request.PageHeightMm:0.##}mm",
                width, height);
            document.PrintPage += (_, e) =>
            {
                var graphics = e.Graphics ?? throw new InvalidOperationException("Printer graphics are unavailable.");
                // On a printer, the Display unit is a hundredth of an inch, so this rectangle
                // matches the paper size and the image is stretched to fill it.
                graphics.PageUnit = GraphicsUnit.Display;
                graphics.DrawImage(image, new Rectangle(0, 0, width, height));
                e.HasMorePages = false;
            };
            document.Print();
        }
        return "windows-gdi";
    }

    /// <summary>
    /// A null value counts as "auto". An explicit tspl, zpl or windows wins. Otherwise substrings
    /// of the printer name decide, with ZPL checked first, and an unmatched name falls back to
    /// windows.
    /// </summary>
    private static string ResolveLanguage(string requested, string printerName)
    {
        var normalized = (requested ?? "auto").Trim().ToLowerInvariant();
        if (normalized == "tspl" || normalized == "zpl" || normalized == "windows")
            return normalized;
        var name = printerName.ToLowerInvariant();
        if (name.Contains("zebra") || name.Contains(" zpl") || name.StartsWith("zpl"))
            return "zpl";
        if (name.Contains("4barcode") || name.Contains("4b-") || name.Contains("tsc")
            || name.Contains("xprinter") || name.Contains("xp-") || name.Contains("gprinter")
            || name.Contains("godex") || name.Contains("tspl"))
            return "tspl";
        return "windows";
    }

    /// <summary>
    /// Draws the source scaled to the page's dot size on white with bicubic filtering. Thresholding
    /// to black and white happens later in RasterBytes. A copy is returned because the working
    /// bitmap is disposed on exit.
    /// </summary>
    private static Bitmap PrepareMonochromeSource(Image source, double widthMm, double heightMm, int requestedDpi)
    {
        var dpi = Math.Clamp(requestedDpi, 100, 1200);
        var widthPixels = Math.Max(8, (int)Math.Round(widthMm / 25.4 * dpi));
        var heightPixels = Math.Max(8, (int)Math.Round(heightMm / 25.4 * dpi));
        using var rendered = new Bitmap(widthPixels, heightPixels, PixelFormat.Format24bppRgb);
        rendered.SetResolution(dpi, dpi);
        using (var graphics = Graphics.FromImage(rendered))
        {
            graphics.Clear(Color.White);
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            graphics.DrawImage(source, new Rectangle(0, 0, widthPixels, heightPixels));
        }
        return new Bitmap(rendered);
    }

    /// <summary>
    /// Packs one bit per pixel, most significant bit first, with rows padded to whole bytes.
    /// Integer luma weights of 299/587/114 below 160 count as dark. A 400-pixel row takes 50 bytes,
    /// and pixel x = 10 sets mask 0x20 in byte 1.
    /// </summary>
    private static (byte[] Bytes, int WidthBytes) RasterBytes(Bitmap bitmap)
    {
        var widthBytes = (bitmap.Width + 7) / 8;
        var raster = new byte[widthBytes * bitmap.Height];
        for (var y = 0; y < bitmap.Height; y++)
        {
            for (var x = 0; x < bitmap.Width; x++)
            {
                var pixel = bitmap.GetPixel(x, y);
                var luminance = (pixel.R * 299 + pixel.G * 587 + pixel.B * 114) / 1000;
                if (luminance < 160)
                    raster[(y * widthBytes) + (x / 8)] |= (byte)(0x80 >> (x % 8));
            }
        }
        return (raster, widthBytes);
    }

    /// <summary>
    /// Uses the same TSPL framing as PrintRawContent, but with no barcode command, so the image
    /// alone supplies every mark.
    /// </summary>
    private static byte[] BuildTspl(Bitmap bitmap, LabelPrintRequest request)
    {
        var raster = RasterBytes(bitmap);
        var encoding = Encoding.ASCII;
        var header = encoding.GetBytes(
            $"SIZE {request.PageWidthMm.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)} mm,{request.PageHeightMm.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)} mm\r\n" +
            $"GAP {Math.Max(0, request.GapMm).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)} mm,0 mm\r\n" +
            $"DIRECTION 1\r\nREFERENCE 0,0\r\nCLS\r\n" +
            $"BITMAP 0,0,{raster.WidthBytes},{bitmap.Height},0,");
        var footer = Encoding.ASCII.GetBytes($"\r\nPRINT {Math.Clamp(request.Copies, 1, 1000)},1\r\n");
        return header.Concat(raster.Bytes.Select(b => (byte)~b)).Concat(footer).ToArray();
    }

    /// <summary>
    /// Same ^GFA framing as the ZPL content path, sized from the prepared bitmap, with only a copy
    /// count after it.
    /// </summary>
    private static byte[] BuildZpl(Bitmap bitmap, LabelPrintRequest request)
    {
        var raster = RasterBytes(bitmap);
        var hex = Convert.ToHexString(raster.Bytes);
        var command = $"^XA^PW{bitmap.Width}^LL{bitmap.Height}^LH0,0^FO0,0^GFA,{raster.Bytes.Length},{raster.Bytes.Length},{raster.WidthBytes},{hex}^FS^PQ{Math.Clamp(request.Copies, 1, 1000)}^XZ";
        return Encoding.ASCII.GetBytes(command);
    }
}
