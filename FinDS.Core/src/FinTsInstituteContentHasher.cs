/*
 * Hashes one 27-field institute row into a lowercase hex SHA-256 digest, so rows differing only in
 * Unicode composition, outer whitespace or line-ending style hash the same.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace FinDS.Core;

public static class FinTsInstituteContentHasher
{
    public static string Compute(IReadOnlyList<string> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        if (values.Count != FinTsInstituteColumns.DatabaseNames.Count)
        {
            throw new InvalidDataException("Der Quellinhalt muss genau 27 Felder enthalten.");
        }

        // Hashing the values as a JSON array keeps field boundaries apart, so ["ab","c"] and
        // ["a","bc"] give different digests.
        var normalized = values.Select(Normalize).ToArray();
        return Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(normalized))).ToLowerInvariant();
    }

    private static string Normalize(string? value)
    {
        return (value ?? string.Empty).Normalize(NormalizationForm.FormC).Trim().Replace("\r\n", "\n", StringComparison.Ordinal).Replace("\r", "\n", StringComparison.Ordinal);
    }
}
