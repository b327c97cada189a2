/*
 * Holds a local user's identifier and name as an immutable record.
 */
namespace Finance.Manager;

    internal sealed record LocalUser(
        string Id,
        string Name);
