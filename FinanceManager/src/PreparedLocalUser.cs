/*
 * Validated name with salt and PBKDF2 hash, ready for insertion.
 */
namespace Finance.Manager;

internal sealed record PreparedLocalUser(string Name, byte[] Salt, byte[] PasswordHash);
