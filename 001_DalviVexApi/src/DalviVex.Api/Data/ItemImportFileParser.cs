/*
 * Turns an uploaded item-import file, either CSV or XLSX, into ItemImportInputRow records. Parse
 * picks a reader by file extension, and each reader produces a grid of string rows. Map then finds
 * the first row that has a column resolving to "name", uses that row as the header to index the
 * columns, and converts each later non-blank row into a record. Header text is resolved through
 * Normalize and the Aliases table. Both the XLSX reader and Map throw once the count of real data
 * rows exceeds MaximumDataRows.
 */
using System.IO.Compression;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using DalviVex.Api.Contracts;

namespace DalviVex.Api.Data;

public static class ItemImportFileParser
{
    /// <summary>
    /// XLSX input is checked against this cap while rows stream in, but CSV input is checked only
    /// in Map, after the whole text has been split.
    /// </summary>
    public const int MaximumDataRows = 50_000;

    /// <summary>
    /// Maps Arabic and English header text to canonical column keys, case-insensitively; Normalize
    /// trims and cleans the text before it looks anything up here.
    /// </summary>
    private static readonly Dictionary<string, string> Aliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["اسم الصنف"]="name",["اسم الصنف العربي"]="name",["الصنف"]="name",["الاسم"]="name",["الوصف"]="name",["item name"]="name",["name"]="name",["description"]="name",
        ["الباركود"]="barcode",["باركود"]="barcode",["barcode"]="barcode",["code"]="barcode",
        ["المجموعة"]="category",["التصنيف"]="category",["category"]="category",["group"]="category",
        ["الوحدة"]="unit",["unit"]="unit",
        ["التكلفة"]="cost",["التكلفة قبل الضريبة"]="cost",["cost"]="cost",
        ["سعر التجزئة"]="retail",["سعر التجزئة شامل الضريبة"]="retail",["البيع تجزئة"]="retail",["سعر البيع"]="retail",["retail"]="retail",["retail inclusive"]="retail",["sale price"]="retail",
        ["سعر الجملة"]="wholesale",["سعر الجملة شامل الضريبة"]="wholesale",["البيع جملة"]="wholesale",["wholesale"]="wholesale",["wholesale inclusive"]="wholesale",
        ["الضريبة"]="tax",["نسبة الضريبة"]="tax",["نسبة الضريبة %"]="tax",["tax"]="tax",["tax percent"]="tax",
        ["رقم الصنف"]="itemno",["كود الصنف"]="itemno",["رقم المادة"]="itemno",["item no"]="itemno",["item code"]="itemno",["item id"]="itemno",["sku"]="itemno",
        ["المعامل"]="factor",["معامل الوحدة"]="factor",["عامل التحويل"]="factor",["conversion factor"]="factor",["factor"]="factor",["pack size"]="factor"
    };

    public static IReadOnlyList<ItemImportInputRow> Parse(string fileName, byte[] bytes)
    {
        if (bytes.Length == 0) throw new InvalidOperationException("IMPORT_FILE_EMPTY");
        // The extension is lowercased, so ".CSV" is accepted, and a name with no extension is
        // rejected as unsupported.
        var extension = Path.GetExtension(fileName).ToLowerInvariant();
        var rows = extension switch
        {
            ".csv" => ParseCsv(bytes),
            ".xlsx" => ParseXlsx(bytes),
            _ => throw new InvalidOperationException("IMPORT_FILE_TYPE_NOT_SUPPORTED")
        };
        return Map(rows);
    }

    private static List<List<string>> ParseCsv(byte[] bytes)
    {
        // Bytes are always decoded as UTF-8, and a leading byte-order mark is dropped.
        var text = Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF');
        var rows = new List<List<string>>(); var row = new List<string>(); var cell = new StringBuilder(); var inQuotes = false;
        for (var index = 0; index < text.Length; index++)
        {
            var c = text[index];
            // Inside quotes, a doubled quote becomes one literal quote, so "a""b" gives the cell
            // a"b. Any other quote only toggles quoting and is not kept.
            if (c == '"') { if (inQuotes && index + 1 < text.Length && text[index + 1] == '"') { cell.Append('"'); index++; } else inQuotes = !inQuotes; continue; }
            if (c == ',' && !inQuotes) { row.Add(cell.ToString()); cell.Clear(); continue; }
            if ((c == '\r' || c == '\n') && !inQuotes)
            {
                // A CRLF pair ends one row, not two; a lone CR or LF also ends a row. Blank lines
                // become one-cell rows, which Map skips later.
                if (c == '\r' && index + 1 < text.Length && text[index + 1] == '\n') index++;
                row.Add(cell.ToString()); cell.Clear(); rows.Add(row); row = [];
                continue;
            }
            cell.Append(c);
        }
        row.Add(cell.ToString());
        // A final line with no newline after it is kept only if it has content, so a trailing
        // newline does not add an empty row.
        if (row.Any(item => !string.IsNullOrWhiteSpace(item))) rows.Add(row);
        return rows;
    }

    private static List<List<string>> ParseXlsx(byte[] bytes)
    {
        using var stream = new MemoryStream(bytes);
        using var archive = new ZipArchive(stream, ZipArchiveMode.Read);
        var shared = new List<string>();
        // The shared-string part is optional; cells typed "s" hold an index into it.
        var sharedEntry = archive.GetEntry("xl/sharedStrings.xml");
        if (sharedEntry is not null)
        {
            using var input = sharedEntry.Open(); var document = XDocument.Load(input); XNamespace ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
            // Rich-text entries split their text across several t elements, so all of them are
            // joined into one string.
            shared.AddRange(document.Descendants(ns + "si").Select(x => string.Concat(x.Descendants(ns + "t").Select(t => t.Value))));
        }
        // Only this fixed first-worksheet path is read.
        var sheet = archive.GetEntry("xl/worksheets/sheet1.xml") ?? throw new InvalidOperationException("IMPORT_SHEET_NOT_FOUND");
        using var sheetInput = sheet.Open(); using var reader = XmlReader.Create(sheetInput); XNamespace namespaceValue = "http://schemas.openxmlformats.org/spreadsheetml/2006/main"; var rows = new List<List<string>>();
        // Every all-blank row reuses the same blankRow instance instead of keeping its own list.
        List<int>? headerColumns = null; var dataRows = 0; var blankRow = new List<string>();
        foreach (var rowElement in ReadRows(reader, namespaceValue))
        {
            var values = new SortedDictionary<int, string>();
            foreach (var cell in rowElement.Elements(namespaceValue + "c"))
            {
                // A cell with no reference is treated as column A, and a later cell at the same
                // column overwrites an earlier one.
                var reference = cell.Attribute("r")?.Value ?? "A1";
                var column = ColumnIndex(reference);
                var type = cell.Attribute("t")?.Value;
                var value = type == "inlineStr" ? string.Concat(cell.Descendants(namespaceValue + "t").Select(t => t.Value)) : cell.Element(namespaceValue + "v")?.Value ?? "";
                // An out-of-range shared index leaves the raw number text as the value.
                if (type == "s" && int.TryParse(value, out var sharedIndex) && sharedIndex >= 0 && sharedIndex < shared.Count) value = shared[sharedIndex];
                values[column] = value;
            }
            if (values.Count > 0)
            {
                // The row is padded to the highest column used, so cells at A and C give
                // ["x","","y"].
                var row = Enumerable.Repeat("", values.Keys.Max() + 1).ToList(); foreach (var item in values) row[item.Key] = item.Value; rows.Add(row.All(string.IsNullOrWhiteSpace) ? blankRow : row);
                // Header detection matches Map: the first row containing a name column. After
                // that, a row counts as data only if one of the header's columns has content.
                if (headerColumns is null) { if (row.Any(text => Normalize(text) == "name")) headerColumns = row.Select((text, index) => (key: Normalize(text), index)).Where(x => x.key is not null).GroupBy(x => x.key).Select(g => g.First().index).ToList(); }
                else if (headerColumns.Any(column => column < row.Count && !string.IsNullOrWhiteSpace(row[column]))) dataRows++;
                // Until a header is found, every row with cells counts toward the limit, so a file
                // that has no header still stops.
                if (dataRows > MaximumDataRows || (headerColumns is null && rows.Count > MaximumDataRows))
                    throw new InvalidOperationException($"ملف الأصناف يتجاوز الحد الأعلى الآمن وهو {MaximumDataRows:N0} سجل بيانات فعلي. قسّم الملف إلى أكثر من جزء ثم أعد المحاولة.");
            }
        }
        return rows;
    }
    /// <summary>
    /// Streams row elements one at a time. XNode.ReadFrom already moves the reader past the
    /// element, which is why Read is called only in the other branch.
    /// </summary>
    private static IEnumerable<XElement> ReadRows(XmlReader reader, XNamespace ns)
    {
        reader.MoveToContent();
        while (!reader.EOF)
        {
            if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "row" && reader.NamespaceURI == ns.NamespaceName) yield return (XElement)XNode.ReadFrom(reader);
            else reader.Read();
        }
    }
    /// <summary>
    /// Letters are read as base 26, so "AB1" gives 1*26+2=28, which becomes index 27. A reference
    /// without letters clamps to 0.
    /// </summary>
    private static int ColumnIndex(string reference) { var value = 0; foreach (var c in reference.TakeWhile(char.IsLetter)) value = value * 26 + char.ToUpperInvariant(c) - 64; return Math.Max(0, value - 1); }
    private static IReadOnlyList<ItemImportInputRow> Map(List<List<string>> rows)
    {
        var header = rows.FindIndex(row => row.Any(cell => Normalize(cell) == "name"));
        if (header < 0) throw new InvalidOperationException("IMPORT_NAME_COLUMN_MISSING");
        // If two header cells map to the same key, the leftmost one wins.
        var headers = new Dictionary<string, int>(); for (var i = 0; i < rows[header].Count; i++) { var canonical = Normalize(rows[header][i]); if (canonical is not null && !headers.ContainsKey(canonical)) headers[canonical] = i; }
        // Returns trimmed text, or "" when the key has no column or the row is too short to reach
        // it.
        string Cell(List<string> row, string key) => headers.ContainsKey(key) && headers[key] < row.Count ? row[headers[key]].Trim() : "";
        // No thousands separators, so that a decimal comma is not read as one.
        const System.Globalization.NumberStyles numberStyle = System.Globalization.NumberStyles.Any & ~System.Globalization.NumberStyles.AllowThousands;
        // Percent signs are removed, so "15%" parses as 15. Invariant culture is tried first, then
        // the current culture. A blank cell gives null, and text that parses in neither gives -1.
        decimal? Number(List<string> row, string key) { var text = Cell(row, key).Replace("%", "").Trim(); return string.IsNullOrEmpty(text) ? null : decimal.TryParse(text, numberStyle, System.Globalization.CultureInfo.InvariantCulture, out var v) || decimal.TryParse(text, numberStyle, System.Globalization.CultureInfo.CurrentCulture, out v) ? v : -1; }
        var result = new List<ItemImportInputRow>();
        for (var rowIndex = header + 1; rowIndex < rows.Count; rowIndex++)
        {
            // Rows with no content in any mapped column are skipped, so blank rows between data
            // rows do not end the import.
            var row = rows[rowIndex]; if (!headers.Values.Any(column => column < row.Count && !string.IsNullOrWhiteSpace(row[column]))) continue;
            // The row number is the 1-based position in the parsed grid. For XLSX, rows with no
            // cells are left out of that grid, so it can differ from the sheet's own row number.
            result.Add(new ItemImportInputRow(rowIndex + 1, Cell(row, "name"), Empty(Cell(row, "barcode")), Empty(Cell(row, "category")), Empty(Cell(row, "unit")), Number(row, "cost"), Number(row, "retail"), Number(row, "wholesale"), Number(row, "tax"), Empty(Cell(row, "itemno")), Number(row, "factor")));
            // الحد الأعلى هنا حدّ أمان للذاكرة والزمن.
            if (result.Count > MaximumDataRows)
                throw new InvalidOperationException($"ملف الأصناف يتجاوز الحد الأعلى الآمن وهو {MaximumDataRows:N0} سجل بيانات فعلي. قسّم الملف إلى أكثر من جزء ثم أعد المحاولة.");
        }

        if (result.Count == 0) throw new InvalidOperationException("IMPORT_NO_DATA_ROWS");
        return result;
    }
    /// <summary>
    /// The whole key is tried first, then each slash-separated part, so "Barcode / الباركود"
    /// resolves to "barcode". The tatweel character is removed before lookup.
    /// </summary>
    private static string? Normalize(string value) { var key = value.Trim().ToLowerInvariant().Replace("ـ", ""); if (Aliases.TryGetValue(key, out var mapped)) return mapped; foreach (var part in key.Split('/', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)) if (Aliases.TryGetValue(part, out mapped)) return mapped; return null; }
    /// <summary>
    /// Whitespace-only text becomes null; anything else is returned trimmed.
    /// </summary>
    private static string? Empty(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
