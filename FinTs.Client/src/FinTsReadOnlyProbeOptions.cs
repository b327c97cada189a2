/*
 * Immutable input for a read-only probe: endpoint, bank and user identifiers, product data and
 * optional extras.
 */
namespace FinTs.Client;

public sealed record FinTsReadOnlyProbeOptions(
    Uri Endpoint,
    string BankCode,
    string UserId,
    string CustomerId,
    string ProductId,
    string ProductVersion,
    string SecurityFunction = "999",
    string? InitializationSecurityFunction = null,
    string? Bic = null);
