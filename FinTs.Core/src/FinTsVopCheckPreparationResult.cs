/*
 * Outcome of preparing an initial check request; IsPrepared needs PreparedOffline status and a
 * non-null request.
 */
using FinTs.Protocol;

namespace FinTs.Core;

public sealed record FinTsVopCheckPreparationResult(
    FinTsVopCheckPreparationStatus Status,
    FinTsVopCheckRequest? Request,
    string Reason)
{
    public bool IsPrepared => Status == FinTsVopCheckPreparationStatus.PreparedOffline && Request is not null;
}
