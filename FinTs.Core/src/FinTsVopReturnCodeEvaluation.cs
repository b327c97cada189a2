using FinTs.Protocol;

namespace FinTs.Core;

/// <summary>
/// Konservative Auswertung von Antwortcodes im Zusammenhang mit der Empfängerprüfung.
/// </summary>
/// <param name="NextAction">Die daraus ableitbare Fortsetzungsentscheidung der Anwendung.</param>
/// <param name="NoNameDeviationReported">Der vollständige Namensvergleich meldet keine Abweichung.</param>
/// <param name="ResultReviewRequested">Die Bank verlangt ausdrücklich eine Prüfung des VoP-Ergebnisses.</param>
/// <param name="VopAuthorizationNotRequired">
/// Die Bank meldet, dass für diesen Vorgang keine VoP-Autorisierung erforderlich ist.
/// </param>
/// <param name="ProcessingReported">Die Auftragsausführung meldet noch laufende Verarbeitung.</param>
/// <param name="CompletionReported">Die Auftragsausführung meldet erfolgreichen Abschluss.</param>
/// <param name="ScaExemptionReported">Die Bank meldet eine SCA-Ausnahme.</param>
/// <param name="ReturnMessages">Die sicher geparsten strukturierten Rückmeldungen.</param>
/// <param name="Reason">Eine knappe, nicht geheime Begründung.</param>
public sealed record FinTsVopReturnCodeEvaluation(
    FinTsVopNextAction NextAction,
    bool NoNameDeviationReported,
    bool ResultReviewRequested,
    bool VopAuthorizationNotRequired,
    bool ProcessingReported,
    bool CompletionReported,
    bool ScaExemptionReported,
    IReadOnlyList<FinTsReturnMessage> ReturnMessages,
    string Reason);
