namespace FinTs.Core;

/// <summary>
/// A complete, immutable snapshot of bank and user parameter data.
/// </summary>
public sealed class FinTsParameterSnapshot
{
    internal FinTsParameterSnapshot(FinTsParameterData parameters, DateTimeOffset receivedAt)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        // A snapshot without both HIBPA and HIUPA is rejected, which lets the version properties
        // below dereference them without null checks.
        if (parameters.BankParameters is null || parameters.UserParameters is null)
        {
            throw new ArgumentException(
                "A complete parameter snapshot requires HIBPA and HIUPA.",
                nameof(parameters));
        }

        Parameters = parameters;
        // The capability profile is computed once here, so it always matches the stored
        // parameters.
        Capabilities = FinTsCapabilityProfileBuilder.Build(parameters);
        ReceivedAt = receivedAt;
    }

    /// <summary>
    /// Typed and raw parameter data.
    /// </summary>
    public FinTsParameterData Parameters { get; }

    /// <summary>
    /// Capabilities derived from <see cref="Parameters"/>.
    /// </summary>
    public FinTsCapabilityProfile Capabilities { get; }

    /// <summary>
    /// Local time and offset when the response was received.
    /// </summary>
    public DateTimeOffset ReceivedAt { get; }

    /// <summary>
    /// Bank parameter generation from the complete snapshot.
    /// </summary>
    public int BankParameterVersion => Parameters.BankParameters!.ParameterVersion;

    /// <summary>
    /// User parameter generation from the complete snapshot.
    /// </summary>
    public int UserParameterVersion => Parameters.UserParameters!.ParameterVersion;
}
