namespace FinTs.Core;

/// <summary>Validated capability report for one FinTS connection.</summary>
public sealed record FinTsPaymentCapabilityReport(
    IReadOnlyList<FinTsAccountPaymentCapabilities> Accounts,
    IReadOnlyList<FinTsTanMethodCapability> TanMethods,
    IReadOnlyList<FinTsCapabilityDiagnostic> Diagnostics);
