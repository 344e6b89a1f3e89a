/*
 * The rest of VatsimFeed: the boundary files kept on this PC, and what a coverage read gives. A
 * boundary file is read from the data folder's vatsim/ copy while that is younger than
 * BoundaryCacheDays; otherwise it is downloaded and the copy replaced. When the download fails, an
 * older copy still serves; with none, the failure goes to the caller.
 */
using System.IO;
using System.Net.Http;
using Microsoft.Extensions.Logging;
using BelveRo.App.Controls;

namespace BelveRo.App;

public sealed partial class VatsimFeed
{
    /// <summary>The text of one boundary file, from the copy on this PC or fresh from its address.</summary>
    private async Task<string> CachedAsync(string fileName, string url, CancellationToken ct)
    {
        var file = Path.Combine(AppPaths.DataDirectory, "vatsim", fileName);
        var kept = File.Exists(file);
        if (kept && time.GetUtcNow().UtcDateTime - File.GetLastWriteTimeUtc(file) < TimeSpan.FromDays(options.BoundaryCacheDays))
            return await File.ReadAllTextAsync(file, ct);
        try
        {
            var text = await _http.GetStringAsync(url, ct);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            await File.WriteAllTextAsync(file, text, ct);
            return text;
        }
        catch (Exception ex) when (kept && ex is HttpRequestException or TaskCanceledException or IOException && !ct.IsCancellationRequested)
        {
            logger.LogWarning(ex, "{File} couldn't be read again from VATSIM: the copy from {When:d} serves", fileName, File.GetLastWriteTimeUtc(file));
            return await File.ReadAllTextAsync(file, ct);
        }
    }
}

/// <summary>VATSIM's covered areas as map areas, and the line saying how the read went.</summary>
public sealed record VatsimCoverageResult(IReadOnlyList<MapArea> Areas, string Status);
