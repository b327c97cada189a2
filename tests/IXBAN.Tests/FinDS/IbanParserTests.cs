/*
 * Tests IbanParser against one German country rule, covering normalisation, splitting into check
 * digits, bank identifier and account number, and one error code per kind of bad input.
 */
using FinDS.Core;

namespace IXBAN.Tests.FinDS;

public class IbanParserTests
{
    /// <summary>
    /// Within the BBAN the bank identifier starts at 0 with length 8 and the account number starts
    /// at 8 with length 10, with no branch part. This is why 37040044 and 0532013000 come out.
    /// </summary>
    private static readonly IbanCountryRule Germany = new("de-1", "DE", "Deutschland", 22, "^DE[0-9]{20}$", "^[0-9]{18}$",
        "BLZ", 0, 8, null, null, 8, 10, null, null, "1", new DateOnly(2000, 1, 1), null, "test");

    [Fact]
    public void Parse_SplitsValidGermanIban()
    {
        // Surrounding blanks, inner spaces and lowercase are normalised before any checks.
        var result = IbanParser.Parse(" de89 3704 0044 0532 0130 00 ", Germany);

        Assert.True(result.IsValid);
        Assert.Equal(("DE89370400440532013000", "89", "37040044", "0532013000"),
            (result.Details!.Iban, result.Details.CheckDigits, result.Details.BankIdentifier, result.Details.AccountNumber));
        Assert.Null(result.Details.BranchIdentifier);
    }

    [Theory]
    [InlineData("DE88370400440532013000", IbanErrorCode.InvalidChecksum)]
    [InlineData("DE8937040044053201300A", IbanErrorCode.InvalidStructure)]
    [InlineData("DE893704004405320130", IbanErrorCode.InvalidLength)]
    [InlineData("AT611904300234573201", IbanErrorCode.UnknownCountry)]
    [InlineData("DE89-3704", IbanErrorCode.InvalidCharacters)]
    [InlineData("   ", IbanErrorCode.Missing)]
    public void Parse_RefusesBadIbans(string iban, IbanErrorCode expected)
    {
        var result = IbanParser.Parse(iban, Germany);

        Assert.False(result.IsValid);
        Assert.Equal(expected, result.ErrorCode);
    }
}
