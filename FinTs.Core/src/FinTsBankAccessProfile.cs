/*
 * Holds the stored state of one bank access: system ID, next signature ID, registration state, raw
 * parameter segments with their parsed form, the chosen TAN security function and SCA timestamps.
 * Instances never change; every new state goes through the validating constructor, which re-parses
 * the raw segments so that Parameters always matches ParameterSegments. CreateUnregistered starts
 * with system ID "0". ApplySystemId and ApplyInitialization each return a new profile and merge
 * any parameter update into the current parameters before storing the merged segments' wire bytes.
 */
using System.Security.Cryptography;
using FinTs.Protocol;

namespace FinTs.Core;

public sealed class FinTsBankAccessProfile
{
    public const int CurrentSchemaVersion = 1;
    /// <summary>
    /// Checked in ParseParameters against the summed segment lengths; exceeding this or the segment
    /// count throws.
    /// </summary>
    public const int MaximumParameterBytes = 2_000_000;
    public const int MaximumParameterSegments = 2_000;

    public FinTsBankAccessProfile(
        FinTsBankAccessIdentity identity,
        string systemId,
        long nextSignatureId,
        FinTsBankAccessRegistrationState registrationState,
        IEnumerable<ReadOnlyMemory<byte>>? parameterSegments,
        string? selectedTanSecurityFunction,
        DateTimeOffset? lastSuccessfulScaAt,
        DateTimeOffset updatedAt)
    {
        ArgumentNullException.ThrowIfNull(identity);
        ArgumentException.ThrowIfNullOrWhiteSpace(systemId);
        if (!Enum.IsDefined(registrationState)) throw new ArgumentOutOfRangeException(nameof(registrationState));
        // Accepts 1 up to 9,999,999,999,999,999, the largest 16-digit value.
        if (nextSignatureId is < 1 or > 9_999_999_999_999_999L) throw new ArgumentOutOfRangeException(nameof(nextSignatureId));
        // The state is Unregistered exactly when the system ID is "0". For example, Unregistered
        // with "123" throws, and SystemIdAssigned with "0" throws too.
        if ((registrationState == FinTsBankAccessRegistrationState.Unregistered) != (systemId == "0"))
            throw new ArgumentException("Registration state and system ID are inconsistent.", nameof(systemId));
        ValidateSecurityFunction(selectedTanSecurityFunction);
        // A null last-SCA value compares as false here, so a profile without any SCA passes.
        if (lastSuccessfulScaAt > updatedAt)
            throw new ArgumentException("The last SCA cannot be newer than the profile.", nameof(lastSuccessfulScaAt));
        // Each segment is copied into its own array, so later changes to the caller's buffers
        // cannot alter the profile; a null sequence becomes empty and yields no parameters.
        byte[][] inputSegments = (parameterSegments?.Select(segment => segment.ToArray()).ToArray() ?? [])!;
        // Parsing happens before any property is set, so bad segments throw before a profile
        // exists.
        FinTsParameterData? parameters = ParseParameters(inputSegments);
        Identity = identity;
        SystemId = systemId;
        NextSignatureId = nextSignatureId;
        RegistrationState = registrationState;
        ParameterSegments = inputSegments.Select(segment => (ReadOnlyMemory<byte>)segment).ToArray();
        Parameters = parameters;
        SelectedTanSecurityFunction = selectedTanSecurityFunction;
        LastSuccessfulScaAt = lastSuccessfulScaAt;
        UpdatedAt = updatedAt;
    }

    public FinTsBankAccessIdentity Identity { get; }
    public string SystemId { get; }
    public long NextSignatureId { get; }
    public FinTsBankAccessRegistrationState RegistrationState { get; }
    public IReadOnlyList<ReadOnlyMemory<byte>> ParameterSegments { get; }
    public FinTsParameterData? Parameters { get; }
    public string? SelectedTanSecurityFunction { get; }
    public DateTimeOffset? LastSuccessfulScaAt { get; }
    public DateTimeOffset UpdatedAt { get; }
    /// <summary>
    /// Zero when there are no parameters or the bank part is missing.
    /// </summary>
    public int BankParameterVersion => Parameters?.BankParameters?.ParameterVersion ?? 0;
    public int UserParameterVersion => Parameters?.UserParameters?.ParameterVersion ?? 0;

    public static FinTsBankAccessProfile CreateUnregistered(FinTsBankAccessIdentity identity, DateTimeOffset createdAt) =>
        new(identity, "0", 1, FinTsBankAccessRegistrationState.Unregistered,
            null, null, null, createdAt);

    /// <summary>
    /// The new system ID must not be "0", or the constructor rejects it against the
    /// SystemIdAssigned state; the TAN function and SCA time carry over unchanged.
    /// </summary>
    public FinTsBankAccessProfile ApplySystemId(
        string systemId, long nextSignatureId, FinTsParameterData? parameterUpdate, DateTimeOffset receivedAt) =>
        new(Identity, systemId, nextSignatureId, FinTsBankAccessRegistrationState.SystemIdAssigned,
            MergeParameterSegments(parameterUpdate), SelectedTanSecurityFunction, LastSuccessfulScaAt, receivedAt);

    /// <summary>
    /// The state becomes Registered only when completed is true, otherwise it is kept. The TAN
    /// function is replaced by the argument, even a null one. The SCA time moves to receivedAt only
    /// on success.
    /// </summary>
    public FinTsBankAccessProfile ApplyInitialization(
        FinTsParameterData? parameterUpdate,
        string? selectedTanSecurityFunction,
        long nextSignatureId,
        bool completed,
        bool strongCustomerAuthenticationSucceeded,
        DateTimeOffset receivedAt) =>
        new(Identity, SystemId, nextSignatureId,
            completed ? FinTsBankAccessRegistrationState.Registered : RegistrationState,
            MergeParameterSegments(parameterUpdate), selectedTanSecurityFunction,
            strongCustomerAuthenticationSucceeded ? receivedAt : LastSuccessfulScaAt, receivedAt);

    /// <summary>
    /// Without an update the current parameters are serialized again unchanged; the result goes
    /// back through the constructor, which re-parses it and re-checks the size limits.
    /// </summary>
    private ReadOnlyMemory<byte>[] MergeParameterSegments(FinTsParameterData? update)
    {
        FinTsParameterData? merged = update is null ? Parameters : FinTsParameterDataMerger.Merge(Parameters, update);
        return merged?.AllSegments.Select(segment => segment.WireBytes).ToArray() ?? [];
    }

    private static FinTsParameterData? ParseParameters(byte[][] segments)
    {
        if (segments.Length == 0) return null;
        // Lengths are summed as long so that many large segments cannot overflow an int before the
        // comparison.
        if (segments.Length > MaximumParameterSegments || segments.Sum(segment => (long)segment.Length) > MaximumParameterBytes)
            throw new ArgumentException("The persisted parameter set exceeds its safety limit.", nameof(segments));
        var parsedSegments = new List<FinTsParsedSegment>(segments.Length);
        foreach (byte[] segment in segments)
        {
            IReadOnlyList<FinTsSegmentFrame> frames = FinTsFrameReader.Read(segment);
            // Each stored entry must hold exactly one segment; zero or several frames throw.
            if (frames.Count != 1) throw new ArgumentException("Every persisted parameter entry must contain exactly one FinTS segment.", nameof(segments));
            FinTsParsedSegment parsed = FinTsElementReader.Read(frames[0]);
            if (!FinTsParameterSegmentClassifier.IsParameterSegment(parsed.Header.Code))
                throw new ArgumentException($"Segment {parsed.Header.Code} is not parameter data.", nameof(segments));
            parsedSegments.Add(parsed);
        }
        return FinTsParameterDataParser.Parse(parsedSegments);
    }

    private static void ValidateSecurityFunction(string? value)
    {
        // Null means no function is chosen. "942" passes, while "94" or "9a2" throws.
        if (value is not null && (value.Length != 3 || value.Any(character => !char.IsAsciiDigit(character))))
            throw new ArgumentException("A TAN security function must contain exactly three digits.", nameof(value));
    }
}
