/*
 * Holds the customer's pairing input. Validate returns a Hebrew message for the first bad field,
 * or null when all fields pass, and NormalizedPhone gives the phone in local form.
 */
using System.Net.Http.Json;
using System.Text.RegularExpressions;

namespace NorroBex.CustomerSetup;

/// <summary>Customer credentials used to pair a standard Agent from the embedded offline component package.</summary>
public sealed record SetupRequest(string Phone, string Pin, string ReplacementTicket, bool UnattendedFor24Hours, bool AllowRepairs, string Name = "")
{
    public static string? Validate(SetupRequest request)
    {
        if (request.Name.Length > 100 || request.Name.Any(char.IsControl))
        {
            return "יש להזין שם באורך של עד 100 תווים, בשורה אחת.";
        }
        string digits = new(request.Phone.Where(char.IsAsciiDigit).ToArray());
        // Removes the country prefix: "+972-50-123-4567" keeps only its digits, 972501234567, and
        // then becomes 0501234567.
        if (digits.StartsWith("972")) digits = "0" + digits[3..];
        // Accepts a leading 0 followed by 9 digits starting with 5 or 7, or by 8 digits starting
        // with 2 through 9.
        if (!Regex.IsMatch(digits, @"^0(5\d{8}|[2-9]\d{7}|7\d{8})$"))
        {
            return "יש להזין מספר טלפון ישראלי תקין.";
        }
        if (request.Pin.Length != 6 || !request.Pin.All(char.IsAsciiDigit))
        {
            return "יש להזין קוד אישי בן 6 ספרות.";
        }
        return null;
    }

    /// <summary>
    /// Applies the same prefix rewrite as Validate but does no validation, so Validate should run
    /// first.
    /// </summary>
    public string NormalizedPhone
    {
        get
        {
            string digits = new(Phone.Where(char.IsAsciiDigit).ToArray());
            return digits.StartsWith("972") ? "0" + digits[3..] : digits;
        }
    }
}
