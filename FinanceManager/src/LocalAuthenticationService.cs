/*
 * Stores a single local login in a SQLite table and checks passwords against it. The constructor
 * creates the table, whose one row is pinned to slot 1. PrepareUser validates the input and hashes
 * the password with PBKDF2-SHA256, and TryCreateUser inserts that row only while the slot is
 * empty. Authenticate and TryChangePassword both go through ReadCredential. They re-derive the
 * hash from the stored salt and iteration count and compare it in fixed time.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Security.Cryptography;

namespace Finance.Manager;

internal sealed class LocalAuthenticationService
{
    /// <summary>
    /// Iteration count for newly written hashes; it is stored with each row, and verification uses
    /// the row's own count.
    /// </summary>
    private const int PasswordIterations = 600_000;
    private readonly string _connectionString;

    public LocalAuthenticationService(WorkspaceInfo workspace)
    {
        // ReadWrite mode does not create the file, so the database at DatabasePath must already
        // exist or opening fails; every method opens and disposes its own connection.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = workspace.DatabasePath,
            Mode = SqliteOpenMode.ReadWrite,
        }.ToString();
        using var connection = Open();
        using var command = connection.CreateCommand();
        // The CHECK on the primary key allows only slot 1, so the table can never hold more than
        // one user.
        command.CommandText = """
            CREATE TABLE IF NOT EXISTS ixban_local_user (
                slot INTEGER PRIMARY KEY CHECK (slot = 1),
                user_id TEXT NOT NULL UNIQUE,
                user_name TEXT NOT NULL,
                salt BLOB NOT NULL,
                password_hash BLOB NOT NULL,
                iterations INTEGER NOT NULL
            );
            """;
        command.ExecuteNonQuery();
    }

    public bool HasUser => ReadUser() is not null;

    internal LocalUser? ReadUser()
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT user_id, user_name FROM ixban_local_user WHERE slot = 1;";
        using var reader = command.ExecuteReader();
        return reader.Read() ? new LocalUser(reader.GetString(0), reader.GetString(1)) : null;
    }

    /// <summary>
    /// Inclusive range: an 11-character password fails, and lengths 12 through 256 pass.
    /// </summary>
    internal static bool IsValidPassword(ReadOnlySpan<char> password)
        => password.Length is >= 12 and <= 256;

    internal static PreparedLocalUser? PrepareUser(string userName, string password)
    {
        // A blank name trims to empty and is rejected like one longer than 80 characters; either
        // failure returns null before any hashing.
        userName = userName.Trim();
        if (userName.Length is < 1 or > 80 || !IsValidPassword(password.AsSpan()))
            return null;
        // A fresh random 16-byte salt per user gives identical passwords different hashes.
        var salt = RandomNumberGenerator.GetBytes(16);
        return new PreparedLocalUser(userName, salt, HashPassword(password.AsSpan(), salt, PasswordIterations));
    }

    public bool TryCreateUser(string userName, string password)
    {
        var user = PrepareUser(userName, password);
        // Invalid input short-circuits to false without touching the database.
        return user is not null && TryCreateUser(user);
    }

    internal bool TryCreateUser(PreparedLocalUser user)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // With the slot taken, the conflict clause inserts nothing, so a second create affects
        // zero rows and returns false instead of overwriting.
        command.CommandText = """
            INSERT INTO ixban_local_user (slot, user_id, user_name, salt, password_hash, iterations)
            VALUES (1, $id, $name, $salt, $hash, $iterations)
            ON CONFLICT (slot) DO NOTHING;
            """;
        // The id is made here, not by PrepareUser, and password changes keep it.
        command.Parameters.AddWithValue("$id", Guid.NewGuid().ToString());
        command.Parameters.AddWithValue("$name", user.Name);
        command.Parameters.AddWithValue("$salt", user.Salt);
        command.Parameters.AddWithValue("$hash", user.PasswordHash);
        command.Parameters.AddWithValue("$iterations", PasswordIterations);
        return command.ExecuteNonQuery() == 1;
    }

    public string? Authenticate(string userName, ReadOnlySpan<char> password)
    {
        // Overlong input is refused before PBKDF2 runs. The name is compared trimmed and
        // case-insensitively, so " Admin " matches a stored "admin".
        if (password.Length > 256) return null;
        var credential = ReadCredential();
        return credential is not null
            && string.Equals(credential.User.Name, userName.Trim(), StringComparison.OrdinalIgnoreCase)
            && Matches(credential, password)
            ? credential.User.Name
            : null;
    }

    internal bool TryChangePassword(LocalUser user, ReadOnlySpan<char> currentPassword, ReadOnlySpan<char> newPassword)
    {
        // The current password is only capped, not held to the minimum, because it just has to
        // match what is stored.
        if (currentPassword.Length > 256 || !IsValidPassword(newPassword)) return false;
        var credential = ReadCredential();
        // Requiring the same id ties the change to the account the caller already holds.
        if (credential is null || credential.User.Id != user.Id || !Matches(credential, currentPassword))
            return false;
        var salt = RandomNumberGenerator.GetBytes(16);
        var hash = HashPassword(newPassword, salt, PasswordIterations);
        try
        {
            using var connection = Open();
            using var command = connection.CreateCommand();
            // Matching on the old salt and hash turns this into a compare-and-swap: if another
            // change landed after ReadCredential, no row matches and the method returns false.
            command.CommandText = """
                UPDATE ixban_local_user SET salt = $salt, password_hash = $hash, iterations = $iterations
                WHERE slot = 1 AND user_id = $id AND salt = $oldSalt AND password_hash = $oldHash;
                """;
            command.Parameters.AddWithValue("$id", user.Id);
            command.Parameters.AddWithValue("$salt", salt);
            command.Parameters.AddWithValue("$hash", hash);
            command.Parameters.AddWithValue("$iterations", PasswordIterations);
            command.Parameters.AddWithValue("$oldSalt", credential.Salt);
            command.Parameters.AddWithValue("$oldHash", credential.Hash);
            return command.ExecuteNonQuery() == 1;
        }
        finally
        {
            // The derived hash is wiped whether the update succeeded or threw.
            CryptographicOperations.ZeroMemory(hash);
        }
    }

    private StoredCredential? ReadCredential()
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT user_id, user_name, salt, password_hash, iterations FROM ixban_local_user WHERE slot = 1;";
        using var reader = command.ExecuteReader();
        // Salt and hash come back from the BLOB columns as byte arrays.
        return reader.Read()
            ? new StoredCredential(
                new LocalUser(reader.GetString(0), reader.GetString(1)),
                (byte[])reader.GetValue(2), (byte[])reader.GetValue(3), reader.GetInt32(4))
            : null;
    }

    private static bool Matches(StoredCredential credential, ReadOnlySpan<char> password)
    {
        // Derives with the row's own salt and iterations, then zeroes the derived bytes after the
        // constant-time comparison.
        var actual = HashPassword(password, credential.Salt, credential.Iterations);
        try { return CryptographicOperations.FixedTimeEquals(actual, credential.Hash); }
        finally { CryptographicOperations.ZeroMemory(actual); }
    }

    private SqliteConnection Open()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        return connection;
    }

    /// <summary>
    /// Produces 32 bytes, the SHA-256 output size.
    /// </summary>
    private static byte[] HashPassword(ReadOnlySpan<char> password, byte[] salt, int iterations)
        => Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA256, 32);

    private sealed record StoredCredential(LocalUser User, byte[] Salt, byte[] Hash, int Iterations);
}
