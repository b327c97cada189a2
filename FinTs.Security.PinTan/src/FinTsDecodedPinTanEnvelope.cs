using FinTs.Protocol;

namespace FinTs.Security.PinTan;

/// <summary>The transport-neutral inner response produced by decoding an HNVSK/HNVSD envelope.</summary>
public sealed record FinTsDecodedPinTanEnvelope(
    FinTsMessageHeader Header,
    IReadOnlyList<FinTsParsedSegment> BusinessSegments,
    FinTsMessageTrailer Trailer,
    bool HasBankSignature);
