/*
 * Summarizes one repeated bank feedback pattern and sorts it into a state: recovered, recurring,
 * or a possible incident.
 */
namespace Finance.Manager;

public sealed record BankFeedbackPatternSummary(
    string BankCode,
    string InstitutionName,
    string Operation,
    string Code,
    string NormalizedText,
    int OccurrenceCount,
    DateTimeOffset FirstSeen,
    DateTimeOffset LastSeen,
    int SuccessfulRunsAfterPattern);

public static class BankFeedbackIncidentDetector
{
    public static BankFeedbackPatternState Evaluate(
        BankFeedbackPatternSummary pattern,
        DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(pattern);
        // Any successful run after the pattern wins over every other check, so even a fresh burst
        // of code 9311 reports Recovered.
        if (pattern.SuccessfulRunsAfterPattern > 0)
            return BankFeedbackPatternState.Recovered;
        bool recognizedBankInternalFault = pattern.Code == "9311";
        // All three must hold. Example: 3 occurrences spanning 90 minutes, last seen 30 minutes
        // ago, gives a burst. A fourth hit 70 minutes after the last does not.
        bool openedInRecentBurst = pattern.OccurrenceCount >= 3
            && pattern.LastSeen - pattern.FirstSeen <= TimeSpan.FromHours(2)
            && now - pattern.LastSeen <= TimeSpan.FromHours(1);
        return recognizedBankInternalFault && openedInRecentBurst
            ? BankFeedbackPatternState.PossibleIncident
            : BankFeedbackPatternState.Recurring;
    }
}
