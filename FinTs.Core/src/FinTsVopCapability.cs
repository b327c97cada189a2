namespace FinTs.Core;

/// <summary>Capability of the Verification of Payee service for a specific bank and account.</summary>
public sealed record FinTsVopCapability(
    bool IsApplicable,
    bool SupportsAuthorizationAfterMismatch,
    bool SupportsOptOut,
    IReadOnlyList<string> PaymentStatusReportFormats,
    IReadOnlyList<FinTsCapabilityEvidence> Evidence)
{
    /// <summary>
    /// Set apart from the positional parameters, so it defaults when an object initializer leaves
    /// it out.
    /// </summary>
    public FinTs.Protocol.FinTsVopCheckParameters CheckParameters { get; init; }
}
