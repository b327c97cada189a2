namespace FinTs.Protocol;

/// <summary>The structured single VoP result of HIVPP: payee IBAN, result code and the name the
/// payee bank reports when it differs.</summary>
public sealed record FinTsVopSingleResult(
    string Iban,
    FinTsVopResultCode ResultCode,
    string? DifferentName = null);
