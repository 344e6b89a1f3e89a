/*
 * Installs and repairs the tablet package that ships inside this build in the simulator's
 * Community folder. Read finds that folder through the simulator's UserCfg.opt, reads the manifest
 * versions of the bundled and installed copies, and notes whether the sim process is running.
 * Decide turns that state into a Need without touching the disk, and Check chains the two. Install
 * rechecks the same preconditions and hands off to Replace, which stages a copy beside the target,
 * swaps names and writes the manifest and layout last. Recover and Discard share the .new and .old
 * sibling-folder names, so an install left half done is cleared or rolled back by the next
 * Replace, or by the next Read while the sim is closed.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BelveRo.App;

/// <summary>The companion's tablet app's look on this desktop: bundled with the build, offered when needed (<see cref="Check"/>).</summary>
public static partial class EfbInstall
{
    /// <summary>The package's folder name.</summary>
    public const string PackageName = "charterinc-efb-companion";

    // Working folders an install uses inside the Community folder: the staged copy is written here, the last install is set aside
    // here until the staged copy has taken its name. <see cref="Read"/> clears what an interrupted install left.
    internal const string StagingSuffix = ".new";
    internal const string OldSuffix = ".old";

    /// <summary>What this desktop copy knows about the tablet app: the version it carries, the one installed.</summary>
    public readonly record struct State(string? Bundled, string? Installed, bool CommunityFound, bool SimRunning, bool UnreadableCopy = false);

    /// <summary>What should happen, decided from the state and whether this version was declined ("remind me in this release").</summary>
    public enum Need { None, FirstInstall, Update, Repair, SimRunning, NoSim }

    /// <summary>The bundled package inside this build.</summary>
    public static string Bundled => Path.Combine(AppContext.BaseDirectory, "efb", PackageName);

    /// <summary>The Community folder MSFS 2024 reads, or null if this machine hasn't run MSFS 2024 (or hasn't put it anywhere else).</summary>
    /// <remarks>
    /// Found where the sim puts it: its config (<c>UserCfg.opt</c>) names the folder it reads packages from
    /// (<c>InstalledPackagesPath</c>), and that folder's Community subfolder is where the tablet app goes. The path is read as
    /// text, one matching line at a time.
    /// </remarks>
    public static string? CommunityFolder()
    {
        // The candidates are tried in order, and the first that names an existing Community folder
        // wins; a later file is read only if an earlier one is missing, unreadable or names no
        // existing folder.
        string[] optFiles =
        [
            // The sim's roaming settings folder first, then the Store package's local cache.
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Microsoft Flight Simulator 2024", "UserCfg.opt"),

            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Packages", "Microsoft.Limitless_8wekyb3d8bbwe", "LocalCache", "UserCfg.opt"),
        ];

        foreach (var optPath in optFiles.Where(File.Exists))
        {
            string[] lines;
            // A config that can't be read is skipped rather than ending the search, so a locked
            // file falls through to the next candidate.
            try
            { lines = File.ReadAllLines(optPath); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            { continue; }

            foreach (var line in lines)
            {
                // Only a line made of the key, whitespace and a quoted path matches: for
                // InstalledPackagesPath "D:\Sim", group 1 is D:\Sim and the folder checked is
                // D:\Sim\Community.
                var match = PackagesPath().Match(line);
                if (!match.Success)
                    continue;

                var community = Path.Combine(match.Groups[1].Value, "Community");
                // A named folder with no Community subfolder is passed over, and the scan goes on
                // through later lines and files.
                if (Directory.Exists(community))
                    return community;
            }
        }

        // Null means no candidate config named an existing Community folder; Read reports that as
        // CommunityFound false and Install throws.
        return null;
    }

    [GeneratedRegex("^\\s*InstalledPackagesPath\\s+\"(.+)\"\\s*$")]
    private static partial Regex PackagesPath();

    /// <summary>The version named in a package's manifest, or null when it isn't there or isn't readable.</summary>
    public static string? VersionOf(string packageFolder)
    {
        var manifest = Path.Combine(packageFolder, "manifest.json");
        // A missing, unreadable or malformed manifest gives null, as does a root that isn't an
        // object or a package_version that isn't a string; callers read null as no usable copy.
        try
        {
            if (!File.Exists(manifest))
                return null;

            // The document is disposed on return because JsonDocument holds pooled buffers.
            using var json = JsonDocument.Parse(File.ReadAllText(manifest));
            return json.RootElement.ValueKind == JsonValueKind.Object
                && json.RootElement.TryGetProperty("package_version", out var version)
                && version.ValueKind == JsonValueKind.String
                    ? version.GetString() : null;
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
        { return null; }
    }

    /// <summary>True while an MSFS 2024 process is running.</summary>
    public static bool SimRunning()
    {
        // Only the count is needed, so every Process handle is released at once; the array's
        // length is still valid after disposal.
        var sims = Process.GetProcessesByName("FlightSimulator2024");
        foreach (var sim in sims)
            sim.Dispose();
        return sims.Length > 0;
    }

    /// <summary>What should happen about the tablet app right now, given whether the current version has been declined.</summary>
    public static Need Check(bool laterHere) => Decide(Read(), laterHere);

    /// <summary>Measures the two copies and whether the sim is running; the half that touches the disk, kept apart from <see cref="Decide"/>.</summary>
    public static State Read()
    {
        // Without a bundled version nothing else is measured, since Decide returns None for such a
        // state anyway.
        var bundled = VersionOf(Bundled);
        if (bundled is null)
            return new State(null, null, false, false);

        // No Community folder leaves CommunityFound false, which Decide turns into NoSim.
        var community = CommunityFolder();
        if (community is null)
            return new State(bundled, null, false, false);

        var simRunning = SimRunning();

        // Left in the Community folder by an earlier install that stopped mid-way. With the sim closed, what's there is this
        // machine's own interrupted install, and it is put right before the installed copy is read.
        var folder = Path.Combine(community, PackageName);
        // Recovery moves and deletes folders, so it is skipped while the simulator runs, and the
        // copy is then reported as it stands.
        if (!simRunning)
            Recover(folder);

        // Read after Recover, so a copy rolled back from the .old folder is the version reported.
        var installed = VersionOf(folder);

        // A folder that's on disk but whose manifest names no version is recorded apart from one that isn't there.
        return new State(bundled, installed, community is not null, simRunning,
            UnreadableCopy: installed is null && Directory.Exists(folder));
    }

    /// <summary>What <see cref="Check"/> decides. Nothing when the bundled copy isn't a release or the installed one is current;
    /// "later here" suppresses every other result.</summary>
    public static Need Decide(State state, bool laterHere)
    {
        // A bundled version that ReleaseVersion.IsVersion rejects means nothing is offered,
        // whatever is installed.
        if (state.Bundled is null || !ReleaseVersion.IsVersion(state.Bundled))
            return Need.None;

        // An installed copy whose version isn't one is treated like an unreadable copy and repaired.
        var installedUsable = state.Installed is null || ReleaseVersion.IsVersion(state.Installed);
        var unreadableCopy = state.UnreadableCopy || (state.Installed is not null && !installedUsable);
        // An installed copy that Newer doesn't rank below the bundled one needs nothing; for
        // example bundled 1.4.0 over installed 1.4.0 stops here, while over 1.3.0, or over an
        // installed value that isn't a version, it goes on.
        if (!unreadableCopy && state.Installed is not null && !Newer(state.Bundled, state.Installed))
            return Need.None;

        // Checked only after the up-to-date test, so a declined version silences the offer but
        // never changes which one would have been made.
        if (laterHere)
            return Need.None;

        // A missing Community folder outranks a running sim, and both outrank the kind of install,
        // so the blocker is reported before the action.
        if (!state.CommunityFound)
            return Need.NoSim;

        if (state.SimRunning)
            return Need.SimRunning;

        // Repair outranks Update whenever the installed copy is unreadable or its version isn't
        // one.
        return unreadableCopy ? Need.Repair : state.Installed is null ? Need.FirstInstall : Need.Update;
    }

    /// <summary>True when the version the user declined "remind me" under is this build's own: "Later" stays quiet about it.</summary>
    public static bool LaterHere(string? laterAt, string current)
        => !string.IsNullOrWhiteSpace(laterAt) && string.Equals(laterAt.Trim(), current, StringComparison.OrdinalIgnoreCase);

    /// <summary>Puts the bundled package in the Community folder. Returns the installed folder. Throws a message worth showing.</summary>
    public static string Install()
    {
        // The preconditions Read and Decide looked at are checked again at the moment of install,
        // each with a message meant for display.
        var community = CommunityFolder()
            ?? throw new InvalidOperationException("MSFS 2024's Community folder wasn't found.");

        if (SimRunning())
            throw new InvalidOperationException("MSFS 2024 is running: close it first, since it reads its Community folder only as it starts.");

        if (VersionOf(Bundled) is null)
            throw new InvalidOperationException("This build doesn't carry the tablet app (a development build).");

        var target = Path.Combine(community, PackageName);
        Replace(Bundled, target);
        return target;
    }

    /// <summary>
    /// Puts the package at the target's name only once its copy is on disk, and leaves whatever was installed before standing
    /// untouched until then. The staged folder is written under a suffixed name without its manifest and layout, takes the target's
    /// name, and only then gets those two files, so an interrupted install leaves a copy <see cref="Recover"/> can put right.
    /// </summary>
    internal static void Replace(string package, string target)
    {
        // Both working names are siblings of the target in the Community folder, so each
        // Directory.Move below renames within one parent folder.
        var staging = target + StagingSuffix;
        var old = target + OldSuffix;

        // A working folder an earlier install left behind is cleared first; if one can't be cleared, the install stops untouched
        // and the target's copy stands.
        Recover(target);
        // If Recover couldn't remove a leftover, staging or renaming onto it would collide, so the
        // install stops before writing anything.
        if (Directory.Exists(staging) || Directory.Exists(old))
            throw new IOException("A folder an earlier install of the tablet app left in the Community folder is in use, so this one "
                + "can't go in. Close what holds it (Explorer, an antivirus scan) and try again.");

        bool hasOld;

        // Everything except manifest.json and layout.json is staged; a staged or half-moved folder
        // without a manifest has no readable version, which is what Recover decides by.
        try
        { Copy(package, staging, PackageFiles); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Best-effort clean-up of the partial copy (a new folder, so nothing readable is lost); the target stays as it was.
            Discard(staging);
            throw;
        }

        // Checked only after staging, so the installed copy keeps its name for the whole copy.
        hasOld = Directory.Exists(target);

        if (hasOld)
        {
            try
            { Directory.Move(target, old); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Best-effort: whatever clean-up missed is cleared by the next install's Recover.
                Discard(staging);
                throw;
            }
        }

        // From the move above until this rename succeeds the target name is empty; if the rename
        // fails, the set-aside copy is moved back.
        try
        { Directory.Move(staging, target); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // The old copy is put back, so the machine is as it was before.
            if (hasOld)
                Move(old, target);

            Discard(staging);
            throw;
        }

        // The rename put the folder in its place; the manifest and layout go in last.
        try
        {
            // Writing the manifest last means the new copy reports a version only once every other
            // file is in place.
            foreach (var name in PackageFiles)
                CopyFile(Path.Combine(package, name), Path.Combine(target, name));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Best-effort restore of what the install had in place; next install's Recover clears whatever remains.
            Recover(target);
            throw;
        }

        // The set-aside copy is dropped only after the new one is complete; if this delete fails,
        // a later Recover finds a readable target and removes the .old folder then.
        Discard(old);
    }

    /// <summary>
    /// Sheds the working folders an earlier install stopped in the middle of. The staged copy always goes. A set-aside copy goes back
    /// to the target's name when the target has no readable version and the set-aside one has; otherwise it goes too.
    /// </summary>
    internal static void Recover(string target)
    {
        var staging = target + StagingSuffix;
        var old = target + OldSuffix;

        // The staged copy is never kept: it is written without a manifest, so it can't be a
        // complete install.
        Discard(staging);

        if (!Directory.Exists(old))
            return;

        // For example, an install stopped after the target went to .old, or after the rename but
        // before the manifest, leaves a target with no version and a readable .old, so the target
        // is cleared and .old renamed back; otherwise .old is removed.
        if (VersionOf(target) is null && VersionOf(old) is not null)
        {
            // Move runs only once Discard reports nothing left at the target name, since
            // Directory.Move can't rename onto an existing folder.
            if (Discard(target))
                Move(old, target);
        }
        else
        {
            Discard(old);
        }
    }

    /// <summary>
    /// Removes a working folder and everything in it, including read-only files, so that nothing left behind reads as a mangled copy
    /// to <see cref="Recover"/>. True when there's no folder left.
    /// </summary>
    static bool Discard(string folder)
    {
        // A missing folder counts as success, so callers can discard without checking first.
        if (!Directory.Exists(folder))
            return true;

        try
        {
            if ((File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0)
            {
                // A link in the Community folder: only the link is removed, the target is someone else's folder.
                Directory.Delete(folder);
                return true;
            }

            // The manifest first: it's the one file that says the folder was an install. If it can't go, the folder stays
            // recognizable and the next Recover retries it.
            var signature = Path.Combine(folder, "manifest.json");
            if (File.Exists(signature))
            {
                // The read-only mark is cleared first, so the delete doesn't throw
                // UnauthorizedAccessException on it.
                File.SetAttributes(signature, FileAttributes.Normal);
                File.Delete(signature);
            }

            var options = new EnumerationOptions
            {
                RecurseSubdirectories = true,

                // A nested link is never followed into the folder it points to.
                AttributesToSkip = FileAttributes.ReparsePoint,
                IgnoreInaccessible = true,
            };

            // A recursive delete fails on read-only files, so every reachable entry is set to
            // Normal first; entries the enumeration can't reach may still make the delete fail,
            // which returns false.
            foreach (var entry in Directory.EnumerateFileSystemEntries(folder, "*", options))
                File.SetAttributes(entry, FileAttributes.Normal);

            File.SetAttributes(folder, FileAttributes.Normal);
            Directory.Delete(folder, true);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // False leaves the folder in place for a later Recover; Replace then finds it still
            // there and stops.
            return false;
        }
    }

    /// <summary>Moves a folder and everything in it. False when it couldn't be moved.</summary>
    static bool Move(string from, string to)
    {
        try
        {
            Directory.Move(from, to);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A failure is reported only as false; Replace's rollback and Recover ignore it, which
            // leaves the .old folder for a later Recover.
            return false;
        }
    }

    /// <summary>Copies a folder's files and folders, overwriting what's there, leaving out the top-level files named in <paramref name="skip"/>.</summary>
    static void Copy(string from, string to, IReadOnlyCollection<string>? skip = null)
    {
        Directory.CreateDirectory(to);

        foreach (var file in Directory.EnumerateFiles(from))
        {
            // skip applies only at this level: the recursive call passes none, so a manifest.json
            // inside a subfolder is still copied.
            if (skip is null || !skip.Contains(Path.GetFileName(file), StringComparer.OrdinalIgnoreCase))
                CopyFile(file, Path.Combine(to, Path.GetFileName(file)));
        }

        foreach (var directory in Directory.EnumerateDirectories(from))
            Copy(directory, Path.Combine(to, Path.GetFileName(directory)));
    }

    /// <summary>Copies a file over a target that may be read-only, leaving the target without the read-only mark the source file carries.</summary>
    static void CopyFile(string from, string to)
    {
        File.Copy(from, to, overwrite: true);
        // Resetting the attributes means a later overwrite or Discard doesn't meet a read-only
        // file.
        File.SetAttributes(to, FileAttributes.Normal);
    }

    /// <summary>True when <paramref name="candidate"/> is a later release than <paramref name="current"/>.</summary>
    public static bool Newer(string candidate, string current)
        => ReleaseVersion.Compare(candidate, current) is { } order ? order > 0 : ReleaseVersion.IsVersion(candidate) && !ReleaseVersion.IsVersion(current);

    /// <summary>
    /// Held back from the staged copy by Copy, which matches them ignoring case, and copied in this
    /// order only after the rename in Replace.
    /// </summary>
    static readonly string[] PackageFiles = ["layout.json", "manifest.json"];
}
