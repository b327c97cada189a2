/*
 * Tests parsing a JSON catalog of bank login profiles and resolving the profile for a bank by bank
 * code, BIC prefix, host suffix or institution name term, falling back to a generic profile.
 * Profile and Catalog assemble the JSON as raw interpolated strings. Profiles holds one generic
 * profile plus one profile per match kind, and the tests also rely on profiles keeping their file
 * order.
 */
using FinDS.Core;

namespace IXBAN.Tests.FinDS;

public class FinDsBankLoginProfileCatalogTests
{
    /// <summary>
    /// The match text is spliced in after the four empty lists, so it repeats one key with a filled
    /// list. The other parameters vary exactly the fields that Parse validates.
    /// </summary>
    private static string Profile(string id, string match = "", string customerMode = "notUsed", string customerLabel = "",
        string pinLabel = "PIN", string sourceUrl = "")
        => $$"""
           { "id": "{{id}}", "version": 1, "priority": 0, "displayName": "{{id}}",
             "match": { "bankCodes": [], "bicPrefixes": [], "hostSuffixes": [], "institutionTerms": [] {{match}} },
             "userId": { "label": "Anmeldename", "helpText": null },
             "customerId": { "mode": "{{customerMode}}", "label": "{{customerLabel}}" },
             "pin": { "label": "{{pinLabel}}" }, "sourceUrl": "{{sourceUrl}}", "verifiedAt": "2024-01-01T00:00:00Z" }
           """;

    /// <summary>
    /// Both formatVersion and catalogVersion are checked by Parse: format 2 and a blank catalog
    /// version are refused.
    /// </summary>
    private static string Catalog(int formatVersion = 1, string catalogVersion = "2024.1", params string[] profiles)
        => $$"""{ "formatVersion": {{formatVersion}}, "catalogVersion": "{{catalogVersion}}", "generatedAt": "2024-01-01T00:00:00Z", "profiles": [ {{string.Join(",", profiles)}} ] }""";

    // Later duplicate keys win in System.Text.Json, so each profile overrides one empty list.
    private static readonly string Profiles = Catalog(profiles:
    [
        Profile("generic"),
        Profile("code", ", \"bankCodes\": [\"12030000\"]", "required", "Kundennummer"),
        Profile("bic", ", \"bicPrefixes\": [\"BYLADEM\"]", "optional", "Kundennummer"),
        Profile("host", ", \"hostSuffixes\": [\"fints.example.de\"]", "sameAsUserId"),
        Profile("name", ", \"institutionTerms\": [\"Sparkasse\"]"),
    ]);

    /// <summary>
    /// Each row defeats the rule before it. Row 2 has an unknown code and a lowercase BIC, so BIC
    /// prefixes match case-insensitively. In row 4 the host ends in the suffix text, yet it is not
    /// accepted as a host match, so the name term decides.
    /// </summary>
    [Theory]
    [InlineData("12030000", "BYLADEM1001", "https://banking.fints.example.de/", "Sparkasse Nord", "code")]
    [InlineData("99999999", "byladem1001", "https://banking.fints.example.de/", "Sparkasse Nord", "bic")]
    [InlineData("99999999", "XXXXDEFF", "https://banking.fints.example.de/", "Sparkasse Nord", "host")]
    [InlineData("99999999", "XXXXDEFF", "https://otherfints.example.de/", "Sparkasse Nord", "name")]
    [InlineData("", "", "", "", "generic")]
    public void Resolve_PrefersBankCodeThenBicThenHostThenNameThenGeneric(string bankCode, string bic, string url, string name, string expected)
    {
        // The same catalog text is parsed afresh in each test, and nothing is shared between them.
        var catalog = FinDsBankLoginProfileCatalog.Parse(Profiles);

        Assert.Equal(expected, catalog.Resolve(bankCode, bic, url, name).Id);
    }

    [Fact]
    public void Parse_ReadsCustomerIdModes()
    {
        var catalog = FinDsBankLoginProfileCatalog.Parse(Profiles);

        // The first four profiles are generic, code, bic and host in file order, which carry the
        // modes notUsed, required, optional and sameAsUserId.
        Assert.Equal(
            [FinDsCustomerIdMode.NotUsed, FinDsCustomerIdMode.Required, FinDsCustomerIdMode.Optional, FinDsCustomerIdMode.SameAsUserId],
            catalog.Profiles.Take(4).Select(profile => profile.CustomerId.Mode));
        // Index 1 is the "code" profile, whose label was passed explicitly.
        Assert.Equal("Kundennummer", catalog.Profiles[1].CustomerId.Label);
    }

    [Theory]
    [InlineData("format")]
    [InlineData("catalogVersion")]
    [InlineData("noGeneric")]
    [InlineData("duplicateId")]
    [InlineData("pinLabel")]
    [InlineData("customerIdLabel")]
    [InlineData("sourceUrl")]
    public void Parse_RefusesInvalidCatalogs(string fault)
    {
        // The faults are: an unsupported format version, a blank catalog version, no generic
        // profile, a repeated profile id, an empty PIN label, an optional customer id without a
        // label, and a relative source URL. Each must throw InvalidDataException.
        string json = fault switch
        {
            "format" => Catalog(2, "1", Profile("generic")),
            "catalogVersion" => Catalog(1, " ", Profile("generic")),
            "noGeneric" => Catalog(1, "1", Profile("bank")),
            "duplicateId" => Catalog(1, "1", Profile("generic"), Profile("Bank"), Profile("bank")),
            "pinLabel" => Catalog(1, "1", Profile("generic", pinLabel: "")),
            "customerIdLabel" => Catalog(1, "1", Profile("generic"), Profile("bank", customerMode: "optional")),
            _ => Catalog(1, "1", Profile("generic", sourceUrl: "relativ/pfad")),
        };

        Assert.Throws<InvalidDataException>(() => FinDsBankLoginProfileCatalog.Parse(json));
    }
}
