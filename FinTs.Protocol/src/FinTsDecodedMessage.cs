/*
 * A decoded message: header, ordered body segments, and trailer.
 */
#nullable enable
namespace FinTs.Protocol;

public sealed record FinTsDecodedMessage(
    FinTsMessageHeader Header,
    IReadOnlyList<FinTsParsedSegment> Body,
    FinTsMessageTrailer Trailer);
