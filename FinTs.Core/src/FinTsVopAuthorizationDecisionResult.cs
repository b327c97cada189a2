namespace FinTs.Core;

/// <summary>
/// Outcome of binding a user decision; Decision is set only when Status is Bound.
/// </summary>
public sealed record FinTsVopAuthorizationDecisionResult(
    FinTsVopAuthorizationDecisionStatus Status,
    FinTsVopAuthorizationDecision? Decision,
    string Reason);
