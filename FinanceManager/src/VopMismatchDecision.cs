/*
 * Pairs an action value with an optional name that defaults to null.
 */
namespace Finance.Manager;

public sealed record VopMismatchDecision(VopMismatchAction Action, string? SuggestedName = null);
