/*
 * Holds what is needed to resume a FinTS dialog after a TAN challenge. It keeps the dialog and SCA
 * sessions, the chosen TAN method, earlier statuses, a purpose and an optional statement, MT940,
 * portfolio or VoP context. Public members are read-only views derived from the SCA session and
 * TAN method. Consume marks the instance as used, so each continuation can be redeemed only once.
 */
using FinTs.Core;
using FinTs.Protocol;

namespace FinTs.Client;

public sealed class FinTsTanContinuation
{
    /// <summary>
    /// Stays 0 until the first Consume call and is then permanently 1; it is an int so Interlocked
    /// can swap it atomically.
    /// </summary>
    private int _consumed;

    /// <summary>
    /// Stores the arguments as given, without checking that the context matches purpose; the
    /// contexts default to null, purpose to Initialization and the prior transport count to 1.
    /// </summary>
    internal FinTsTanContinuation(
        object owner,
        FinTsReadOnlyProbeOptions options,
        FinTsBankAccessProfile bankAccessProfile,
        FinTsDialogSession dialogSession,
        FinTsScaSession scaSession,
        FinTsTanMethodCapability tanMethod,
        FinTsInitializationEvaluationStatus initializationStatus,
        FinTsCapabilityProfile capabilityProfile,
        long initialSignatureId,
        FinTsTanContinuationPurpose purpose = FinTsTanContinuationPurpose.Initialization,
        int transportRequestsBeforeContinuation = 1,
        FinTsCamtStatementRequestContext? statementContext = null,
        FinTsMt940StatementRequestContext? mt940StatementContext = null,
        FinTsPortfolioRequestContext? portfolioContext = null,
        FinTsFrozenPaymentEnvelope? vopPayment = null,
        IReadOnlyList<FinTsEncodedSegment>? vopPaymentTanSegments = null)
    {
        Owner = owner;
        Options = options;
        BankAccessProfile = bankAccessProfile;
        DialogSession = dialogSession;
        ScaSession = scaSession;
        TanMethod = tanMethod;
        InitializationStatus = initializationStatus;
        CapabilityProfile = capabilityProfile;
        InitialSignatureId = initialSignatureId;
        Purpose = purpose;
        TransportRequestsBeforeContinuation = transportRequestsBeforeContinuation;
        StatementContext = statementContext;
        Mt940StatementContext = mt940StatementContext;
        PortfolioContext = portfolioContext;
        VopPayment = vopPayment;
        VopPaymentTanSegments = vopPaymentTanSegments;
    }

    public string SecurityFunction => TanMethod.SecurityFunction;

    public int HitansVersion => TanMethod.HitansVersion;

    /// <summary>
    /// False both when there is no challenge and when the challenge has no text, because the
    /// null-conditional yields null in either case.
    /// </summary>
    public bool HasChallengeText => ScaSession.Challenge?.Challenge is not null;

    public string? ChallengeText => ScaSession.Challenge?.Challenge;

    /// <summary>
    /// Copies the image bytes with ToArray, so the returned memory is a separate snapshot; null
    /// when there is no challenge or no image.
    /// </summary>
    public ReadOnlyMemory<byte>? ChallengeImage => ScaSession.Challenge?.ChallengeHhduc is { } image
        ? new ReadOnlyMemory<byte>(image.ToArray())
        : null;

    public bool IsDecoupled => TanMethod.IsDecoupled;

    public DateTimeOffset? NextStatusRequestAt => ScaSession.NextStatusRequestAt;

    public int StatusRequestsSent => ScaSession.StatusRequestsSent;

    /// <summary>
    /// Null when the TAN method has no decoupled parameters, whereas the two flags below fall back
    /// to false through the 'is true' pattern.
    /// </summary>
    public int? MaximumStatusRequests => TanMethod.DecoupledParameters?.MaximumStatusRequests;

    public bool AutomaticStatusRequestsAllowed => TanMethod.DecoupledParameters?.AutomaticStatusRequestsAllowed is true;

    public bool ManualConfirmationAllowed => TanMethod.DecoupledParameters?.ManualConfirmationAllowed is true;

    /// <summary>
    /// Null unless a frozen VoP payment was passed in.
    /// </summary>
    public string? PaymentFingerprint => VopPayment?.Fingerprint;

    internal object Owner { get; }

    internal FinTsReadOnlyProbeOptions Options { get; }

    internal FinTsBankAccessProfile BankAccessProfile { get; }

    internal FinTsDialogSession DialogSession { get; }

    internal FinTsScaSession ScaSession { get; }

    internal FinTsTanMethodCapability TanMethod { get; }

    internal FinTsInitializationEvaluationStatus InitializationStatus { get; }

    internal FinTsCapabilityProfile CapabilityProfile { get; }

    internal long InitialSignatureId { get; }

    internal FinTsTanContinuationPurpose Purpose { get; }

    internal int TransportRequestsBeforeContinuation { get; }

    internal FinTsCamtStatementRequestContext? StatementContext { get; }

    internal FinTsMt940StatementRequestContext? Mt940StatementContext { get; }

    internal FinTsPortfolioRequestContext? PortfolioContext { get; }

    internal FinTsFrozenPaymentEnvelope? VopPayment { get; }

    internal IReadOnlyList<FinTsEncodedSegment>? VopPaymentTanSegments { get; }

    internal void Consume()
    {
        // Exchange writes 1 and returns the previous value in one atomic step, so among racing
        // callers only the first sees 0; every later call throws.
        if (Interlocked.Exchange(ref _consumed, 1) != 0)
        {
            throw new InvalidOperationException("This TAN continuation has already been used.");
        }
    }
}
