/*
 * Reads the account's settings file. The text this process last wrote is used again while the
 * file still carries that write's time, so the many reads between saves don't go to the disk. A
 * file that won't parse is taken back from its last good copy through SafeFile; a missing one is
 * seeded by FirstLoad.
 */
using System.IO;
using System.Text.Json;

namespace BelveRo.App;

public sealed partial class AccountSettings
{
    /// <summary>The signed-in account's settings as they are now.</summary>
    public static AccountSettings Load()
    {
        var path = PathName;
        lock (Gate)
        {
            if (_cached is { } cached && cached.Path == path && File.Exists(path)
                && File.GetLastWriteTimeUtc(path) == cached.Stamp)
                return JsonSerializer.Deserialize<AccountSettings>(cached.Text) ?? new();
        }
        if (!File.Exists(path))
            return SafeFile.Recover<AccountSettings>(path) ?? FirstLoad();
        try
        {
            return JsonSerializer.Deserialize<AccountSettings>(File.ReadAllText(path)) ?? new();
        }
        catch (JsonException problem)
        {
            return SafeFile.Recover<AccountSettings>(path, problem) ?? new();
        }
    }
}
