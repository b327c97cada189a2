using FinTs.Protocol;

namespace FinTs.Core;

/// <summary>Immutable account-level capability lookup with exact-list semantics.</summary>
public sealed class FinTsAccountPaymentCapabilities
{
    private readonly Dictionary<FinTsPaymentOperationType, FinTsPaymentCapability> _operations;

    internal FinTsAccountPaymentCapabilities(
        FinTsAccountInformation account,
        IEnumerable<FinTsPaymentCapability> operations)
    {
        ArgumentNullException.ThrowIfNull(account);
        ArgumentNullException.ThrowIfNull(operations);

        // Materialized once so that the duplicate check, the public list and the lookup all see
        // the same items.
        var list = operations.ToArray();
        // Rejects repeated operations up front, so a clear argument error is thrown instead of one
        // from the dictionary build.
        if (list.Select(item => item.Operation).Distinct().Count() != list.Length)
        {
            throw new ArgumentException(
                "Payment capabilities cannot contain duplicate operations.",
                nameof(operations));
        }

        Account = account;
        Operations = list;
        _operations = list.ToDictionary(item => item.Operation);
    }

    /// <summary>Gets the exact account from the bank response.</summary>
    public FinTsAccountInformation Account { get; }

    /// <summary>Gets all reported capability entries for the account.</summary>
    public IReadOnlyList<FinTsPaymentCapability> Operations { get; }

    /// <summary>Gets the capability entry for the given operation.</summary>
    public FinTsPaymentCapability Get(FinTsPaymentOperationType operation) => _operations[operation];
}
