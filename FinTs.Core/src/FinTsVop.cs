using FinTs.Protocol;

namespace FinTs.Core;

/// <summary>
/// Normalisiertes Ergebnis der lokalen Interpretation einer HIVPP-Antwort. Enthält die Antwort
/// keine endgültige VoP-ID, aber eine Polling-ID, verlangt sie weiteres Polling.
/// </summary>
/// <param name="State">Der nur auf diese Antwortinterpretation bezogene Bearbeitungszustand.</param>
/// <param name="OverallResultCode">
/// Das einheitliche Ergebnis für Einzel- und Stapelantworten. Ohne Einzelergebnisse wird der
/// gemeldete Gruppencode übernommen; fehlt auch dieser, bleibt es <see langword="null" />.
/// </param>
/// <param name="SingleResult">Das strukturierte Einzelergebnis, sofern vorhanden.</param>
/// <param name="StatusReport">Der enthaltene und geparste Statusreport, sofern vorhanden.</param>
/// <param name="VopId">Die rückgemeldete verbindliche VoP-ID, sofern vorhanden.</param>
/// <param name="VopIdValidUntil">Das Gültigkeitsende der VoP-ID, sofern vorhanden.</param>
/// <param name="PollingId">Die rückgemeldete Polling-ID, sofern vorhanden.</param>
/// <param name="RetryAfterSeconds">Die gemeldete Retry-Wartezeit in Sekunden, sofern vorhanden.</param>
/// <param name="ReferencedSegmentNumber">Die referenzierte Segmentnummer, sofern vorhanden.</param>
/// <param name="InformationText">Der knappe Informationstext, sofern vorhanden.</param>
/// <param name="Reason">Eine knappe, nicht geheime Begründung.</param>
public sealed record FinTsVopResponseEvaluation(
    FinTsVopResponseState State,
    FinTsVopResultCode? OverallResultCode,
    FinTsVopSingleResult? SingleResult,
    FinTsVopStatusReport? StatusReport,
    ReadOnlyMemory<byte>? VopId,
    FinTsVopTimestamp? VopIdValidUntil,
    ReadOnlyMemory<byte>? PollingId,
    int? RetryAfterSeconds,
    int? ReferencedSegmentNumber,
    string? InformationText,
    string Reason)
{
    /// <summary>Gibt an, dass zuerst mit der Polling-ID abgefragt werden muss.</summary>
    public bool RequiresPolling => State is FinTsVopResponseState.PollingRequired;

    /// <summary>
    /// Gibt an, dass der Benutzer das Ergebnis ausdrücklich sehen oder entscheiden muss.
    /// </summary>
    public bool RequiresUserDecision =>
        State is FinTsVopResponseState.UserDecisionRequired or FinTsVopResponseState.NotApplicable or FinTsVopResponseState.NoResult;
}

/// <summary>Wertet strukturierte VoP-Antworten aus.</summary>
public static class FinTsVopResponseEvaluator
{
    /// <summary>Bewertet die HIVPP-Antwort und ihren enthaltenen Payment Status Report.</summary>
    /// <param name="response">Der eingehende HIVPP-Abschnitt.</param>
    /// <returns>Die eindeutig aus der Antwort abgeleitete VoP-Information.</returns>
    public static FinTsVopResponseEvaluation Evaluate(FinTsVopCheckResponse response)
    {
        ArgumentNullException.ThrowIfNull(response);

        FinTsVopStatusReport? report = null;
        if (response.PaymentStatusReport is not null)
        {
            // Only parse errors of these two types become InvalidResponse; any other exception
            // propagates to the caller.
            try
            {
                report = FinTsVopStatusReportParser.Parse(response);
            }
            catch (Exception ex) when (ex is InvalidDataException or NotSupportedException)
            {
                // The overall code and report are left null here because nothing from an
                // unparseable report may be interpreted.
                return Create(response, FinTsVopResponseState.InvalidResponse, null, null, $"Der Payment Status Report ist ungültig: {ex.Message}");
            }
        }

        // Codes are collected before the VoP-ID check, so a polling response still exposes any
        // partial overall result.
        var itemCodes = CollectResultCodes(response.SingleResult, report);
        var overallCode = DetermineOverallCode(itemCodes, report?.GroupResultCode);

        // The polling decision applies only when no VoP-ID is present. A response that carries a
        // VoP-ID is treated as final even if it also carries a polling ID.
        if (response.VopId is null)
        {
            return response.PollingId is not null
                ? Create(response, FinTsVopResponseState.PollingRequired, overallCode, report, response.RetryAfterSeconds is { } retryAfter
                    ? $"Das VoP-Ergebnis ist noch nicht vollständig. Die Bank erlaubt die nächste Abfrage nach {retryAfter} Sekunde(n)."
                    : "Das VoP-Ergebnis ist noch nicht vollständig und muss mit der Polling-ID erneut abgefragt werden.")
                : Create(response, FinTsVopResponseState.InvalidResponse, overallCode, report, "HIVPP enthält weder eine endgültige VoP-ID noch eine Polling-ID.");
        }

        // Only reached with a VoP-ID present; the item count lets the state separate a missing
        // result from a real one.
        var state = DetermineFinalState(overallCode, itemCodes.Length);
        return Create(response, state, overallCode, report, DescribeFinalState(state));
    }

    /// <summary>
    /// A structured single result takes precedence, and the report items are then ignored entirely.
    /// With neither present the array is empty.
    /// </summary>
    private static FinTsVopResultCode[] CollectResultCodes(FinTsVopSingleResult? singleResult, FinTsVopStatusReport? report) =>
        singleResult is not null
            ? [singleResult.ResultCode]
            : report?.Items.Select(static item => item.ResultCode).ToArray() ?? [];

    /// <summary>
    /// Combines item codes by severity: any mismatch wins, then close match, then not reported by
    /// the receiving provider, then service not available. Only when none of these appear does the
    /// result become a match. For example, [Match, CloseMatch, Match] gives CloseMatch.
    /// </summary>
    private static FinTsVopResultCode? DetermineOverallCode(FinTsVopResultCode[] itemCodes, FinTsVopResultCode? reportedGroupCode)
    {
        // Without items the reported group code is passed through unchanged, which may be null.
        if (itemCodes.Length == 0)
        {
            return reportedGroupCode;
        }

        if (itemCodes.Any(static code => code is FinTsVopResultCode.NoMatch))
        {
            return FinTsVopResultCode.NoMatch;
        }

        if (itemCodes.Any(static code => code is FinTsVopResultCode.CloseMatch))
        {
            return FinTsVopResultCode.CloseMatch;
        }

        if (itemCodes.Any(static code => code is FinTsVopResultCode.NotApplicable))
        {
            return FinTsVopResultCode.NotApplicable;
        }

        return itemCodes.Any(static code => code is FinTsVopResultCode.Pending)
            ? FinTsVopResultCode.Pending
            : FinTsVopResultCode.Match;
    }

    /// <summary>
    /// With no item codes the state is NoResult even if the report carried a group code. A group
    /// code alone therefore never produces Match, though it still appears as the overall code.
    /// </summary>
    private static FinTsVopResponseState DetermineFinalState(FinTsVopResultCode? overallCode, int itemCount) => overallCode switch
    {
        null => FinTsVopResponseState.NoResult,
        _ when itemCount == 0 => FinTsVopResponseState.NoResult,
        FinTsVopResultCode.Match => FinTsVopResponseState.Match,
        FinTsVopResultCode.CloseMatch => FinTsVopResponseState.UserDecisionRequired,
        FinTsVopResultCode.NoMatch => FinTsVopResponseState.UserDecisionRequired,
        FinTsVopResultCode.NotApplicable => FinTsVopResponseState.NotApplicable,
        FinTsVopResultCode.Pending => FinTsVopResponseState.Pending,
        _ => FinTsVopResponseState.InvalidResponse
    };

    /// <summary>
    /// Reasons are fixed texts that contain no response data.
    /// </summary>
    private static string DescribeFinalState(FinTsVopResponseState state) => state switch
    {
        FinTsVopResponseState.Match => "Der Empfängername stimmt überein; eine endgültige VoP-ID liegt vor.",
        FinTsVopResponseState.UserDecisionRequired => "Die Empfängerprüfung enthält mindestens eine Abweichung und benötigt eine ausdrückliche Benutzerentscheidung.",
        FinTsVopResponseState.NotApplicable => "Die Empfängerprüfung war nicht anwendbar und benötigt vor einer Fortsetzung eine Benutzerentscheidung.",
        FinTsVopResponseState.Pending => "Die Bank meldet das VoP-Ergebnis weiterhin als ausstehend.",
        FinTsVopResponseState.NoResult => "Die Bank hat eine endgültige VoP-ID, aber kein auswertbares Einzelergebnis geliefert.",
        _ => "Die HIVPP-Antwort kann nicht sicher verarbeitet werden."
    };

    /// <summary>
    /// Every exit builds its result here, so the raw response fields are always carried through
    /// unchanged next to the interpreted state.
    /// </summary>
    private static FinTsVopResponseEvaluation Create(FinTsVopCheckResponse response, FinTsVopResponseState state, FinTsVopResultCode? overallCode, FinTsVopStatusReport? report, string reason) =>
        new(state, overallCode, response.SingleResult, report, Copy(response.VopId), response.VopIdValidUntil, Copy(response.PollingId), response.RetryAfterSeconds, response.ReferencedSegmentNumber, response.InformationText, reason);

    /// <summary>
    /// Copies the bytes so the evaluation does not share a buffer with the response. A null input
    /// stays null, and an empty input becomes an empty copy.
    /// </summary>
    private static ReadOnlyMemory<byte>? Copy(ReadOnlyMemory<byte>? value) => value is null ? (ReadOnlyMemory<byte>?)null : new ReadOnlyMemory<byte>(value.Value.ToArray());
}
