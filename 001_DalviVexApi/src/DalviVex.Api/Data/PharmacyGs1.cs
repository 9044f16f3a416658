/*
 * Parses a pharmacy barcode scan into GTIN, batch, serial number and expiry date. It accepts
 * either the bracketed form such as "(01)…(17)…" or the raw form, where variable-length fields end
 * at a GS (0x1D) character. Only application identifiers 01, 17, 10 and 21 are accepted, each at
 * most once. All four must be present, and the GTIN must pass ValidGtin's check-digit test.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace DalviVex.Api.Data;

public sealed record PharmacyScan(string Gtin, string BatchNo, string SerialNo, DateOnly ExpiryDate);

public static class PharmacyGs1
{
    public static PharmacyScan Parse(string value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > 500) throw new InvalidOperationException("PHARMACY_SCAN_INVALID");
        // Replace removes every occurrence of the "]d2" and "]Q3" symbology prefixes, ignoring
        // case, and not just a leading one.
        var compact = value.Trim().Replace("]d2", "", StringComparison.OrdinalIgnoreCase).Replace("]Q3", "", StringComparison.OrdinalIgnoreCase);
        var fields = new Dictionary<string,string>();
        if (compact.StartsWith("(01)", StringComparison.Ordinal)) {
            var matches=Regex.Matches(compact, @"\((01|17|10|21)\)([^()]*)"); foreach(Match m in matches) if(!fields.TryAdd(m.Groups[1].Value,m.Groups[2].Value)) throw new InvalidOperationException("PHARMACY_SCAN_DUPLICATE_AI");
            // Joining the matches must rebuild the whole input, so any text outside a recognised
            // "(AI)value" group makes the scan invalid. For example, "(99)x" or text before "(01)"
            // fails here rather than raising UNKNOWN_AI.
            if (matches.Count == 0 || string.Concat(matches.Select(x=>x.Value)) != compact) throw new InvalidOperationException("PHARMACY_SCAN_INVALID"); 
        } else {
            for (var offset = 0; offset < compact.Length;) {
                // A GS is skipped wherever it appears. Each field starts with a two-character
                // identifier, and a lone trailing character is rejected.
                if (compact[offset]=='\u001D'){offset++;continue;} if(offset+2>compact.Length) throw new InvalidOperationException("PHARMACY_SCAN_INVALID"); var ai=compact[offset..(offset+2)]; offset+=2;
                // 01 and 17 are fixed-length, taking 14 and 6 characters, so they need no
                // separator. The -1 marks 10 and 21 as running to the next GS or to the end of the
                // input.
                var length=ai switch {"01"=>14,"17"=>6,"10"or"21"=>-1,_=>throw new InvalidOperationException("PHARMACY_SCAN_UNKNOWN_AI")};
                string token; if(length>0){if(offset+length>compact.Length)throw new InvalidOperationException("PHARMACY_SCAN_INVALID"); token=compact[offset..(offset+length)];offset+=length;} else {var end=compact.IndexOf('\u001D',offset);if(end<0)end=compact.Length;token=compact[offset..end];offset=end;} if(!fields.TryAdd(ai,token))throw new InvalidOperationException("PHARMACY_SCAN_DUPLICATE_AI");
            }
        }
        // Only the raw form forces the expiry to 6 characters, so a bracketed value of any other
        // length is caught here.
        if (!fields.TryGetValue("01",out var gtin)||!ValidGtin(gtin)||!fields.TryGetValue("17",out var raw)||raw.Length!=6||!fields.TryGetValue("10",out var batch)||batch.Length is < 1 or > 100||!fields.TryGetValue("21",out var serial)||serial.Length is < 1 or > 100) throw new InvalidOperationException("PHARMACY_SCAN_FIELDS_INVALID");
        if(!raw.All(char.IsAsciiDigit)) throw new InvalidOperationException("PHARMACY_SCAN_EXPIRY_INVALID");
        // The expiry is YYMMDD and always maps into 2000–2099: "251231" becomes 2025-12-31.
        var year=2000+int.Parse(raw[..2],CultureInfo.InvariantCulture); var month=int.Parse(raw.Substring(2,2),CultureInfo.InvariantCulture); var day=int.Parse(raw.Substring(4,2),CultureInfo.InvariantCulture);
        // A day of 00 means the last day of the month, so "240200" becomes 2024-02-29. Impossible
        // dates such as "250431" raise from DateOnly and are reported as EXPIRY_INVALID.
        if(month is<1 or>12)throw new InvalidOperationException("PHARMACY_SCAN_EXPIRY_INVALID");if(day==0)day=DateTime.DaysInMonth(year,month);try{return new(gtin,batch,serial,new DateOnly(year,month,day));}catch(ArgumentOutOfRangeException){throw new InvalidOperationException("PHARMACY_SCAN_EXPIRY_INVALID");}
    }

    public static bool ValidGtin(string? gtin) {
        if (gtin is null || gtin.Length != 14 || gtin.Any(c => c < '0' || c > '9')) return false;
        var sum = 0;
        // Weights alternate 3,1 from the first digit. For "00000000000017", only index 12 is
        // non-zero (1×3), so sum=3 and (10−3)%10=7, which matches the last digit.
        for (var index = 0; index < 13; index++) sum += (gtin[index] - '0') * (index % 2 == 0 ? 3 : 1);
        return (10 - sum % 10) % 10 == gtin[13] - '0';
    }
}
