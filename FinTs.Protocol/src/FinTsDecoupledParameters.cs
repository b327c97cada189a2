/*
 * Holds the optional decoupled-confirmation settings as nullable values. Construction checks that
 * each of the three integer settings is either absent or within 0 through 999, and stores the two
 * flags unchecked.
 */
namespace FinTs.Protocol;

/// <summary>Typed HKTAN parameters for the decoupled confirmation process.</summary>
public sealed record FinTsDecoupledParameters
{
    public FinTsDecoupledParameters(
        int? maximumStatusRequests,
        int? secondsBeforeFirstStatusRequest,
        int? secondsBeforeNextStatusRequest,
        bool? manualConfirmationAllowed,
        bool? automaticStatusRequestsAllowed)
    {
        Validate(maximumStatusRequests, nameof(maximumStatusRequests));
        Validate(secondsBeforeFirstStatusRequest, nameof(secondsBeforeFirstStatusRequest));
        Validate(secondsBeforeNextStatusRequest, nameof(secondsBeforeNextStatusRequest));
        MaximumStatusRequests = maximumStatusRequests;
        SecondsBeforeFirstStatusRequest = secondsBeforeFirstStatusRequest;
        SecondsBeforeNextStatusRequest = secondsBeforeNextStatusRequest;
        ManualConfirmationAllowed = manualConfirmationAllowed;
        AutomaticStatusRequestsAllowed = automaticStatusRequestsAllowed;
    }

    public int? MaximumStatusRequests { get; }
    public int? SecondsBeforeFirstStatusRequest { get; }
    public int? SecondsBeforeNextStatusRequest { get; }
    public bool? ManualConfirmationAllowed { get; }
    public bool? AutomaticStatusRequestsAllowed { get; }

    /// <summary>
    /// A null value passes because neither relational pattern matches null. Only a present value
    /// below 0 or above 999 throws, so 999 is accepted and 1000 fails with the offending
    /// parameter's name.
    /// </summary>
    private static void Validate(int? value, string parameterName)
    {
        if (value is < 0 or > 999)
            throw new ArgumentOutOfRangeException(parameterName);
    }
}
