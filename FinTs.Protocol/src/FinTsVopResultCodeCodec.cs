namespace FinTs.Protocol;

/// <summary>
/// Maps the ISO 20022 VoP result codes (RCVC, RVMC, RVNM, RVNA, PDNG) to FinTsVopResultCode.
/// </summary>
public static class FinTsVopResultCodeCodec
{
    public static string Encode(FinTsVopResultCode value) => value switch
    {
        FinTsVopResultCode.Match => "RCVC",
        FinTsVopResultCode.CloseMatch => "RVMC",
        FinTsVopResultCode.NoMatch => "RVNM",
        FinTsVopResultCode.NotApplicable => "RVNA",
        FinTsVopResultCode.Pending => "PDNG",
        _ => throw new ArgumentOutOfRangeException(nameof(value))
    };

    /// <summary>The comparison is ordinal, so only the upper-case codes are recognised.</summary>
    public static bool TryDecode(string? value, out FinTsVopResultCode code)
    {
        switch (value)
        {
            case "RCVC": code = FinTsVopResultCode.Match; return true;
            case "RVMC": code = FinTsVopResultCode.CloseMatch; return true;
            case "RVNM": code = FinTsVopResultCode.NoMatch; return true;
            case "RVNA": code = FinTsVopResultCode.NotApplicable; return true;
            case "PDNG": code = FinTsVopResultCode.Pending; return true;
            default: code = default; return false;
        }
    }
}
