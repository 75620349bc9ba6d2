/*
 * Works out where the app's SQLite database lives under the user's application data folder and
 * prepares that location before a connection string is handed out. Reading
 * DatabaseConnectionString creates the folder. If no database is there yet, it copies the first
 * cyredor.db it finds beside the executable or in the current working directory, together with
 * that file's -wal and -shm companions. Because an existing target file ends the copy step, each
 * later read leaves the database alone.
 */
using System.IO;
using Microsoft.Data.Sqlite;

namespace CyreDor.Infrastructure.Data;

public static class CyreDorDataPaths
{
    private const string AppFolderName = "CyreDor";
    private const string DataFolderName = "Data";
    private const string DatabaseFileName = "cyredor.db";

    /// <summary>
    /// On Windows this resolves to the roaming folder, so the database ends up at
    /// %APPDATA%\CyreDor\Data\cyredor.db.
    /// </summary>
    public static string AppDataDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppFolderName);

    public static string DataDirectory => Path.Combine(AppDataDirectory, DataFolderName);

    public static string DatabasePath => Path.Combine(DataDirectory, DatabaseFileName);

    public static string DatabaseConnectionString
    {
        get
        {
            // Every read of this property touches the disk, because it creates the directory and
            // checks for a legacy copy.
            EnsureUserDataStorage();
            return new SqliteConnectionStringBuilder
            {
                DataSource = DatabasePath
            }.ToString();
        }
    }

    public static void EnsureUserDataStorage()
    {
        Directory.CreateDirectory(DataDirectory);
        CopyLegacyDatabaseIfNeeded();
    }

    private static void CopyLegacyDatabaseIfNeeded()
    {
        // An existing database is never overwritten by an older copy.
        if (File.Exists(DatabasePath))
        {
            return;
        }

        foreach (var legacyDatabasePath in GetLegacyDatabaseCandidates())
        {
            // A candidate is skipped when it resolves to the target file itself, for example when
            // the working directory is the data folder.
            if (!File.Exists(legacyDatabasePath) || IsSamePath(legacyDatabasePath, DatabasePath))
            {
                continue;
            }

            File.Copy(legacyDatabasePath, DatabasePath);
            // The WAL file can hold committed changes not yet merged into the main file, so
            // copying only cyredor.db could lose data.
            CopyLegacySidecarFileIfExists(legacyDatabasePath, "-wal");
            CopyLegacySidecarFileIfExists(legacyDatabasePath, "-shm");
            return;
        }
    }

    private static IEnumerable<string> GetLegacyDatabaseCandidates()
    {
        // The executable's folder is checked before the working directory, and the first one that
        // exists wins.
        yield return Path.Combine(AppContext.BaseDirectory, DatabaseFileName);
        yield return Path.Combine(Environment.CurrentDirectory, DatabaseFileName);
    }

    private static void CopyLegacySidecarFileIfExists(string legacyDatabasePath, string suffix)
    {
        var legacySidecarPath = legacyDatabasePath + suffix;
        if (!File.Exists(legacySidecarPath))
        {
            return;
        }

        var newSidecarPath = DatabasePath + suffix;
        if (!File.Exists(newSidecarPath))
        {
            File.Copy(legacySidecarPath, newSidecarPath);
        }
    }

    private static bool IsSamePath(string left, string right)
    {
        // Case and trailing separators are ignored, so C:\App\cyredor.db and c:\app\cyredor.db
        // count as the same path.
        return string.Equals(
            Path.GetFullPath(left).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
            Path.GetFullPath(right).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
            StringComparison.OrdinalIgnoreCase);
    }
}
