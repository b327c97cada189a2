/*
 * Turns a user's confirmation of a payee-name mismatch into an immutable token, and later checks
 * whether a fresh evaluation still corresponds to it. Bind runs a fixed chain of refusals: no
 * explicit Confirm, bank parameters that forbid approval after a mismatch, an evaluation that is
 * not awaiting a decision on NoMatch or CloseMatch, a missing VoP-ID, or a binding-validator
 * failure. Each refusal returns a Blocked result with a German reason, and only when every check
 * passes is a decision built. The token keeps the compared fields, a private VoP-ID copy, the
 * decision time and a SHA-256 fingerprint over all of them, which Matches uses against later
 * input.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using FinTs.Protocol;

namespace FinTs.Core;

/// <summary>Immutable binding token produced solely by an explicit mismatch confirmation.</summary>
public sealed class FinTsVopAuthorizationDecision
{
    /// <summary>
    /// Filled from the span in the constructor via ToArray, so later changes to the caller's buffer
    /// do not reach the stored bytes.
    /// </summary>
    private readonly byte[] _vopId;

    private FinTsVopAuthorizationDecision(
        string paymentFingerprint,
        FinTsVopResultCode resultCode,
        string creditorIban,
        string? differentName,
        ReadOnlySpan<byte> vopId,
        DateTimeOffset decidedAt,
        string fingerprint)
    {
        PaymentFingerprint = paymentFingerprint;
        ResultCode = resultCode;
        CreditorIban = creditorIban;
        DifferentName = differentName;
        _vopId = vopId.ToArray();
        DecidedAt = decidedAt;
        Fingerprint = fingerprint;
    }

    public string PaymentFingerprint { get; }
    public FinTsVopResultCode ResultCode { get; }
    public string CreditorIban { get; }
    public string? DifferentName { get; }
    public DateTimeOffset DecidedAt { get; }
    public string Fingerprint { get; }

    /// <summary>
    /// Returns a new array on every call, so a caller that writes into it cannot alter _vopId.
    /// </summary>
    internal ReadOnlyMemory<byte> GetVopIdCopy() => _vopId.ToArray();

    /// <summary>Creates the decision token only from an explicit, unchanged BNM mismatch confirmation.</summary>
    public static FinTsVopAuthorizationDecisionResult Bind(
        FinTsFrozenPaymentEnvelope payment,
        FinTsVopCheckRequest initialRequest,
        FinTsVopResponseEvaluation evaluation,
        FinTsVopUserDecision userDecision,
        DateTimeOffset decidedAt)
    {
        ArgumentNullException.ThrowIfNull(payment);
        ArgumentNullException.ThrowIfNull(initialRequest);
        ArgumentNullException.ThrowIfNull(evaluation);

        // Any decision other than Confirm is refused before the payment or the evaluation is
        // looked at.
        if (userDecision != FinTsVopUserDecision.Confirm)
        {
            return Blocked("Eine Abweichung muss ausdrücklich bestätigt werden.");
        }

        if (!payment.SupportsAuthorizationAfterMismatch)
        {
            return Blocked("Die Bankparameter erlauben für diesen Auftrag keine Freigabe nach einer Namensabweichung.");
        }

        // Both conditions must hold: the state must ask for a user decision, and the overall code
        // must be NoMatch or CloseMatch; any other code, or none, is refused.
        if (evaluation.State != FinTsVopResponseState.UserDecisionRequired
            || evaluation.OverallResultCode is not (FinTsVopResultCode.NoMatch or FinTsVopResultCode.CloseMatch))
        {
            return Blocked("Die HIVPP-Auswertung enthält keine bestätigbare Namensabweichung.");
        }

        if (evaluation.VopId is null)
        {
            return Blocked("Für die Abweichungsentscheidung fehlt die endgültige VoP-ID.");
        }

        var validationFailure = FinTsVopBindingValidator.Validate(payment, initialRequest, evaluation);
        if (validationFailure is not null)
        {
            return Blocked(validationFailure);
        }

        var single = evaluation.SingleResult!;
        // The fingerprint is computed from exactly the values handed to the constructor below, so
        // it describes the stored token.
        var fingerprint = ComputeFingerprint(
            payment.Fingerprint,
            evaluation.OverallResultCode.Value,
            single.Iban,
            single.DifferentName,
            evaluation.VopId.Value.Span,
            decidedAt);

        var decision = new FinTsVopAuthorizationDecision(
            payment.Fingerprint,
            evaluation.OverallResultCode.Value,
            single.Iban,
            single.DifferentName,
            evaluation.VopId.Value.Span,
            decidedAt,
            fingerprint);

        return new FinTsVopAuthorizationDecisionResult(
            FinTsVopAuthorizationDecisionStatus.Bound,
            decision,
            "Die ausdrückliche Benutzerentscheidung wurde unveränderlich an Auftrag und HIVPP-Ergebnis gebunden.");
    }

    internal bool Matches(FinTsFrozenPaymentEnvelope payment, FinTsVopResponseEvaluation evaluation)
    {
        // Returns false at the first difference. The payment fingerprint and different name
        // compare ordinally, and IBANs compare after normalisation, so "de12 34" equals "DE1234".
        // DecidedAt and Fingerprint play no part in the comparison.
        if (!string.Equals(PaymentFingerprint, payment.Fingerprint, StringComparison.Ordinal)
            || evaluation.VopId is null
            || evaluation.OverallResultCode != ResultCode
            || evaluation.SingleResult is not { } single
            || !SameIban(CreditorIban, single.Iban)
            || !string.Equals(DifferentName, single.DifferentName, StringComparison.Ordinal))
        {
            return false;
        }

        // FixedTimeEquals gives false for differing lengths; for equal lengths its running time
        // does not depend on where the bytes differ.
        return CryptographicOperations.FixedTimeEquals(_vopId, evaluation.VopId.Value.Span);
    }

    private static string ComputeFingerprint(
        string paymentFingerprint,
        FinTsVopResultCode resultCode,
        string creditorIban,
        string? differentName,
        ReadOnlySpan<byte> vopId,
        DateTimeOffset decidedAt)
    {
        const string separator = "\n";
        // Fields are joined with newlines in a fixed order. A null different name becomes empty,
        // so null and "" hash alike. The time is converted to UTC round-trip text, so one instant
        // with different offsets gives the same hash.
        var firstPart = string.Join(separator,
            paymentFingerprint,
            resultCode.ToString(),
            NormalizeIban(creditorIban),
            differentName ?? string.Empty,
            Convert.ToHexString(vopId),
            decidedAt.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
        var bytes = Encoding.UTF8.GetBytes(firstPart);
        // Uppercase hex of the 32-byte SHA-256 digest, always 64 characters.
        return Convert.ToHexString(SHA256.HashData(bytes));
    }

    private static bool SameIban(string first, string second) =>
        string.Equals(NormalizeIban(first), NormalizeIban(second), StringComparison.Ordinal);

    /// <summary>
    /// Strips every whitespace character and then uppercases invariantly, so " de12 34 " becomes
    /// "DE1234".
    /// </summary>
    private static string NormalizeIban(string value) =>
        new string(value.Where(character => !char.IsWhiteSpace(character)).ToArray()).ToUpperInvariant();

    /// <summary>
    /// A blocked result never carries a decision, only the reason text.
    /// </summary>
    private static FinTsVopAuthorizationDecisionResult Blocked(string reason) =>
        new(FinTsVopAuthorizationDecisionStatus.Blocked, null, reason);
}
