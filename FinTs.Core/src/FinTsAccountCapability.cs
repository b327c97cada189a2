/*
 * Decides whether an account may use a segment code: a matching allowed transaction means Allowed,
 * otherwise only a Conclusive parameter usage turns absence into NotAllowed, and any other usage,
 * including null, gives Unknown.
 */
using System.Linq;
using FinTs.Protocol;

namespace FinTs.Core;

public sealed class FinTsAccountCapability
{
    private readonly FinTsUserParameterUsage? _parameterUsage;

    internal FinTsAccountCapability(FinTsAccountInformation account, FinTsUserParameterUsage? parameterUsage)
    {
        Account = account;
        _parameterUsage = parameterUsage;
    }

    public FinTsAccountInformation Account { get; }

    public FinTsAuthorizationStatus GetAuthorization(SegmentCode requestCode)
    {
        if (Account.AllowedTransactions.Any(transaction => transaction.Code == requestCode))
        {
            return FinTsAuthorizationStatus.Allowed;
        }

        return _parameterUsage is FinTsUserParameterUsage.Conclusive
            ? FinTsAuthorizationStatus.NotAllowed
            : FinTsAuthorizationStatus.Unknown;
    }

    /// <summary>
    /// Returns the first entry with that code, or null if none matches; unlike GetAuthorization, it
    /// ignores the parameter usage.
    /// </summary>
    public FinTsAllowedTransaction? FindPermission(SegmentCode requestCode)
        => Account.AllowedTransactions.FirstOrDefault(transaction => transaction.Code == requestCode);
}
