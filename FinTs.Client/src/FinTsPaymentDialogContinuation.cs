/*
 * Carries an authenticated dialog's session, options, chosen TAN method and probe result into one
 * later payment step, and lets that step be claimed only once.
 */
using FinTs.Core;
using FinTs.Transport.Http;

namespace FinTs.Client;

/// <summary>
/// Executes explicitly requested read-only accesses against an already authenticated dialog.
/// </summary>
public sealed partial class FinTsKnownAccessProbe
{
}

/// <summary>
/// Selects an account by index with an optional date range; MT940 fallback stays off unless set.
/// </summary>
internal sealed record FinTsStatementQuery(
    int AccountIndex,
    DateOnly? FromDate,
    DateOnly? ToDate,
    bool AllowMt940Fallback = false);

public sealed class FinTsPaymentDialogContinuation
{
    private int consumed;

    internal FinTsPaymentDialogContinuation(
        FinTsKnownAccessProbe owner,
        FinTsReadOnlyProbeOptions options,
        FinTsDialogSession session,
        FinTsTanMethodCapability method,
        FinTsKnownAccessProbeResult result)
    {
        Owner = owner;
        Options = options;
        Session = session;
        Method = method;
        Result = result;
        // Construction fails without a capability profile, so Capabilities is never null.
        Capabilities = result.CapabilityProfile
            ?? throw new ArgumentException("Dialog has no bank capabilities.", nameof(result));
    }

    internal FinTsKnownAccessProbe Owner { get; }
    internal FinTsReadOnlyProbeOptions Options { get; }
    internal FinTsDialogSession Session { get; }
    internal FinTsTanMethodCapability Method { get; }
    internal FinTsCapabilityProfile Capabilities { get; }
    internal FinTsKnownAccessProbeResult Result { get; }

    internal void Consume()
    {
        // Exchange sets the flag and returns its prior value atomically, so only the first caller
        // sees 0; every later call throws.
        if (Interlocked.Exchange(ref consumed, 1) != 0)
            throw new InvalidOperationException("The payment dialog continuation has already been used.");
    }
}
