using FinTs.Protocol;

namespace FinTs.Core;

/// <summary>
/// Classifies bank return values that require or conclude strong customer authentication handling.
/// </summary>
public static class FinTsScaReturnCodeClassifier
{
    /// <summary>
    /// Gets whether the messages indicate that TAN or decoupled authentication is still required.
    /// </summary>
    public static bool RequiresContinuation(IEnumerable<FinTsReturnMessage> messages)
    {
        ArgumentNullException.ThrowIfNull(messages);
        // True when any message carries 0030 or 3955, even if other messages in the same list are
        // errors; callers check errors first.
        return messages.Any(message => message.Code is "0030" or "3955");
    }

    /// <summary>
    /// Gets whether the authentication is pending in the customer's dedicated banking application.
    /// </summary>
    public static bool IsPending(IEnumerable<FinTsReturnMessage> messages)
    {
        ArgumentNullException.ThrowIfNull(messages);
        // Pending codes 3956 and 3957 signal that approval in the banking app has not happened
        // yet, so polling may continue.
        return messages.Any(message => message.Code is "3956" or "3957");
    }

    /// <summary>
    /// Gets whether the bank rejected the authentication or reached its retry limit.
    /// </summary>
    public static bool IsRejected(IEnumerable<FinTsReturnMessage> messages)
    {
        ArgumentNullException.ThrowIfNull(messages);
        // Any error message counts as a rejection here in addition to the two SCA-specific codes.
        return messages.Any(message =>
            message.IsError
            || message.Code is "3945" or "3958");
    }
}
