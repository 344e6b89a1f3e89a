/*
 * Takes away the game's own files an older release left beside the exe: the desktop program no
 * longer carries a game (the shared world's server does), so the game's data folder and its
 * option file there are only left-overs. Returns how many files went; what can't be removed stays.
 */
using System.IO;

namespace BelveRo.App;

/// <summary>The game's files an older desktop release shipped beside itself.</summary>
public static class OldGameFiles
{
    /// <summary>The folders and files under the exe's folder that were the game's.</summary>
    private static readonly string[] Folders = ["data"];
    private static readonly string[] Files = ["economy.json"];

    public static int Remove(string exeFolder)
    {
        int removed = 0;
        foreach (var name in Files)
            if (Delete(Path.Combine(exeFolder, name))) removed++;
        foreach (var name in Folders)
        {
            var folder = Path.Combine(exeFolder, name);
            if (!Directory.Exists(folder)) continue;
            foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
                if (Delete(file)) removed++;
            try { Directory.Delete(folder, recursive: true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return removed;
    }

    private static bool Delete(string file)
    {
        if (!File.Exists(file)) return false;
        try { File.Delete(file); return true; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }
}
