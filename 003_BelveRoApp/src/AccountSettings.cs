/*
 * Keeps the player's sign-in identity, last seen sim activity time and first-day display choices
 * in a JSON file in the account directory, apart from the data directory. Save serializes the
 * whole instance with indentation and writes it through SafeFile under a static lock shared by
 * every instance. FirstLoad seeds a new instance from PlayerSettings only when the account and
 * data directories are the same folder. ForgetCompany resets the two first-day fields through Load
 * and Save and leaves the identity alone.
 */
using System.IO;
using System.Text.Json;

namespace BelveRo.App;

/// <summary>
/// What the player might not lose: who they are to Lannetro and what the sim last said happened, separate
/// from the universe. The old shape kept this (and the rest) in playersettings.json inside that folder, so
/// deleting the data folder or "starting over" took the login with it. This file still reads that old file
/// once, on first load, then lives on its own.
/// </summary>
public sealed partial class AccountSettings
{
    public string SimBriefIdentity { get; set; } = "";
    public DateTime LastSeenActivityUtc { get; set; }

    /// <summary>
    /// The player pins their finished first day out of view once they have sent its report on. Off until
    /// then.
    /// </summary>
    public bool FirstDayHidden { get; set; }

    /// <summary>
    /// The first time the player looked at their report on the first day, so no screen says a report is
    /// there once they have looked. Null until then.
    /// </summary>
    public DateTime? FirstReportReadUtc { get; set; }

    /// <summary>
    /// One lock for all instances, so two saves from different threads cannot interleave their file
    /// write and cache update.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };
    /// <summary>
    /// Null until the first Save in this process; afterwards it holds the path, the file's write
    /// time and the exact text written.
    /// </summary>
    private static (string Path, DateTime Stamp, string Text)? _cached;

    private static string PathName => Path.Combine(AppPaths.AccountDirectory, "account-settings.json");

    /// <summary>
    /// First time running inside an existing install: copy what the old file held. The old file keeps its
    /// copy too.
    /// </summary>
    private static AccountSettings FirstLoad()
    {
        // Both paths are made absolute, stripped of a trailing separator and compared ignoring
        // case. So "C:\Data\" and "c:\data" count as the same folder. Any other folder means a
        // separate company, which starts from defaults without reading the old file.
        if (!string.Equals(Path.GetFullPath(AppPaths.AccountDirectory).TrimEnd(Path.DirectorySeparatorChar),
            Path.GetFullPath(AppPaths.DataDirectory).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            return new();          // a company of their own, fresh
        var old = PlayerSettings.Load();
        var settings = new AccountSettings
        {
            SimBriefIdentity = old.SimBriefIdentity,
            LastSeenActivityUtc = old.LastSeenActivityUtc
        };
        // Only IO and access errors are swallowed, so the copied values are still returned for
        // this run even if they could not be written.
        try { settings.Save(); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        return settings;
    }

    /// <summary>
    /// "This is not my company any more": puts the first-day screens back. Nothing to do when the player
    /// never hid or read them, so that case is one check and no write. It never touches the login, which
    /// is the point of the file.
    /// </summary>
    public static void ForgetCompany()
    {
        var account = Load();
        // When both fields are already at their defaults, the file is not rewritten.
        if (!account.FirstDayHidden && account.FirstReportReadUtc == null) return;
        account.FirstDayHidden = false;
        account.FirstReportReadUtc = null;
        account.Save();
    }

    public void Save()
    {
        var path = PathName;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var text = JsonSerializer.Serialize(this, Indented);
        // Serialization happens outside the lock. Only the write and the cache update are inside
        // it, so the cached stamp and text always describe the write just made.
        lock (Gate)
        {
            SafeFile.Write(path, text);
            _cached = (path, File.GetLastWriteTimeUtc(path), text);
        }
    }
}
