/*
 * The mark an update leaves for the copy that starts after it: the recording of the flight the
 * update put down, in AppPaths.ResumeMarkFile (the agent reads the same file, to keep its hands
 * off while the update runs). Mark writes it whole (through a temp file), Waiting says one is
 * there, Take reads it and removes it, so a flight is taken up once.
 */
using System.IO;

namespace BelveRo.App;

/// <summary>A flight put down by an update, to take up after it.</summary>
public static class UpdateResume
{
    /// <summary>Whether an update left a flight to take up.</summary>
    public static bool Waiting => File.Exists(AppPaths.ResumeMarkFile);

    /// <summary>Names the flight's recording for the next copy.</summary>
    public static void Mark(string recordingFile)
    {
        var file = AppPaths.ResumeMarkFile;
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file + ".tmp", recordingFile);
        File.Move(file + ".tmp", file, overwrite: true);
    }

    /// <summary>The recording the update named, once; null when none (or it can't be read).</summary>
    public static string? Take()
    {
        var file = AppPaths.ResumeMarkFile;
        try
        {
            var name = File.ReadAllText(file).Trim();
            File.Delete(file);
            return name.Length > 0 ? name : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
