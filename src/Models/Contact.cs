/*
 * Represents an address-book contact exchanged between the two systems and supplies the
 * phone-based comparisons used to match records. GetMatchKey and HasPhone both pass numbers
 * through NormalizePhone first, so spacing, dashes and a 00 prefix don't prevent a match.
 */
namespace Egw3cxApp.Models;

public class Contact
{
    public string Id { get; set; } = "";
    public string FirstName { get; set; } = "";
    public string LastName { get; set; } = "";
    public string Company { get; set; } = "";
    public string Email { get; set; } = "";
    public string PhoneBusiness { get; set; } = "";
    public string PhoneMobile { get; set; } = "";
    public string PhoneHome { get; set; } = "";
    public string Street { get; set; } = "";
    public string City { get; set; } = "";
    public string PostalCode { get; set; } = "";
    public string Notes { get; set; } = "";
    public string Source { get; set; } = "";
    public DateTime? Modified { get; set; }
    public string? RemoteId { get; set; }

    /// <summary>
    /// Trim removes the joining space when the first or last name is empty.
    /// </summary>
    public string FullName => (FirstName + " " + LastName).Trim();

    public string DisplayInfo =>
        string.IsNullOrEmpty(Company)
            ? FullName
            : $"{FullName} - {Company}";

    /// <summary>
    /// Chiave univoca basata su nome+telefono per matching cross-sistema
    /// </summary>
    public string GetMatchKey()
    {
        // Example: name "A B" with business phone "0039 02 1234" gives "a b|+39021234". The
        // business phone wins over the mobile, the home phone is never used, and the email is used
        // only when neither phone exists. A contact with nothing set yields "".
        var name = FullName.ToLowerInvariant().Trim();
        var phone = NormalizePhone(PhoneBusiness);
        if (string.IsNullOrEmpty(phone))
            phone = NormalizePhone(PhoneMobile);

        var parts = new List<string>();
        if (!string.IsNullOrEmpty(name)) parts.Add(name);
        if (!string.IsNullOrEmpty(phone)) parts.Add(phone);
        else if (!string.IsNullOrEmpty(Email)) parts.Add(Email.ToLowerInvariant());

        return string.Join("|", parts);
    }

    /// <summary>
    /// Vero se il numero lavoro, cellulare o casa coincide con phone, confrontati normalizzati.
    /// </summary>
    public bool HasPhone(string phone)
    {
        var number = NormalizePhone(phone);
        // A number that normalizes to "" returns false, so a blank query never matches blank phone
        // fields.
        return number != "" && new[] { PhoneBusiness, PhoneMobile, PhoneHome }.Any(p => NormalizePhone(p) == number);
    }

    /// <summary>
    /// Normalizza una stringa telefonica: rimuove tutto tranne + e cifre
    /// </summary>
    public static string NormalizePhone(string phone)
    {
        if (string.IsNullOrWhiteSpace(phone)) return "";
        var digits = new string(phone
            .Where(c => char.IsDigit(c) || c == '+')
            .ToArray());
        // Example: "0039 02-123" keeps "003902123", which becomes "+3902123". A plus sign found
        // elsewhere in the string is kept where it is.
        if (digits.StartsWith("00"))
            digits = "+" + digits[2..];
        return digits;
    }
}
