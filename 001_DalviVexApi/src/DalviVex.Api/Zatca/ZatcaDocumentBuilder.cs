/*
 * Turns a ZatcaInvoiceSnapshot into a UBL 2.1 invoice XML string, a Base64 SHA-256 hash of that
 * exact string, and a Base64 TLV QR payload, all returned together as a ZatcaGeneratedDocument.
 * Build assembles the whole element tree in one expression, using small static helpers for
 * namespaced elements, amount formatting, tax categories and parties. Party identifiers pass
 * through digit normalization that maps Arabic-Indic digits to ASCII. The hash is computed after
 * serialization and then fed into BuildQr, so the QR always reflects the XML produced in the same
 * call. The class holds no instance state.
 */
using System.Globalization;
using System.Text;
using System.Security.Cryptography;
using System.Xml.Linq;

namespace DalviVex.Api.Zatca;

/// <summary>
/// Stateless, so one instance can be reused for any number of invoices.
/// </summary>
public sealed class ZatcaDocumentBuilder
{
    /// <summary>
    /// Every element is created under one of these four UBL namespaces, and the root declares
    /// prefixes for the last three.
    /// </summary>
    private static readonly XNamespace Inv = "urn:oasis:names:specification:ubl:schema:xsd:Invoice-2";
    private static readonly XNamespace Ext = "urn:oasis:names:specification:ubl:schema:xsd:CommonExtensionComponents-2";
    private static readonly XNamespace Cac = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
    private static readonly XNamespace Cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";

    /// <summary>
    /// Returns the serialized XML, its hash and the QR payload; the QR depends on the hash, so they
    /// must be produced in this order.
    /// </summary>
    public ZatcaGeneratedDocument Build(ZatcaInvoiceSnapshot invoice)
    {
        // Only TypeOp values 3 and 4 are treated as credit notes; every other value yields code
        // 388.
        var isCreditNote = invoice.TypeOp == 3 || invoice.TypeOp == 4;
        var typeCode = isCreditNote ? "381" : "388";
        // Lines sharing category, percent and both exemption fields form one TaxSubtotal, summing
        // unrounded LineNet and TaxAmount before N rounds them; for example, two 15% lines of
        // 10.004 net give one taxable amount of 20.008, written as 20.01.
        var lineGroups = invoice.Lines.GroupBy(x => new { x.TaxCategory, x.TaxPercent, x.TaxExemptionReasonCode, x.TaxExemptionReason })
            .Select(g => new
            {
                g.Key,
                Taxable = g.Sum(x => x.LineNet),
                Tax = g.Sum(x => x.TaxAmount)
            }).ToArray();

        // Null children such as the optional BillingReference, Delivery and discount
        // AllowanceCharge are dropped by XElement. A credit note references OriginalInvoiceNo, or
        // its own InvoiceNo when that is null. Without a PreviousInvoiceHash, the PIH falls back
        // to the hash of a fixed seed string. The buyer address and Delivery appear only when
        // BuyerVat is non-blank. Two TaxTotal blocks carry the same invoice TaxAmount, and only
        // the second lists subtotals.
        var root = new XElement(Inv + "Invoice",
            new XAttribute(XNamespace.Xmlns + "cac", Cac),
            new XAttribute(XNamespace.Xmlns + "cbc", Cbc),
            new XAttribute(XNamespace.Xmlns + "ext", Ext),
            E("ProfileID", "reporting:1.0"),
            E("ID", invoice.InvoiceReference), E("UUID", invoice.Uuid.ToString()),
            E("IssueDate", invoice.IssueAt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
            E("IssueTime", invoice.IssueAt.ToString("HH:mm:ss", CultureInfo.InvariantCulture)),
            E("InvoiceTypeCode", typeCode, new XAttribute("name", string.IsNullOrWhiteSpace(invoice.BuyerVat) ? "0200000" : "0100000")),
            E("DocumentCurrencyCode", "SAR"), E("TaxCurrencyCode", "SAR"),
            isCreditNote ? new XElement(Cac + "BillingReference", new XElement(Cac + "InvoiceDocumentReference", E("ID", (invoice.OriginalInvoiceNo ?? invoice.InvoiceNo).ToString(CultureInfo.InvariantCulture)))) : null,
            new XElement(Cac + "AdditionalDocumentReference", E("ID", "ICV"), E("UUID", invoice.InvoiceNo.ToString(CultureInfo.InvariantCulture))),
            new XElement(Cac + "AdditionalDocumentReference", E("ID", "PIH"), new XElement(Cac + "Attachment", E("EmbeddedDocumentBinaryObject", invoice.PreviousInvoiceHash ?? Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes("PRITEZO-ZATCA-GENESIS"))), new XAttribute("mimeCode", "text/plain")))),
            Party("AccountingSupplierParty", invoice.SellerName, invoice.SellerVat, invoice.SellerCommercialRegistration, invoice.SellerStreet, invoice.SellerCity, invoice.SellerDistrict, invoice.SellerPostalCode, invoice.SellerBuilding),
            Party("AccountingCustomerParty", invoice.BuyerName, invoice.BuyerVat, "", invoice.BuyerStreet, invoice.BuyerCity, invoice.BuyerDistrict, invoice.BuyerPostalCode, invoice.BuyerBuilding, !string.IsNullOrWhiteSpace(invoice.BuyerVat)),
            !string.IsNullOrWhiteSpace(invoice.BuyerVat) ? new XElement(Cac + "Delivery", E("ActualDeliveryDate", invoice.IssueAt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))) : null,
            new XElement(Cac + "PaymentMeans", E("PaymentMeansCode", "30"), isCreditNote ? E("InstructionNote", "مرتجع مبيعات مرتبط بالفاتورة الأصلية") : null),
            new XElement(Cac + "TaxTotal", E("TaxAmount", N(invoice.TaxAmount), Currency())),
            new XElement(Cac + "TaxTotal", E("TaxAmount", N(invoice.TaxAmount), Currency()), lineGroups.Select(g => new XElement(Cac + "TaxSubtotal", E("TaxableAmount", N(g.Taxable), Currency()), E("TaxAmount", N(g.Tax), Currency()), TaxCategory(g.Key.TaxCategory, g.Key.TaxPercent, g.Key.TaxExemptionReasonCode, g.Key.TaxExemptionReason)))),
            new XElement(Cac + "LegalMonetaryTotal", E("LineExtensionAmount", N(invoice.NetAmount), Currency()), E("TaxExclusiveAmount", N(invoice.NetAmount), Currency()), E("TaxInclusiveAmount", N(invoice.GrossAmount), Currency()), E("PayableAmount", N(invoice.GrossAmount), Currency())),
            invoice.Lines.Select(x => new XElement(Cac + "InvoiceLine",
                E("ID", x.LineNo.ToString(CultureInfo.InvariantCulture)),
                E("InvoicedQuantity", N(x.Quantity), new XAttribute("unitCode", "PCE")),
                E("LineExtensionAmount", N(x.LineNet), Currency()),
                x.Discount > 0 ? new XElement(Cac + "AllowanceCharge", E("ChargeIndicator", "false"), E("AllowanceChargeReasonCode", "95"), E("AllowanceChargeReason", "Discount"), E("Amount", N(x.Discount), Currency())) : null,
                new XElement(Cac + "TaxTotal", E("TaxAmount", N(x.TaxAmount), Currency()), E("RoundingAmount", N(x.LineGross), Currency())),
                new XElement(Cac + "Item", E("Name", x.Name), ClassifiedTaxCategory(x)),
                new XElement(Cac + "Price", E("PriceAmount", P(x.UnitPriceBeforeTax), Currency()))
            )));

        // Formatting is disabled so the hashed text matches the returned text byte for byte; any
        // later reformatting would no longer match the hash.
        var xml = new XDocument(new XDeclaration("1.0", "UTF-8", null), root).ToString(SaveOptions.DisableFormatting);
        // UTF-8 bytes of the full XML string are hashed, and the hash is Base64 encoded.
        var hash = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(xml)));
        var qr = BuildQr(invoice, hash);
        return new ZatcaGeneratedDocument(xml, hash, qr);
    }

    /// <summary>
    /// Attributes and the value are merged into one content array, so a single call can create an
    /// element with both attributes and text.
    /// </summary>
    private static XElement E(string name, object value, params object[] attributes) => new(Cbc + name, [.. attributes, value]);
    private static XAttribute Currency() => new("currencyID", "SAR");
    /// <summary>
    /// Rounds to two places away from zero and always prints two decimals, so 2.345 gives "2.35",
    /// -2.345 gives "-2.35", and 5 gives "5.00".
    /// </summary>
    private static string N(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero).ToString("0.00", CultureInfo.InvariantCulture);
    /// <summary>
    /// Unit prices keep up to six decimals and drop trailing zeros, so 10.5 gives "10.5" and 3
    /// gives "3".
    /// </summary>
    private static string P(decimal value) => Math.Round(value, 6, MidpointRounding.AwayFromZero).ToString("0.######", CultureInfo.InvariantCulture);
    /// <summary>
    /// Exemption elements are written only when their values are non-blank, which keeps the element
    /// free of empty tags.
    /// </summary>
    private static XElement TaxCategory(string category, decimal percent, string? reasonCode, string? reason) => new(Cac + "TaxCategory",
        E("ID", category), E("Percent", N(percent)),
        string.IsNullOrWhiteSpace(reasonCode) ? null : E("TaxExemptionReasonCode", reasonCode),
        string.IsNullOrWhiteSpace(reason) ? null : E("TaxExemptionReason", reason),
        new XElement(Cac + "TaxScheme", E("ID", "VAT")));
    /// <summary>
    /// Mirrors TaxCategory for a single line, producing the item-level counterpart of the grouped
    /// subtotal category.
    /// </summary>
    private static XElement ClassifiedTaxCategory(ZatcaInvoiceLine line) => new(Cac + "ClassifiedTaxCategory",
        E("ID", line.TaxCategory), E("Percent", N(line.TaxPercent)),
        string.IsNullOrWhiteSpace(line.TaxExemptionReasonCode) ? null : E("TaxExemptionReasonCode", line.TaxExemptionReasonCode),
        string.IsNullOrWhiteSpace(line.TaxExemptionReason) ? null : E("TaxExemptionReason", line.TaxExemptionReason),
        new XElement(Cac + "TaxScheme", E("ID", "VAT")));
    /// <summary>
    /// Optional parts are omitted when their cleaned values are empty; the registration name is
    /// always written, even when blank.
    /// </summary>
    private static XElement Party(string role, string name, string vat, string registration, string street, string city, string district, string postal, string building, bool includeAddress = true)
    {
        // The registration keeps ASCII letters and digits only, while building, postal code and
        // VAT keep digits only.
        var cleanRegistration = AlphaNumeric(registration);
        var cleanBuilding = Digits(building);
        var cleanPostal = Digits(postal);
        var cleanVat = Digits(vat);
        return new XElement(Cac + role,
            new XElement(Cac + "Party",
                string.IsNullOrWhiteSpace(cleanRegistration) ? null : new XElement(Cac + "PartyIdentification", E("ID", cleanRegistration, new XAttribute("schemeID", "CRN"))),
                includeAddress ? new XElement(Cac + "PostalAddress", E("StreetName", street), E("BuildingNumber", cleanBuilding), E("CitySubdivisionName", district), E("CityName", city), E("PostalZone", cleanPostal), new XElement(Cac + "Country", E("IdentificationCode", "SA"))) : null,
                string.IsNullOrWhiteSpace(cleanVat) ? null : new XElement(Cac + "PartyTaxScheme", E("CompanyID", cleanVat), new XElement(Cac + "TaxScheme", E("ID", "VAT"))),
                new XElement(Cac + "PartyLegalEntity", E("RegistrationName", name))));
    }
    private static string AlphaNumeric(string value)
    {
        // Normalizing first lets Arabic-Indic digits survive the ASCII filter below.
        var normalized = NormalizeDigits(value);
        return new string(normalized.Where(char.IsAsciiLetterOrDigit).ToArray());
    }

    private static string Digits(string value)
    {
        var normalized = NormalizeDigits(value);
        // Strips separators and spaces, so "12-34" becomes "1234"; null input yields an empty
        // string.
        return new string(normalized.Where(char.IsAsciiDigit).ToArray());
    }

    private static string NormalizeDigits(string value)
    {
        // Null or empty input returns an empty string, so callers never receive null.
        if (string.IsNullOrEmpty(value)) return string.Empty;

        var chars = value.ToCharArray();
        for (var i = 0; i < chars.Length; i++)
        {
            chars[i] = chars[i] switch
            {
                >= '\u0660' and <= '\u0669' => (char)('0' + chars[i] - '\u0660'),
                >= '\u06F0' and <= '\u06F9' => (char)('0' + chars[i] - '\u06F0'),
                _ => chars[i]
            };
        }
        // Trimming here only removes edge whitespace, and the callers' filters drop any inner
        // whitespace.
        return new string(chars).Trim();
    }

    /// <summary>
    /// The payload holds six fields in fixed tag order: seller name, seller VAT, UTC timestamp,
    /// gross amount, tax amount and the XML hash.
    /// </summary>
    private static string BuildQr(ZatcaInvoiceSnapshot x, string hash)
    {
        using var ms = new MemoryStream();
        WriteTlv(ms, 1, x.SellerName); WriteTlv(ms, 2, x.SellerVat);
        // A local or unspecified IssueAt is converted to UTC first, so the QR timestamp can differ
        // from the XML IssueDate and IssueTime, which use the value unconverted.
        WriteTlv(ms, 3, x.IssueAt.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture));
        // Amounts use the same rounding as the XML, so the QR totals match the document.
        WriteTlv(ms, 4, N(x.GrossAmount)); WriteTlv(ms, 5, N(x.TaxAmount)); WriteTlv(ms, 6, hash);
        return Convert.ToBase64String(ms.ToArray());
    }
    private static void WriteTlv(Stream stream, byte tag, string value)
    {
        // A null value is encoded as a zero-length field rather than being skipped.
        var bytes = Encoding.UTF8.GetBytes(value ?? "");
        // Each length is stored in one byte, so a field whose UTF-8 encoding exceeds 255 bytes
        // aborts the whole build.
        if (bytes.Length > 255) throw new InvalidOperationException($"ZATCA_QR_FIELD_TOO_LONG:{tag}");
        // For example, seller name "ABC" is written as the bytes 01 03 41 42 43.
        stream.WriteByte(tag); stream.WriteByte((byte)bytes.Length); stream.Write(bytes);
    }
}
