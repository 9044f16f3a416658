/*
 * Turns an existing invoice PDF into a PDF/A-3 package. It embeds the invoice's stored XML as an
 * associated data file, adds an XMP metadata stream and, if a profile file exists, an sRGB output
 * intent. PackageAsync runs the steps in order. It loads the XML from PostgreSQL, skips files it
 * already packaged, and checks the XML is well-formed. It then edits the PDF in memory and saves
 * it to a temporary file, which replaces the source. Each failure returns false and leaves the
 * source file in place.
 */
using Npgsql;
using NpgsqlTypes;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using System.Xml.Linq;

namespace DalviVex.Api.Services;

public sealed class PdfA3InvoiceService(IConfiguration configuration, ILogger<PdfA3InvoiceService> logger)
{
    /// <summary>
    /// Read once at construction, so a missing setting stops the service from being created at all.
    /// </summary>
    private readonly string _connectionString = configuration["PostgreSQL:ConnectionString"] ?? throw new InvalidOperationException("PostgreSQL connection string is missing.");

    public async Task<bool> PackageAsync(long invoiceNo, string sourcePdf, CancellationToken cancellationToken)
    {
        if (!File.Exists(sourcePdf) || new FileInfo(sourcePdf).Length == 0) return false;
        var xml = await LoadZatcaXmlAsync(invoiceNo, cancellationToken);
        if (string.IsNullOrWhiteSpace(xml)) return false;
        // This runs only after the XML lookup, so an invoice whose XML no longer qualifies returns
        // false even if its file was already packaged.
        if (AlreadyPackaged(sourcePdf, invoiceNo)) return true;
        // The parsed document is discarded; this only checks that the XML is well-formed before it
        // is embedded.
        try { XDocument.Parse(xml, LoadOptions.PreserveWhitespace); } catch (Exception ex) { logger.LogError(ex, "Stored ZATCA XML is invalid for invoice {InvoiceNo}.", invoiceNo); return false; }
        // Saving to a sibling file and moving it over the source means a failed save never leaves
        // a half-written invoice.
        var temporaryPdf = sourcePdf + ".pdfa3.tmp";
        try
        {
            using var document = PdfReader.Open(sourcePdf, PdfDocumentOpenMode.Modify);
            document.Version = 17;
            var fileName = $"invoice-{invoiceNo}.xml";
            using var xmlStream = new MemoryStream(new System.Text.UTF8Encoding(false).GetBytes(xml));
            document.AddEmbeddedFile(fileName, xmlStream);
            // Must follow AddEmbeddedFile, because it looks up the file specification that call
            // created in the catalog's EmbeddedFiles name tree.
            MarkAssociatedXml(document);
            AddPdfA3Metadata(document, invoiceNo, fileName);
            AddSrgbOutputIntent(document);
            document.Save(temporaryPdf);
            File.Move(temporaryPdf, sourcePdf, overwrite: true);
            return true;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to package invoice {InvoiceNo} as PDF/A-3.", invoiceNo);
            // Cleanup errors are swallowed so the caller still gets false from the original
            // failure.
            try { if (File.Exists(temporaryPdf)) File.Delete(temporaryPdf); } catch { }
            return false;
        }
    }

    /// <summary>
    /// Decodes the whole file as ASCII and checks for three markers the packaging step writes: the
    /// part-3 XMP attribute, this invoice's embedded file name, and the Data relationship. All
    /// three must be present.
    /// </summary>
    private static bool AlreadyPackaged(string path, long invoiceNo)
    {
        var bytes = File.ReadAllBytes(path);
        var text = System.Text.Encoding.ASCII.GetString(bytes);
        return text.Contains("pdfaid:part=\"3\"", StringComparison.Ordinal) && text.Contains($"invoice-{invoiceNo}.xml", StringComparison.Ordinal) && text.Contains("/AFRelationship/Data", StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns the stored XML only when four conditions hold. The invoice's type_op must be 1–4
    /// with non-empty XML, some ad_report row must have a non-blank vat_no, and the largest
    /// default_vat def must be above zero. Otherwise no row comes back, and the method returns
    /// null.
    /// </summary>
    public async Task<string?> LoadZatcaXmlAsync(long invoiceNo, CancellationToken cancellationToken)
    {
        await using var connection = new NpgsqlConnection(_connectionString);
        await connection.OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = """
SELECT f.zatca_xml
  FROM pritezo.fwatir_sale f
 WHERE f.fs_no=@invoice
   AND f.type_op IN(1,2,3,4)
   AND NULLIF(f.zatca_xml,'') IS NOT NULL
   AND EXISTS (SELECT 1 FROM pritezo.ad_report a
                WHERE NULLIF(TRIM(a.vat_no),'') IS NOT NULL)
   AND COALESCE((SELECT MAX(v.def) FROM pritezo.default_vat v),0)>0
""";
        command.Parameters.AddWithValue("invoice", NpgsqlDbType.Bigint, invoiceNo);
        return await command.ExecuteScalarAsync(cancellationToken) as string;
    }

    /// <summary>
    /// Uses the value at index 1 of the EmbeddedFiles Names array, where entries are name/value
    /// pairs. If the tree or that entry is missing, it returns without marking anything.
    /// </summary>
    private static void MarkAssociatedXml(PdfDocument document)
    {
        var catalog = document.Internals.Catalog;
        var names = catalog.Elements.GetDictionary("/Names");
        var embedded = names?.Elements.GetDictionary("/EmbeddedFiles");
        var array = embedded?.Elements.GetArray("/Names");
        if (array is null || array.Elements.Count < 2) return;
        var filespec = (array.Elements[1] as PdfReference)?.Value as PdfDictionary ?? array.Elements[1] as PdfDictionary;
        if (filespec is null) return;
        filespec.Elements.SetName("/AFRelationship", "/Data");
        var associatedFiles = new PdfArray(document);
        // The indirect reference is preferred so /AF points at the same object the name tree
        // holds. The dictionary itself is used only when it has no reference.
        associatedFiles.Elements.Add((PdfItem?)(filespec.Reference ?? (PdfItem)filespec));
        catalog.Elements["/AF"] = associatedFiles;
    }

    private static void AddPdfA3Metadata(PdfDocument document, long invoiceNo, string fileName)
    {
        // One UTC timestamp is used for the create, modify and metadata dates so the three always
        // agree.
        var created = DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);
        var xmp = $"<?xpacket begin=\"\uFEFF\" id=\"W5M0MpCehiHzreSzNTczkc9d\"?>\n" +
            "<x:xmpmeta xmlns:x=\"adobe:ns:meta/\">\n" +
            "  <rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\">\n" +
            "    <rdf:Description rdf:about=\"\" xmlns:pdfaid=\"http://www.aiim.org/pdfa/ns/id/\" pdfaid:part=\"3\" pdfaid:conformance=\"B\"/>\n" +
            "    <rdf:Description rdf:about=\"\" xmlns:dc=\"http://purl.org/dc/elements/1.1/\">\n" +
            $"      <dc:title><rdf:Alt><rdf:li xml:lang=\"x-default\">PRITEZO Invoice {invoiceNo}</rdf:li></rdf:Alt></dc:title>\n" +
            "      <dc:format>application/pdf</dc:format>\n" +
            "    </rdf:Description>\n" +
            $"    <rdf:Description rdf:about=\"\" xmlns:xmp=\"http://ns.adobe.com/xap/1.0/\" xmp:CreateDate=\"{created}\" xmp:ModifyDate=\"{created}\" xmp:MetadataDate=\"{created}\"/>\n" +
            "    <rdf:Description rdf:about=\"\" xmlns:pdf=\"http://ns.adobe.com/pdf/1.3/\" pdf:Producer=\"PRITEZO ERP\"/>\n" +
            $"    <rdf:Description rdf:about=\"\" xmlns:pritezo=\"https://pritezo.example/pdfa3/1.0/\" pritezo:DocumentFileName=\"{fileName}\"/>\n" +
            "  </rdf:RDF>\n" +
            "</x:xmpmeta>\n" +
            "<?xpacket end=\"w\"?>";
        var stream = new PdfDictionary(document);
        stream.Elements.SetName("/Type", "/Metadata");
        stream.Elements.SetName("/Subtype", "/XML");
        stream.CreateStream(new System.Text.UTF8Encoding(false).GetBytes(xmp));
        // Registering the stream as an indirect object gives it the Reference that the catalog's
        // /Metadata entry needs.
        document.Internals.AddObject(stream);
        document.Internals.Catalog.Elements["/Metadata"] = stream.Reference;
    }

    private void AddSrgbOutputIntent(PdfDocument document)
    {
        // Falls back to the Windows system colour directory when no profile path is configured.
        var profilePath = configuration["Reports:SrgbIccProfile"] ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "spool\\drivers\\color\\sRGB Color Space Profile.icm");
        // Without a profile, the output intent is skipped and packaging still reports success.
        if (!File.Exists(profilePath)) return;
        var profile = new PdfDictionary(document);
        // /N 3 declares three colour components, as an RGB ICC profile requires.
        profile.Elements.SetInteger("/N", 3);
        profile.CreateStream(File.ReadAllBytes(profilePath));
        document.Internals.AddObject(profile);
        var intent = new PdfDictionary(document);
        intent.Elements.SetName("/Type", "/OutputIntent");
        intent.Elements.SetName("/S", "/GTS_PDFA1");
        intent.Elements.SetString("/OutputConditionIdentifier", "sRGB IEC61966-2.1");
        intent.Elements.SetString("/Info", "sRGB IEC61966-2.1");
        intent.Elements["/DestOutputProfile"] = profile.Reference;
        document.Internals.AddObject(intent);
        var intents = new PdfArray(document);
        intents.Elements.Add(intent.Reference);
        // Replaces any /OutputIntents array the source PDF already had.
        document.Internals.Catalog.Elements["/OutputIntents"] = intents;
    }
}
