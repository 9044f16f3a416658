using System.Collections.Generic;

namespace Pritezo.LocalPrintAgent;
internal record ReceiptTailoringField(
    string FieldKey,
    string LabelAr,
    string? Section = null,
    int SortOrder = 0,
    string? LabelEn = null);
internal record ReceiptTailoringLine(
    string? ItemName,
    decimal Quantity,
    string? PersonName,
    string? MeasurementUnit,
    Dictionary<string, decimal>? Measurements,
    Dictionary<string, string>? Specifications,
    List<ReceiptTailoringField>? Fields);
