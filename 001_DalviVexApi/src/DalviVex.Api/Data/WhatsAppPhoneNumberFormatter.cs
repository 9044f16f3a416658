/*
 * Turns free-form phone text into international digit strings for WhatsApp sending, borrowing the
 * sender's dial prefix when a recipient looks local.
 */
namespace DalviVex.Api.Data;

internal static class WhatsAppPhoneNumberFormatter
{
    internal static string NormalizeRecipient(string recipient, string? senderMsisdn = null)
    {
        var digits = Digits(recipient ?? string.Empty);
        if (string.IsNullOrWhiteSpace(digits)) return string.Empty;
        var senderDigits = Digits(senderMsisdn ?? string.Empty);
        // A sender with more than nine digits and no leading 0 counts as international, and
        // everything before its last nine digits becomes the prefix; otherwise 966 is used. E.g.
        // sender 971501234567 gives 971, so 0501234567 becomes 971501234567.
        var dial = senderDigits.Length > 9 && !IsLocal(senderDigits) ? senderDigits[..^9] : "966";
        var international = ToInternational(digits, dial);
        // Anything outside 10 to 15 digits is rejected as empty.
        return international.Length is >= 10 and <= 15 ? international : string.Empty;
    }

    internal static (string From, string To) BuildGatewayNumbers(string senderMsisdn, string recipient)
    {
        var sender = Digits(senderMsisdn);
        var digits = Digits(recipient);
        var dial = sender.Length > 9 && !IsLocal(sender) ? sender[..^9] : "966";
        var international = ToInternational(sender, dial);
        // Only To gets a leading plus; an unusable recipient leaves To as "+" alone.
        var normalized = NormalizeRecipient(digits, sender);
        return (international, "+" + normalized);
    }

    private static string Digits(string value)
    {
        var buffer = new System.Text.StringBuilder(value.Length);
        foreach (var ch in value)
            if (char.IsDigit(ch)) { var n = char.GetNumericValue(ch); if (n is >= 0 and <= 9) buffer.Append((char)('0' + (int)n)); }
        var result = buffer.ToString();
        // A leading 00 international prefix is dropped.
        return result.StartsWith("00", StringComparison.Ordinal) ? result[2..] : result;
    }

    private static bool IsLocal(string digits) => digits.StartsWith('0') || digits.Length <= 9;

    private static string ToInternational(string digits, string dial)
        => string.IsNullOrWhiteSpace(digits) ? string.Empty : IsLocal(digits) ? dial + digits.TrimStart('0') : digits;
}
