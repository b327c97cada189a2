namespace FinTs.Protocol;

/// <summary>Whether a request segment requires a TAN.</summary>
public sealed record FinTsPinTanTransactionRule(
    SegmentCode RequestCode,
    bool RequiresTan);
