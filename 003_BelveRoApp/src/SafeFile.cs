/*
 * Saves and reads JSON stores so that a save cut off midway can be recovered. Write puts the text
 * in a .tmp file, flushes it to disk, then swaps it in and keeps the previous file as .bak.
 * Recover runs after a read fails, or to pick up a leftover temp: it sets the failed file aside as
 * .bad, tries .tmp before .bak, and writes the first copy that parses back to the real path. Every
 * companion path is the real path with a suffix added.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using Serilog;

namespace BelveRo.App;

/// <summary>
/// JSON stores that survive their own save going half way through: a file cut off mid-write would
/// otherwise start the next run as empty as a first start, with nothing to say why.
/// </summary>
internal static class SafeFile
{
    /// <summary>What is written to, before it replaces the real file.</summary>
    public static string TempOf(string path) => path + ".tmp";

    /// <summary>The last file that was known good, a write older.</summary>
    public static string BackupOf(string path) => path + ".bak";

    /// <summary>Where a file that won't parse is set aside to.</summary>
    public static string DamagedOf(string path) => path + ".bad";

    /// <summary>
    /// There is no byte-order mark, so the file starts with the JSON's first character.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(encoderShouldEmitUTF8Identifier: false);

    /// <summary>Writes the text through a temp file, so the real file stops changing the instant the rename does.</summary>
    /// <remarks>
    /// The flush before the rename is the whole point of the writer: without it the rename could
    /// land before the data.
    /// </remarks>
    public static void Write(string path, string text)
    {
        // For example, world.json is written to world.json.tmp. FileMode.Create truncates any
        // leftover temp from an earlier failed save.
        string tmp = TempOf(path);
        using (FileStream stream = new(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            stream.Write(Utf8.GetBytes(text));
            // Flushing to disk pushes the bytes past the operating system's cache before the file
            // is closed and renamed.
            stream.Flush(flushToDisk: true);
        }

        // On the first save there is nothing to back up, so the temp is simply renamed.
        if (!File.Exists(path))
        {
            File.Move(tmp, path, overwrite: true);
            return;
        }

        // Replace keeps the file it replaces as the backup.
        try
        {
            // Replace swaps the temp in and moves the old file to .bak, overwriting the previous
            // backup.
            File.Replace(tmp, path, BackupOf(path), ignoreMetadataErrors: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            // Some file systems and shares won't take Replace: a copy then a move does the same,
            // only less atomically.
            File.Copy(path, BackupOf(path), overwrite: true);
            // The backup is copied before this move, so a failure between the two leaves the old
            // file in place and the new text in the temp. Neither failure is caught here.
            File.Move(tmp, path, overwrite: true);
        }
    }

    /// <summary>Removes the file with its temp and backup copies.</summary>
    public static void Delete(string path)
    {
        // The .bad file is not in this list, so a damaged file that was set aside survives a
        // delete.
        foreach (string copy in new[] { path, TempOf(path), BackupOf(path) })
            if (File.Exists(copy))
                File.Delete(copy);
    }

    /// <summary>
    /// The value out of the last copy that will still parse.
    /// </summary>
    /// <remarks>
    /// When there is a <paramref name="problem"/>, the file that is <i>there but unreadable</i> is
    /// taken aside (<see cref="DamagedOf"/>) where it can still be recovered by hand, and the backup
    /// is tried as well.
    /// </remarks>
    public static T? Recover<T>(string path, Exception? problem = null, JsonSerializerOptions? options = null) where T : class
    {
        string name = Path.GetFileName(path);

        if (problem is not null)
        {
            Log.Warning(problem,
                "{File} couldn't be read: kept aside as {Damaged}, and its last good copy read instead",
                name, Path.GetFileName(DamagedOf(path)));

            try
            {
                // Overwrite replaces any older .bad file. When the real file is missing, the move
                // throws FileNotFoundException, an IOException, which is logged below.
                File.Move(path, DamagedOf(path), overwrite: true);
            }
            catch (Exception moveProblem) when (moveProblem is IOException or UnauthorizedAccessException)
            {
                Log.Warning(moveProblem, "{File} couldn't be kept aside", name);
            }
        }

        // The temp copy is tried first: it is newer than the backup.
        foreach (string copy in problem is null ? new[] { TempOf(path) } : new[] { TempOf(path), BackupOf(path) })
        {
            // Without a problem only the temp is tried, so a readable file is never replaced by
            // the older backup. A temp left by a save that crashed before its rename is newer and
            // wins.
            if (!File.Exists(copy)) continue;
            try
            {
                string text = File.ReadAllText(copy);
                T? recovered = JsonSerializer.Deserialize<T>(text, options);
                // JSON whose value is null deserializes to null and is skipped like a missing
                // copy.
                if (recovered is null) continue;

                // The write-back below goes through Write again. It overwrites the temp just read,
                // and when the real file exists, that file becomes the new .bak.
                Log.Information("{File} taken back from {Copy}", name, Path.GetFileName(copy));

                // It stands again on its own feet, so the next read does not have to get this far.
                try { Write(path, text); }
                catch (Exception restoreProblem) when (restoreProblem is IOException or UnauthorizedAccessException)
                {
                    Log.Warning(restoreProblem, "{File} couldn't be written back from {Copy}", name, Path.GetFileName(copy));
                }

                // The recovered value is returned even when the write-back failed.
                return recovered;
            }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
            {
                // A copy that won't read is only logged, never set aside, and the next copy is
                // tried.
                Log.Warning(ex, "{File}'s copy {Copy} couldn't be read either", name, Path.GetFileName(copy));
            }
        }

        // With no problem and no temp, null is the ordinary result and isn't logged.
        if (problem is not null)
            Log.Warning("{File} had no good copy: started again", name);

        return null;
    }
}
