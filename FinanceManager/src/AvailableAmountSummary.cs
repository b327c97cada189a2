namespace Finance.Manager;

/// <summary>
/// Gemeldeter verfügbarer Betrag (im UI „Verfügbar“) als unveränderliche Anzeige-Projektion.
/// </summary>
public sealed record AvailableAmountSummary(decimal Amount, string Currency, bool IsBankReported)
{
    /// <summary>
    /// Trim removes the trailing space left by an empty Currency.
    /// </summary>
    public string Display => $"Verfügbar: {Amount:N2} {Currency}".Trim();
}
