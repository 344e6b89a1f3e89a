/*
 * Works out where files live. Logs and the world database sit in a per-machine data directory,
 * saves and recordings in a per-account directory, and the bundled CSV content in the app folder.
 * ForDesktop picks the data directory from an environment override or local app data and requires
 * an account. Assigning AccountDirectory signs a pilot in. Until then, every account-based path
 * throws when an account is required.
 */
namespace BelveRo.Data;

public sealed class GamePaths
{
    /// <summary>
    /// Environment variable that, when set, names where this machine's game files live.
    /// </summary>
    public const string DataDirectoryVariable = "LANNETRO_DATA_DIR";

    /// <summary>
    /// Must be set when the object is created, and it never changes after that.
    /// </summary>
    public required string DataDirectory { get; init; }

    /// <summary>
    /// Where the built-in content (the CSVs) lives: the app folder, never the data
    /// directory.
    /// </summary>
    public string ContentDirectory { get; init; } = AppContext.BaseDirectory;

    /// <summary>
    /// Whether saves need a signed-in account.
    /// </summary>
    public bool RequireAccount { get; init; }

    /// <summary>
    /// Null means no one is signed in, which is what IsSignedIn reports.
    /// </summary>
    private string? _accountDirectory;

    /// <summary>
    /// Where the signed-in pilot's saves live. Throws while no one is signed in and an
    /// account is required, so every save-touching path is forced through the sign-in gate
    /// instead of silently sharing one database between accounts.
    /// </summary>
    public string AccountDirectory
    {
        // With RequireAccount false and no sign-in, saves fall back to the shared DataDirectory.
        get => _accountDirectory
            ?? (RequireAccount
                ? throw new InvalidOperationException("No account is signed in yet.")
                : DataDirectory);
        // The value is stored as given, with no checks; assigning null signs out again.
        set => _accountDirectory = value;
    }

    public bool IsSignedIn => _accountDirectory is not null;
    /// <summary>
    /// Logs and world.db depend only on DataDirectory, so they work before sign-in. Recordings and
    /// save.db go through AccountDirectory and can throw.
    /// </summary>
    public string LogDirectory => Path.Combine(DataDirectory, "logs");
    public string RecordingsDirectory => Path.Combine(AccountDirectory, "recordings");
    public string SaveDatabasePath => Path.Combine(AccountDirectory, "save.db");
    public string WorldDatabasePath => Path.Combine(DataDirectory, "world.db");
    /// <summary>
    /// For example, DataFile("x.csv") gives ContentDirectory/data/x.csv.
    /// </summary>
    public string DataFile(string name) => Path.Combine(ContentDirectory, "data", name);
    public string AircraftCsvPath => DataFile("aircraft_performance.csv");

    /// <summary>
    /// The desktop's data directory: the env var above wins when it is non-empty; otherwise
    /// the local application data folder is used.
    /// </summary>
    public static GamePaths ForDesktop()
    {
        // An empty variable counts as unset. A relative value is resolved against the current
        // working directory by GetFullPath.
        var injected = Environment.GetEnvironmentVariable(DataDirectoryVariable);
        return new GamePaths
        {
            DataDirectory = injected is { Length: > 0 }
                ? Path.GetFullPath(injected)
                : Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "BelveRo"),
            RequireAccount = true,
        };
    }
}
