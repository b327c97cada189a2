/*
 * Pairs a date with a time of day, with no time zone.
 */
#nullable enable
namespace FinTs.Protocol;

public sealed record FinTsChallengeValidity(DateOnly Date, TimeOnly Time);
