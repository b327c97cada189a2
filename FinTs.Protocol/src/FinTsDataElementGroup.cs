/*
 * One field: its offset and its data elements, in order.
 */
#nullable enable
namespace FinTs.Protocol;

public sealed record FinTsDataElementGroup(
    int Offset,
    IReadOnlyList<FinTsDataElement> Elements);
