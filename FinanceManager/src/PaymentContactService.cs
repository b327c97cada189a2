/*
 * Holds a stored payment contact with an optional postal address and builds single-line display
 * text for both, leaving out blank address parts.
 */
using Microsoft.Data.Sqlite;

namespace Finance.Manager;

public sealed record StoredPaymentContact(
    long Id,
    string Name,
    string Iban,
    string InstitutionName,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    ContactAddress? Address = null)
{
    public string DisplayName => $"{Name} · {Iban}";
    public string DisplayAddress => Address?.DisplayText ?? string.Empty;
}

public sealed record ContactAddress(
    string StreetAddress,
    string PostalCode,
    string City,
    string Country)
{
    /// <summary>
    /// Postal code and city form one space-joined part, and blank parts are dropped, so an address
    /// with only a city and a country shows as "Lyon, France".
    /// </summary>
    public string DisplayText => string.Join(", ", new[]
    {
        StreetAddress,
        string.Join(" ", new[] { PostalCode, City }.Where(HasText)),
        Country
    }.Where(HasText));

    private static bool HasText(string? value) => !string.IsNullOrWhiteSpace(value);
}
