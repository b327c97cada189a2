/*
 * Defines an immutable TAN response record whose constructor validates its arguments before
 * storing them, using the same version and process rules as the request record.
 */
namespace FinTs.Protocol;

public sealed record FinTsTanResponse
{
    public FinTsTanResponse(int segmentNumber, int segmentVersion, FinTsTanProcess process,
        ReadOnlyMemory<byte>? orderHash = null, string? orderReference = null, string? challenge = null,
        ReadOnlyMemory<byte>? challengeHhduc = null, FinTsChallengeValidity? challengeValidity = null,
        string? tanMediumName = null)
    {
        // Version must be 6 or 7, and process S is only valid with version 7.
        if (segmentVersion is < 6 or > 7) throw new ArgumentOutOfRangeException(nameof(segmentVersion));
        if (!Enum.IsDefined(process) || process == FinTsTanProcess.Status && segmentVersion != 7)
            throw new ArgumentOutOfRangeException(nameof(process));
        // A null hash skips the 256-byte limit; the text fields are checked against limits of 35,
        // 2048 and 32 through FinTsValueValidation.
        if (orderHash is { Length: > 256 }) throw new ArgumentOutOfRangeException(nameof(orderHash));
        FinTsValueValidation.RequireOptionalText(orderReference, 35, nameof(orderReference));
        FinTsValueValidation.RequireOptionalText(challenge, 2048, nameof(challenge));
        FinTsValueValidation.RequireOptionalText(tanMediumName, 32, nameof(tanMediumName));
        SegmentNumber = segmentNumber;
        SegmentVersion = segmentVersion;
        Process = process;
        OrderHash = orderHash;
        OrderReference = orderReference;
        Challenge = challenge;
        ChallengeHhduc = challengeHhduc;
        ChallengeValidity = challengeValidity;
        TanMediumName = tanMediumName;
    }

    public int SegmentNumber { get; }
    public int SegmentVersion { get; }
    public FinTsTanProcess Process { get; }
    public ReadOnlyMemory<byte>? OrderHash { get; }
    public string? OrderReference { get; }
    public string? Challenge { get; }
    public ReadOnlyMemory<byte>? ChallengeHhduc { get; }
    public FinTsChallengeValidity? ChallengeValidity { get; }
    public string? TanMediumName { get; }
}
