/*
 * Validates the values that identify one user at one HTTPS bank endpoint and derives a
 * fixed-length storage key from them. The constructor checks every argument before it sets any
 * property.
 */
using System.Security.Cryptography;
using System.Text;
using FinTs.Protocol;

namespace FinTs.Core;

public sealed record FinTsBankAccessIdentity
{
    public FinTsBankAccessIdentity(
        Uri endpoint,
        string bankCode,
        string userId,
        string customerId)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        // Query strings are allowed, but user info such as user:pass@ and fragments are not, and
        // no scheme but https is accepted.
        if (!endpoint.IsAbsoluteUri ||
            endpoint.Scheme != Uri.UriSchemeHttps ||
            !string.IsNullOrEmpty(endpoint.UserInfo) ||
            !string.IsNullOrEmpty(endpoint.Fragment))
        {
            throw new ArgumentException(
                "The FinTS endpoint must be an absolute HTTPS URI without credentials or a fragment.",
                nameof(endpoint));
        }

        // The identifier is built only for whatever checks its constructor makes on bankCode, and
        // is then discarded.
        _ = new FinTsBankIdentifier("280", bankCode);
        ValidateIdentifier(userId, nameof(userId));
        ValidateIdentifier(customerId, nameof(customerId));

        Endpoint = endpoint;
        BankCode = bankCode;
        UserId = userId;
        CustomerId = customerId;
        StorageKey = CreateStorageKey(endpoint, bankCode, userId, customerId);
    }

    public Uri Endpoint { get; }

    public string BankCode { get; }

    public string UserId { get; }

    public string CustomerId { get; }

    public string StorageKey { get; }

    private static string CreateStorageKey(
        Uri endpoint,
        string bankCode,
        string userId,
        string customerId)
    {
        // ValidateIdentifier rejects control characters, so userId and customerId cannot contain
        // this separator and blur field boundaries.
        const char separator = '\n';
        var payload = string.Join(
            separator,
            endpoint.AbsoluteUri,
            bankCode,
            userId,
            customerId);
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(payload));
        // A SHA-256 digest is 32 bytes, so the key is always 64 lowercase hex characters.
        return Convert.ToHexStringLower(digest);
    }

    private static void ValidateIdentifier(string value, string parameterName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value, parameterName);
        // Length counts UTF-16 code units, so 30 passes and 31 throws.
        if (value.Length > 30 || value.Any(char.IsControl))
        {
            throw new ArgumentException(
                "A FinTS identifier cannot exceed 30 characters or contain control characters.",
                parameterName);
        }
    }
}
