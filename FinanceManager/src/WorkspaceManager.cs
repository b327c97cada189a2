/*
 * Manages a workspace folder that holds an SQLite database and finds, import and export
 * subfolders, plus a per-user JSON settings file that stores the selected workspace path and three
 * boolean preferences. Creating, opening and copying a workspace each build or validate it and
 * then write its root path to the settings, so that TryLoadActive can restore it on a later start.
 * Validation opens the existing database without permission to create it, runs an integrity check
 * and compares the stored schema version. Every settings change reads the current record, replaces
 * one property with a `with` expression and writes the result through a temporary file. A failed
 * create or copy deletes the database folder and the three subfolders before the exception is
 * rethrown.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace Finance.Manager
{
    public sealed class WorkspaceManager
    {
        /// <summary>
        /// Written into app_metadata on create and compared ordinally on validation, so a database
        /// that stores any other value, or none, is rejected.
        /// </summary>
        private const string SchemaVersion = "1";
        /// <summary>
        /// Used only for writing; reading calls the serializer with its default options.
        /// </summary>
        private static readonly JsonSerializerOptions SerializerOptions = new()
        {
            WriteIndented = true,
        };

        private readonly string _settingsPath;

        /// <summary>
        /// Runs once, before the first instance or static member is used. On macOS the application
        /// base directory is passed so that a bundle outside /Applications can keep its workspace
        /// next to itself; on other systems null forces the Documents fallback. Batteries_V2.Init
        /// sets up the SQLitePCL native provider before any connection in this class is opened.
        /// </summary>
        static WorkspaceManager()
        {
            DefaultWorkspacePath = ResolveDefaultWorkspacePath(OperatingSystem.IsMacOS() ? AppContext.BaseDirectory : null, Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.DoNotVerify));
            Batteries_V2.Init();
        }

        public WorkspaceManager(string settingsPath = null)
        {
            // A null argument selects the per-user application data folder, so callers may pass
            // another path, for example to keep settings separate.
            _settingsPath = settingsPath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "IXBAN", "settings.json");
        }

        /// <summary>
        /// A missing settings file, as on a first start, returns false with a null error. A file
        /// without a path, or any I/O, JSON, validation or SQLite failure, returns false with a
        /// message. True is returned only after ValidateExisting succeeds, which also recreates
        /// missing subfolders; the selection is not written again.
        /// </summary>
        public bool TryLoadActive(out WorkspaceInfo workspace, out string error)
        {
            workspace = null;
            error = null;

            if (!File.Exists(_settingsPath))
            {
                return false;
            }

            try
            {
                // A file that contains only the JSON literal null deserializes to null, which the
                // null-conditional check below treats as an empty path.
                WorkspaceSettings settings = JsonSerializer.Deserialize<WorkspaceSettings>(File.ReadAllText(_settingsPath));
                if (string.IsNullOrWhiteSpace(settings?.WorkspacePath))
                {
                    error = "In den Programmeinstellungen ist kein Workspace eingetragen.";
                    return false;
                }

                workspace = ValidateExisting(settings.WorkspacePath, createMissingFolders: true);
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException or SqliteException)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// A missing file, a missing property or an unreadable or invalid file all yield true, so
        /// simulation is on unless it was explicitly saved as false.
        /// </summary>
        public bool LoadSimulationEnabled()
        {
            try
            {
                return ReadSettings()?.SimulationEnabled ?? true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                return true;
            }
        }

        /// <summary>
        /// Not guarded: read and write errors propagate, so a corrupt settings file makes this
        /// throw a JsonException instead of overwriting the file.
        /// </summary>
        public void SaveSimulationEnabled(bool enabled)
        {
            WorkspaceSettings settings = ReadSettings() ?? new WorkspaceSettings();
            WriteSettings(settings with { SimulationEnabled = enabled });
        }

        public bool LoadTransactionChartVisible()
        {
            try
            {
                return ReadSettings()?.TransactionChartVisible ?? true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                return true;
            }
        }

        public void SaveTransactionChartVisible(bool visible)
        {
            WorkspaceSettings settings = ReadSettings() ?? new WorkspaceSettings();
            WriteSettings(settings with { TransactionChartVisible = visible });
        }

        /// <summary>
        /// Unlike the other two preferences this defaults to off: only a stored true enables it,
        /// while null, a missing file or a read error give false.
        /// </summary>
        public bool LoadAutomaticUpdateCheckEnabled()
        {
            try
            {
                return ReadSettings()?.AutomaticUpdateCheckEnabled == true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                return false;
            }
        }

        public void SaveAutomaticUpdateCheckEnabled(bool enabled)
        {
            WorkspaceSettings settings = ReadSettings() ?? new WorkspaceSettings();
            WriteSettings(settings with { AutomaticUpdateCheckEnabled = enabled });
        }

        internal static string DefaultWorkspacePath { get; }

        /// <summary>
        /// Example: a base directory of /Users/x/Downloads/App.app/Contents/MacOS gives
        /// /Users/x/Downloads/Workspace. The same bundle in /Applications, in any folder below it
        /// (compared case-insensitively), or under a path containing /AppTranslocation/ (compared
        /// case-sensitively) falls back to Documents/IXBAN/Arbeitsbereich.
        /// </summary>
        internal static string ResolveDefaultWorkspacePath(string applicationBaseDirectory, string documentsDirectory)
        {
            if (applicationBaseDirectory is not null)
            {
                DirectoryInfo macOsDir = new(applicationBaseDirectory);
                if (macOsDir.Name == "MacOS" &&
                    macOsDir.Parent is { Name: "Contents" } contentsDir &&
                    contentsDir.Parent is { } bundleDir &&
                    bundleDir.Extension.Equals(".app", StringComparison.OrdinalIgnoreCase) &&
                    bundleDir.Parent is { } containerDir &&
                    !containerDir.FullName.Equals("/Applications", StringComparison.OrdinalIgnoreCase) &&
                    !containerDir.FullName.StartsWith("/Applications/", StringComparison.OrdinalIgnoreCase) &&
                    !containerDir.FullName.Contains("/AppTranslocation/", StringComparison.Ordinal))
                {
                    return Path.Combine(containerDir.FullName, "Workspace");
                }
            }

            return Path.Combine(documentsDirectory, "IXBAN", "Arbeitsbereich");
        }

        public WorkspaceInfo CreateNew(string rootPath)
        {
            return CreateNew(rootPath, null);
        }

        /// <summary>
        /// Steps run in this order: the target must exist and be empty, the folders are created,
        /// the database is created with its metadata, the optional user is created, and the
        /// selection is saved. Any exception, including a failure to write the settings, triggers
        /// cleanup and a rethrow; the root folder itself is left in place.
        /// </summary>
        internal WorkspaceInfo CreateNew(string rootPath, PreparedLocalUser user)
        {
            EnsureEmptyTarget(rootPath);
            WorkspaceInfo workspace = WorkspaceInfo.FromRoot(rootPath);
            // The database folder is taken from the directory part of the database file path,
            // since ReadWriteCreate creates the file but not its folder.
            Directory.CreateDirectory(Path.GetDirectoryName(workspace.DatabasePath));
            Directory.CreateDirectory(workspace.FindsPath);
            Directory.CreateDirectory(workspace.ImportPath);
            Directory.CreateDirectory(workspace.ExportPath);

            try
            {
                using SqliteConnection connection = OpenDatabase(workspace.DatabasePath, create: true);
                using SqliteCommand command = connection.CreateCommand();
                command.CommandText = """
                    CREATE TABLE app_metadata (
                        key TEXT NOT NULL PRIMARY KEY,
                        value TEXT NOT NULL
                    );
                    INSERT INTO app_metadata (key, value) VALUES ('schema_version', $schemaVersion);
                    """;
                command.Parameters.AddWithValue("$schemaVersion", SchemaVersion);
                command.ExecuteNonQuery();
                // Runs after the schema is written; a false result is turned into an exception so
                // that the catch block removes the half-built workspace.
                if (user is not null && !new LocalAuthenticationService(workspace).TryCreateUser(user))
                {
                    throw new InvalidOperationException("Der lokale Benutzer konnte nicht angelegt werden.");
                }

                SaveSelection(workspace);
                return workspace;
            }
            catch
            {
                TryRemoveNewWorkspaceContents(workspace);
                throw;
            }
        }

        public WorkspaceInfo OpenExisting(string rootPath)
        {
            WorkspaceInfo workspace = ValidateExisting(rootPath, createMissingFolders: true);
            SaveSelection(workspace);
            return workspace;
        }

        /// <summary>
        /// The source is validated without creating folders, so a source missing a subfolder fails
        /// before anything is copied. The copy is validated again, allowing missing folders to be
        /// created, and only then becomes the selection.
        /// </summary>
        public WorkspaceInfo CopyCurrent(WorkspaceInfo current, string targetRootPath)
        {
            ValidateExisting(current.RootPath, createMissingFolders: false);
            EnsureEmptyTarget(targetRootPath);
            WorkspaceInfo target = WorkspaceInfo.FromRoot(targetRootPath);

            try
            {
                CopyDirectory(current.RootPath, target.RootPath);
                WorkspaceInfo copied = ValidateExisting(target.RootPath, createMissingFolders: true);
                SaveSelection(copied);
                return copied;
            }
            catch
            {
                TryRemoveNewWorkspaceContents(target);
                throw;
            }
        }

        /// <summary>
        /// Checks run in this order: the directory exists, the database file exists, quick_check
        /// reports ok, the schema version matches, and finally the subfolders are present. The file
        /// check must come first because opening with ReadWrite will not create a missing file.
        /// </summary>
        private static WorkspaceInfo ValidateExisting(string rootPath, bool createMissingFolders)
        {
            if (string.IsNullOrWhiteSpace(rootPath) || !Directory.Exists(rootPath))
            {
                throw new InvalidOperationException("Der ausgewählte Workspace existiert nicht.");
            }

            WorkspaceInfo workspace = WorkspaceInfo.FromRoot(rootPath);
            if (!File.Exists(workspace.DatabasePath))
            {
                throw new InvalidOperationException("Die Datei db/finance-manager.db wurde nicht gefunden.");
            }

            using SqliteConnection connection = OpenDatabase(workspace.DatabasePath, create: false);
            using (SqliteCommand integrityCommand = connection.CreateCommand())
            {
                integrityCommand.CommandText = "PRAGMA quick_check;";
                // ExecuteScalar returns the first column of the first row; quick_check returns a
                // single row of ok when no problems are found.
                string result = integrityCommand.ExecuteScalar()?.ToString();
                if (!string.Equals(result, "ok", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("Die SQLite-Datenbank ist beschädigt oder nicht lesbar.");
                }
            }

            using (SqliteCommand versionCommand = connection.CreateCommand())
            {
                // A database without an app_metadata table throws a SqliteException here; a table
                // without the row gives null, which is reported as unbekannt.
                versionCommand.CommandText = "SELECT value FROM app_metadata WHERE key = 'schema_version';";
                string version = versionCommand.ExecuteScalar()?.ToString();
                if (!string.Equals(version, SchemaVersion, StringComparison.Ordinal))
                {
                    throw new InvalidOperationException($"Die Datenbankversion '{version ?? "unbekannt"}' wird nicht unterstützt.");
                }
            }

            EnsureFolder(workspace.FindsPath, createMissingFolders, "finds");
            EnsureFolder(workspace.ImportPath, createMissingFolders, "import");
            EnsureFolder(workspace.ExportPath, createMissingFolders, "export");
            return workspace;
        }

        /// <summary>
        /// The caller owns the returned open connection and must dispose it.
        /// </summary>
        private static SqliteConnection OpenDatabase(string databasePath, bool create)
        {
            SqliteConnectionStringBuilder builder = new()
            {
                DataSource = databasePath,
                Mode = create ? SqliteOpenMode.ReadWriteCreate : SqliteOpenMode.ReadWrite,
            };
            SqliteConnection connection = new(builder.ToString());
            connection.Open();
            return connection;
        }

        /// <summary>
        /// Reading the current record first keeps the stored preferences when only the path
        /// changes.
        /// </summary>
        private void SaveSelection(WorkspaceInfo workspace)
        {
            WorkspaceSettings settings = ReadSettings() ?? new WorkspaceSettings();
            WriteSettings(settings with { WorkspacePath = workspace.RootPath });
        }

        /// <summary>
        /// Returns null only when the file is missing; I/O and JSON errors propagate so that each
        /// caller decides whether to swallow them.
        /// </summary>
        private WorkspaceSettings ReadSettings()
        {
            if (!File.Exists(_settingsPath))
            {
                return null;
            }

            return JsonSerializer.Deserialize<WorkspaceSettings>(File.ReadAllText(_settingsPath));
        }

        /// <summary>
        /// The JSON is written in full to a .tmp file beside the target and then moved over it, so
        /// an interrupted write leaves the previous settings file in place; a leftover .tmp file is
        /// overwritten on the next save.
        /// </summary>
        private void WriteSettings(WorkspaceSettings settings)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_settingsPath));
            string temporaryPath = _settingsPath + ".tmp";
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(settings, SerializerOptions));
            File.Move(temporaryPath, _settingsPath, overwrite: true);
        }

        private static void EnsureEmptyTarget(string rootPath)
        {
            if (string.IsNullOrWhiteSpace(rootPath))
            {
                throw new InvalidOperationException("Es wurde kein Zielverzeichnis ausgewählt.");
            }

            if (!Directory.Exists(rootPath))
            {
                throw new InvalidOperationException("Das ausgewählte Zielverzeichnis existiert nicht.");
            }

            // Any entry, file or folder, counts as content and rejects the target.
            if (Directory.EnumerateFileSystemEntries(rootPath).Any())
            {
                throw new InvalidOperationException("Das Zielverzeichnis muss vollständig leer sein.");
            }
        }

        private static void EnsureFolder(string path, bool createMissingFolders, string displayName)
        {
            if (Directory.Exists(path))
            {
                return;
            }

            if (!createMissingFolders)
            {
                throw new InvalidOperationException($"Der Ordner {displayName} fehlt im Workspace.");
            }

            Directory.CreateDirectory(path);
        }

        /// <summary>
        /// Folders are created first so that empty source folders also appear in the copy. Files
        /// are copied without overwrite, so an existing target file would throw.
        /// </summary>
        private static void CopyDirectory(string sourceRoot, string targetRoot)
        {
            Directory.CreateDirectory(targetRoot);
            foreach (string directory in Directory.EnumerateDirectories(sourceRoot, "*", SearchOption.AllDirectories))
            {
                string relative = Path.GetRelativePath(sourceRoot, directory);
                Directory.CreateDirectory(Path.Combine(targetRoot, relative));
            }

            foreach (string source in Directory.EnumerateFiles(sourceRoot, "*", SearchOption.AllDirectories))
            {
                string relative = Path.GetRelativePath(sourceRoot, source);
                string target = Path.Combine(targetRoot, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(source, target, overwrite: false);
            }
        }

        /// <summary>
        /// Each known folder is deleted on its own; I/O and access errors are swallowed so that
        /// cleanup never replaces the exception the caller rethrows. Other files in the root are
        /// not touched.
        /// </summary>
        private static void TryRemoveNewWorkspaceContents(WorkspaceInfo workspace)
        {
            foreach (string directory in new[]
            {
                Path.GetDirectoryName(workspace.DatabasePath),
                workspace.FindsPath,
                workspace.ImportPath,
                workspace.ExportPath,
            })
            {
                try
                {
                    if (Directory.Exists(directory))
                    {
                        Directory.Delete(directory, recursive: true);
                    }
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }

        /// <summary>
        /// Nullable booleans tell "never saved" apart from false, which lets each Load method apply
        /// its own default.
        /// </summary>
        private sealed record WorkspaceSettings(string WorkspacePath = null, bool? SimulationEnabled = null, bool? TransactionChartVisible = null, bool? AutomaticUpdateCheckEnabled = null);
    }
}
