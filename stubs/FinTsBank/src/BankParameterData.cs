using FinTs.Protocol;

namespace FinTsBank;

/// <summary>
/// Bank parameter data (BPD) and user parameter data (UPD) as the stand-in advertises them. Each
/// entry is a factory taking the response segment number.
/// </summary>
internal static class BankParameterData
{
    public const string SmsTanFunction = "942";
    public const string AppFunction = "946";
    public const string CamtFormat = "urn:iso:std:iso:20022:tech:xsd:camt.052.001.08";
    public const string PainFormat = "urn:iso:std:iso:20022:tech:xsd:pain.001.001.09";
    public const string PainFormatOld = "urn:iso:std:iso:20022:tech:xsd:pain.001.001.03";
    public const string StatusReportFormat = "urn:iso:std:iso:20022:tech:xsd:pain.002.001.10";

    /// <summary>PIN/TAN rules: which business transactions need a TAN.</summary>
    private static readonly (string Code, bool Tan)[] TransactionRules =
    [
        ("HKSAL", false), ("HKCAZ", false), ("HKKAZ", false), ("HKWPD", false), ("HKCCS", true),
        ("HKIPZ", true), ("HKIPS", false), ("HKVPP", false), ("HKVPA", false), ("HKTAN", false), ("HKSPA", false)
    ];

    public static bool IsTanMethod(string securityFunction) => securityFunction is SmsTanFunction or AppFunction;

    public static bool IsDecoupled(string securityFunction) => securityFunction == AppFunction;

    public static IEnumerable<Func<int, FinTsEncodedSegment>> Bank(BankState state)
    {
        var segments = new List<Func<int, FinTsEncodedSegment>>
        {
            number => FinTsPinTanParametersCodec.Encode(new FinTsPinTanParameters(number, 1, 1, 0, 5, 20, 6,
                "Benutzerkennung", "Kunden-ID", TransactionRules.Select(rule => new FinTsPinTanTransactionRule(new SegmentCode(rule.Code), rule.Tan)))),
            number => FinTsTanParametersCodec.Encode(new FinTsTanParameters(number, 6, 1, 1, 0, false, false, FinTsTanOrderHashMode.Unsupported,
            [
                new FinTsTanMethodParameters(6, SmsTanFunction, 2, "mobileTAN", "mobileTAN", "1.0", "SMS-TAN", 6, FinTsTanFormat.Numeric,
                    "TAN aus der SMS", 2048, false, "2", false, FinTsAccountRequirement.Forbidden, FinTsAccountRequirement.Forbidden,
                    false, false, "00", "0", false, 0)
            ])),
            number => FinTsTanParametersCodec.Encode(new FinTsTanParameters(number, 7, 1, 1, 0, false, false, FinTsTanOrderHashMode.Unsupported,
            [
                new FinTsTanMethodParameters(7, AppFunction, 2, "Decoupled", "Decoupled", "1.0", "App-Freigabe", null, null,
                    "Freigabe in der Banking-App", 2048, false, "2", false, FinTsAccountRequirement.Forbidden, FinTsAccountRequirement.Forbidden,
                    false, false, "00", "0", false, 0, new FinTsDecoupledParameters(10, 1, 1, true, true))
            ])),
            number => FinTsBalanceParametersCodec.Encode(new FinTsBalanceParameters(number, 7, 1, 1, 0)),
            number => FinTsMt940StatementParametersCodec.Encode(new FinTsMt940StatementParameters(number, 7, 1, 1, 0, 365, true, false)),
            number => FinTsCamtStatementParametersCodec.Encode(new FinTsCamtStatementParameters(number, 1, 1, 0, 365, true, false, [CamtFormat])),
            number => FinTsPortfolioParametersCodec.Encode(new FinTsPortfolioParameters(number, 6, 1, 1, 0, false, false, false)),
            number => FinTsVopCheckParametersCodec.Encode(new FinTsVopCheckParameters(number, 1, 1, 0, 1, false, "V", false, false,
                StatusReportFormat, [new SegmentCode("HKCCS"), new SegmentCode("HKIPZ")])),
            number => Simple("HIVPAS", number, 1, "1", "1", "0", ["N"]),
            number => Simple("HISPAS", number, 1, "1", "1", "0", ["J", "N", "N", "N", PainFormat, PainFormatOld]),
            number => Simple("HICCSS", number, 1, "1", "1", "0", ["N"]),
            number => Simple("HIIPZS", number, 1, "1", "1", "0", ["N", "1000000,", "EUR", PainFormat, PainFormatOld]),
            number => Simple("HIIPSS", number, 1, "1", "1", "0", ["N"]),
        };
        // HIBPA counts the business transaction parameter segments that follow it.
        var count = segments.Count - 1;
        return segments.Prepend(number => new FinTsSegmentBuilder(new SegmentHeader(new SegmentCode("HIBPA"), number, 3))
            .AddField(FinTsWireValue.Number(state.ParameterVersion))
            .AddField(FinTsWireValue.Text("280"), FinTsWireValue.Text(state.BankCode))
            .AddField(FinTsWireValue.Text(state.Name))
            .AddField(FinTsWireValue.Number(count))
            .AddField(FinTsWireValue.Number(1))
            .AddField(FinTsWireValue.Number(300))
            .Build());
    }

    public static IEnumerable<Func<int, FinTsEncodedSegment>> User(BankState state, BankCustomer customer)
    {
        yield return number => FinTsUserParametersCodec.Encode(new FinTsUserParameters(number, 4, customer.UserId,
            customer.UserParameterVersion, FinTsUserParameterUsage.Conclusive, customer.Name));
        foreach (var account in customer.Accounts)
        {
            string[] codes = account.Kind switch
            {
                "depot" => ["HKWPD"],
                "savings" => ["HKSAL", "HKCAZ", "HKKAZ", "HKCCS", "HKSPA"],
                _ => ["HKSAL", "HKCAZ", "HKKAZ", "HKCCS", "HKIPZ", "HKIPS", "HKVPP", "HKVPA", "HKSPA"]
            };
            yield return number => FinTsAccountInformationCodec.Encode(new FinTsAccountInformation(number, 6,
                new FinTsLegacyAccountIdentifier(account.Number, null, new FinTsBankIdentifier("280", state.BankCode)),
                account.Iban, customer.EffectiveCustomerId, account.AccountType, account.Currency,
                account.HolderName ?? customer.Name, null, account.ProductName, null,
                codes.Select(code => new FinTsAllowedTransaction(new SegmentCode(code), 1))));
        }
    }

    /// <summary>A parameter segment with the usual three counters and one parameter group.</summary>
    private static FinTsEncodedSegment Simple(string code, int number, int version, string maximumOrders, string signatures, string securityClass, string[] parameters) =>
        new FinTsSegmentBuilder(new SegmentHeader(new SegmentCode(code), number, version))
            .AddField(FinTsWireValue.Text(maximumOrders))
            .AddField(FinTsWireValue.Text(signatures))
            .AddField(FinTsWireValue.Text(securityClass))
            .AddField(parameters.Select(FinTsWireValue.Text).ToArray())
            .Build();
}
