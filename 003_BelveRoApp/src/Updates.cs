/*
 * Checks a release manifest fetched over HTTP, downloads and unpacks the release it names, and
 * starts a PowerShell helper that swaps the files after this process exits. NewerAsync returns the
 * manifest only when it is newer than Current, its download is hosted on DownloadHost and it is
 * signed by one of PublicKeys. PrepareAsync repeats the host and signature checks, downloads into
 * the updates folder under AppPaths.DataDirectory while enforcing the manifest's size and SHA-256,
 * then extracts to updates/next. InstallAsync runs PrepareAsync, writes Script there as
 * update.ps1, asks the sim agent to quit and launches powershell.exe with this process id, the new
 * and current folders and a rollback folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace BelveRo.App;

/// <summary>
/// Charter Inc's own updates. The website carries the current release as a manifest that names its download, its size
/// and its checksum. The portable app is itself that zip, so an update is a helper script that replaces the running copy
/// once it has closed. If the copy fails, the version in place goes back and runs again. A manifest whose download lies
/// on a host other than <see cref="DownloadHost"/> is refused outright, because an update is a program this person then
/// runs. An installer (somewhere under Program Files) can't be updated in place (<see cref="WritableInstallFolder"/>).
/// </summary>
public sealed class Updates(HttpClient http, ILogger<Updates> logger)
{
    /// <summary>Where the website carries its release — used until Settings names another address for it.</summary>
    public const string DefaultManifestUrl = "https://site.example/download/latest.json";

    /// <summary>The only host an update's download may come from, whatever the manifest names (<see cref="Hosted"/>).</summary>
    public const string DownloadHost = "downloads.site.example";

    /// <summary>
    /// Web defaults match property names case-insensitively and in camelCase, so fields such as
    /// sha256 or url bind to the record's properties.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Whether this build is one Charter Inc may update at all: always, now that its website is on the air.</summary>
    public static bool Enabled => true;

    /// <summary>Charter Inc's own version, as the website and its releases count it (the commit after the "+" isn't part of it).</summary>
    public static string Current => AppPaths.Version.Split('+')[0];

    /// <summary>
    /// The public keys a release may be signed with (see <see cref="UpdateSignature"/>): the main key, then the backup.
    /// When none was built in — a development build — signatures aren't checked at all.
    /// </summary>
    public IReadOnlyList<byte[]> PublicKeys { get; init; } = UpdateSignature.BuiltInKeys;

    /// <summary>
    /// Whether <paramref name="url"/> is an https address on the default port, with no user info, on
    /// <see cref="DownloadHost"/>. That host is the only place an update's download may come from, whatever the
    /// manifest names: an update is a program this person then runs, so it doesn't come from wherever a file names.
    /// </summary>
    public static bool Hosted(string url)
    {
        // TryCreate rejects relative or malformed text first, so the later tests only see absolute
        // addresses. An https address with an explicit port other than 443 fails IsDefaultPort,
        // and one with user info before the host fails the UserInfo test. The host comparison
        // ignores case.
        return Uri.TryCreate(url, UriKind.Absolute, out Uri? address)
            && address.Scheme == Uri.UriSchemeHttps
            && address.IsDefaultPort
            && address.UserInfo.Length == 0
            && address.Host.Equals(DownloadHost, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The release the website carries, if it is newer than the one running — else, or when no check works, null.
    /// The Settings page can name another address for the manifest.
    /// </summary>
    public async Task<ReleaseManifest?> NewerAsync(CancellationToken ct = default)
    {
        // An empty or whitespace-only setting falls back to DefaultManifestUrl below, and the Trim
        // drops stray spaces around a pasted address.
        string address = PlayerSettings.Load().UpdateManifestUrl.Trim();
        try
        {
            // The linked source ends the request on the caller's cancellation or after 20 seconds,
            // whichever comes first. Either way the result is a TaskCanceledException, which the
            // catch below turns into null.
            using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
            wait.CancelAfter(TimeSpan.FromSeconds(20));
            ReleaseManifest? manifest = await http.GetFromJsonAsync<ReleaseManifest>(address.Length > 0 ? address : DefaultManifestUrl, Json, wait.Token);
            // A null body, an empty Url, a checksum that isn't exactly 64 characters, or a version
            // not newer than Current all end the check quietly. Only a newer release goes on to
            // the host and signature tests, so an old release never logs a warning.
            if (manifest is not { Url.Length: > 0, Sha256.Length: 64 } || !ReleaseVersion.IsNewer(manifest.Version, Current))
            {
                return null;
            }
            // The host test comes before the signature, so a manifest naming another server is
            // refused even when it carries a valid signature.
            if (!Hosted(manifest.Url))
            {
                logger.LogWarning("The website's release {Version} names a download outside {Host} ({Url}): not offered",
                    manifest.Version, DownloadHost, manifest.Url);
                return null;
            }
            // Null only when no main key was built in. The signature check is then skipped and a
            // warning logged instead.
            IReadOnlyList<byte[]>? keys = PublicKeys;
            if (keys is not null)
            {
                // The list overload accepts a match against any key, main or backup.
                if (!UpdateSignature.Valid(manifest, keys))
                {
                    logger.LogWarning("The website's release {Version} isn't signed by Charter Inc's update key{Unsigned}: not offered",
                        manifest.Version, manifest.Signature?.Length > 0 ? "" : " (it carries no signature)");
                    return null;
                }
                // With a backup key present, a second check against keys[0] alone shows whether
                // the main key signed it. If it fails, only the backup did, which is logged but
                // still accepted.
                if (keys.Count > 1 && !UpdateSignature.Valid(manifest, keys[0]))
                {
                    logger.LogInformation("The website's release {Version} is signed by the backup update key", manifest.Version);
                }
            }
            else
            {
                logger.LogWarning("This build carries no update key: release {Version}'s signature isn't checked", manifest.Version);
            }
            logger.LogInformation("Charter Inc {Version} is available (this is {Current})", manifest.Version, Current);
            return manifest;
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException or ArgumentException)
        {
            // Network errors, timeouts, malformed JSON and the other listed failures all end as
            // null rather than an exception. A caller therefore treats "couldn't tell" the same as
            // "nothing newer".
            logger.LogInformation("The update check couldn't read the website: {Message}", error.Message);
            return null;
        }
    }

    /// <summary>
    /// The folder this copy runs from, if the person may change what's there. The portable build lives in Downloads or on
    /// the desktop, where it can always write. An installer's copy lives under Program Files, where this copy isn't allowed
    /// to write, and a manual setup may be anywhere else that behaves the same way. Either of those gets null.
    /// </summary>
    public static string? WritableInstallFolder()
    {
        // When ProcessPath is null, GetDirectoryName returns null, so no folder is offered.
        string? folder = Path.GetDirectoryName(Environment.ProcessPath);
        if (folder is null)
        {
            return null;
        }
        try
        {
            // A random name keeps the probe from colliding with a real file or an earlier probe.
            // Writing and then deleting it tests the actual permission, rather than reading access
            // rules.
            string probe = Path.Combine(folder, $".update-check-{Guid.NewGuid():N}");
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return folder;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Refused access and I/O errors both mean the helper couldn't replace files here
            // either.
            return null;
        }
    }

    /// <summary>
    /// The helper script that replaces the folder once this copy has closed. It runs with powershell.exe, which is always
    /// present on Windows. The script:
    /// waits for the app to let go;
    /// closes a sim agent still running from the folder;
    /// holds the version in place;
    /// puts the new release over it, keeping whatever the release doesn't name (flight files included);
    /// starts the app again.
    /// If the copy fails, the held version goes back in and starts instead.
    /// Exit codes: 1 when the new release's folder is gone, or when the copy failed and the old version was put back
    /// (the log says why); 2 when the app wouldn't let go; 3 when the version in place couldn't be held. In those last
    /// two cases nothing is changed.
    /// </summary>
    public const string Script = """
param([int]$ProcessId, [string]$From, [string]$To, [string]$Previous, [string]$Exe, [string]$Log, [switch]$NoStart)
Wait-Process -Id $ProcessId -Timeout 120 -ErrorAction SilentlyContinue
if (Get-Process -Id $ProcessId -ErrorAction SilentlyContinue) { exit 2 }
Start-Sleep -Milliseconds 500
function Start-App { if (-not $NoStart) { Start-Process -FilePath $Exe } }
function Write-Log([string]$Text) { Add-Content -LiteralPath $Log -Value "$((Get-Date).ToUniversalTime().ToString('o')) $Text" -ErrorAction SilentlyContinue }
# A sim agent still running from this folder (the app asked it to close) would lock its exe: it goes now. While the app was signed in to its
# account it held no flight; at the login screen, or under another account, it may have, and that flight waits for Resume on the Trip page.
# Charter Inc starts it again beside the sim.
if (Test-Path -LiteralPath $To -PathType Container) {
    $folder = (Get-Item -LiteralPath $To).FullName.TrimEnd('\') + '\'
    foreach ($agent in @(Get-Process -Name CharterIncAgent -ErrorAction SilentlyContinue)) {
        if ($agent.Path -and $agent.Path.StartsWith($folder, [System.StringComparison]::OrdinalIgnoreCase)) {
            Write-Log "The sim agent ($($agent.Id)) still ran from the app's folder: closed"
            Stop-Process -Id $agent.Id -Force -ErrorAction SilentlyContinue
            Wait-Process -Id $agent.Id -Timeout 10 -ErrorAction SilentlyContinue
        }
    }
}
function Copy-Files([string]$Source, [string]$Target, [string[]]$Mode) {
    robocopy $Source $Target @Mode /IS /IT /IM /NP /NDL "/LOG+:$Log" | Out-Null
    if ($LASTEXITCODE -eq 16) { robocopy $Source $Target @Mode /IS /IT /NP /NDL "/LOG+:$Log" | Out-Null }
}
if (-not (Test-Path -LiteralPath $From -PathType Container)) { Write-Log "The new release's folder is gone: nothing was changed"; Start-App; exit 1 }
# The release's own files, by their place in it: only these are kept, put back and removed, never the rest of the folder the app runs from.
$root = (Get-Item -LiteralPath $From).FullName.TrimEnd('\')
$files = @(Get-ChildItem -LiteralPath $root -Recurse -File -Force | ForEach-Object { $_.FullName.Substring($root.Length + 1) })
function Copy-Each([string]$Source, [string]$Target) {
    foreach ($file in $files) {
        $src = Join-Path $Source $file
        if (-not (Test-Path -LiteralPath $src -PathType Leaf)) { continue }
        $dst = Join-Path $Target $file
        New-Item -ItemType Directory -Force -Path (Split-Path -Parent $dst) | Out-Null
        for ($try = 1; ; $try++) {
            try { Copy-Item -LiteralPath $src -Destination $dst -Force -ErrorAction Stop; break }
            catch { if ($try -ge 10) { throw }; Start-Sleep -Seconds 1 }
        }
    }
}
if (Test-Path -LiteralPath $Previous) { Remove-Item -LiteralPath $Previous -Recurse -Force -ErrorAction SilentlyContinue }
try { Copy-Each $To $Previous } catch { Write-Log "Keeping the version in place failed: $_"; Start-App; exit 3 }
Copy-Files $From $To @('/E', '/R:10', '/W:1')
if ($LASTEXITCODE -ge 8) {
    try {
        Copy-Each $Previous $To
        # What the release added, that the version in place didn't have, goes.
        foreach ($file in $files) {
            if (-not (Test-Path -LiteralPath (Join-Path $Previous $file))) { Remove-Item -LiteralPath (Join-Path $To $file) -Force -ErrorAction SilentlyContinue }
        }
    } catch { Write-Log "Putting the version in place back failed: $_" }
    Start-App
    exit 1
}
Start-App
""";

    /// <summary>How long a download may go without receiving a byte before it is cut off.</summary>
    public TimeSpan DownloadIdle { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>A file that's already gone counts as done (a stale leftover must never fail the step).</summary>
    private static void TryDelete(string file)
    {
        try
        {
            // File.Delete already ignores a missing file, so the catch only covers a file that is
            // locked or not writable.
            File.Delete(file);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Nothing to do about a stale download's ghost, and nothing in the failing step to break.
        }
    }

    /// <summary>
    /// Downloads the release and unpacks it beside the app. First the updates folder is emptied, since whatever an
    /// earlier attempt left there is stale. The download must then be the size the manifest names, and the progress
    /// (0..1) is reported as the bytes cross the wire. The zip is only unpacked after its checksum checks out. A transfer
    /// that receives no byte for <see cref="DownloadIdle"/> is cut off with a <see cref="TimeoutException"/>, and a
    /// failed download leaves no zip behind.
    /// </summary>
    /// <returns>The new copy's folder once it's ready — <see cref="InstallAsync"/> next.</returns>
    public async Task<string> PrepareAsync(ReleaseManifest release, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        // Every check in this group throws before anything on disk is touched, so a rejected
        // release leaves the updates folder untouched. Host and signature are checked again
        // because any manifest can be passed in here, not only one from NewerAsync.
        if (!ReleaseVersion.IsVersion(release.Version))
        {
            throw new InvalidDataException($"The website's release has no proper version (\"{release.Version}\"): nothing was changed.");
        }
        if (!Hosted(release.Url))
        {
            throw new InvalidDataException($"The website's release comes from outside {DownloadHost}: nothing was changed.");
        }
        // A null PublicKeys skips this check, as in NewerAsync.
        if (PublicKeys is { } keys && !UpdateSignature.Valid(release, keys))
        {
            throw new InvalidDataException("The website's release isn't signed by Charter Inc's update key: nothing was changed.");
        }
        // Zero is refused as well as negative values, since this size is the divisor for progress
        // and the measure the download must hit exactly.
        if (release.Bytes <= 0)
        {
            throw new InvalidDataException("The website's release has no size: nothing was changed.");
        }
        string updates = Path.Combine(AppPaths.DataDirectory, "updates");
        if (Directory.Exists(updates))
        {
            // Only the folder's contents are removed, not the folder. An entry that can't be
            // deleted is logged and left, and a leftover download.zip or next folder is still
            // overwritten or removed further down.
            foreach (FileSystemInfo leftover in new DirectoryInfo(updates).EnumerateFileSystemInfos())
            {
                try
                {
                    if (leftover is DirectoryInfo folder)
                    {
                        folder.Delete(recursive: true);
                    }
                    else
                    {
                        leftover.Delete();
                    }
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                {
                    logger.LogWarning("Couldn't remove {Path} from the last update: {Message}", leftover.FullName, error.Message);
                }
            }
        }
        Directory.CreateDirectory(updates);
        string zip = Path.Combine(updates, "download.zip");
        string folder_ = Path.Combine(updates, "next");
        // One token source serves as an idle timer. CancelAfter is armed here and re-armed after
        // every read, so it fires only when DownloadIdle passes with no bytes arriving.
        using (var idle = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            idle.CancelAfter(DownloadIdle);
            long done = 0;
            try
            {
                // ResponseHeadersRead returns as soon as the headers arrive. The body then streams
                // through the loop instead of being buffered whole, and the announced size can be
                // checked before any byte is saved.
                using (HttpResponseMessage response = await http.GetAsync(release.Url, HttpCompletionOption.ResponseHeadersRead, idle.Token))
                {
                    response.EnsureSuccessStatusCode();
                    // A missing Content-Length passes this test; the running count in the loop and
                    // the check after it still enforce the size.
                    if (response.Content.Headers.ContentLength is { } announced && announced != release.Bytes)
                    {
                        throw new InvalidDataException("The download isn't the size its release says: nothing was changed. Try again later.");
                    }
                    using Stream input = await response.Content.ReadAsStreamAsync(idle.Token);
                    await using FileStream output = File.Create(zip);
                    byte[] buffer = new byte[64 * 1024];
                    int count;
                    while ((count = await input.ReadAsync(buffer, idle.Token)) > 0)
                    {
                        idle.CancelAfter(DownloadIdle);   // The clock measures silence, not the transfer.
                        done += count;
                        // Aborts on the read that pushes the total past the manifest's size,
                        // before that chunk is written. For a 10,000,000-byte release, a read
                        // bringing the total to 10,065,536 throws here.
                        if (done > release.Bytes)
                        {
                            throw new InvalidDataException("The download isn't the size its release says: nothing was changed. Try again later.");
                        }
                        await output.WriteAsync(buffer.AsMemory(0, count), ct);
                        // Math.Min caps the ratio at 1. For example, 5,242,880 of 10,485,760 bytes
                        // reports 0.5.
                        progress?.Report(Math.Min(1, (double)done / release.Bytes));
                    }
                }
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // A cancellation the caller didn't request is taken as the idle timer firing, so
                // it is reported as a TimeoutException once the partial zip is removed.
                TryDelete(zip);
                throw new TimeoutException($"The download stopped for {DownloadIdle.TotalSeconds:N0} s: nothing was changed. Try again later.");
            }
            catch (Exception error) when (error is OperationCanceledException or InvalidDataException)
            {
                // The caller's own cancellation and size mismatches are rethrown unchanged, once
                // the partial zip is removed.
                TryDelete(zip);
                throw;
            }
            // Catches a body shorter than the manifest says, for example a connection closed early
            // without an error, or a server that sends no Content-Length.
            if (done != release.Bytes)
            {
                TryDelete(zip);
                throw new InvalidDataException("The download isn't the size its release says: nothing was changed. Try again later.");
            }
            // The saved file is hashed inside its own block, so the reading stream is closed
            // before the zip is deleted or extracted.
            string sha;
            {
                await using FileStream checking = File.OpenRead(zip);
                byte[] hash = await SHA256.HashDataAsync(checking, ct);
                // ToHexString yields uppercase hex, and the comparison below ignores case, so the
                // manifest's lowercase digest still matches.
                sha = Convert.ToHexString(hash);
            }
            if (!sha.Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(zip);
                throw new InvalidDataException("The download doesn't match its checksum: nothing was changed. Try again later.");
            }
            // ExtractToDirectory without overwrite throws on files that already exist, so a stale
            // next folder is removed first.
            if (Directory.Exists(folder_))
            {
                Directory.Delete(folder_, recursive: true);
            }
            System.IO.Compression.ZipFile.ExtractToDirectory(zip, folder_);
            File.Delete(zip);   // The bytes are open now: the zip itself doesn't move into the program's folder.
            // Returns the folder that holds BelveRo.exe anywhere in the archive, so a zip that
            // wraps the app in a top-level folder still yields the right source; the first match
            // wins.
            string exe = Directory.GetFiles(folder_, "BelveRo.exe", SearchOption.AllDirectories).Select(Path.GetDirectoryName).FirstOrDefault()
                ?? throw new InvalidDataException("The download has no Charter Inc in it: nothing was changed.");
            return exe;
        }
    }

    /// <summary>
    /// Puts the downloaded release (<see cref="PrepareAsync"/>) over the folder this copy runs from
    /// (<paramref name="installFolder"/>). First it asks the sim agent to close. Then it starts a helper
    /// (<see cref="Script"/>) that waits for this process to close, sets the version in place aside, puts the new
    /// release over it and starts the app again. If that copy fails, the version set aside goes back in.
    /// <see cref="WritableInstallFolder"/> names the folder.
    /// </summary>
    public async Task InstallAsync(ReleaseManifest release, string installFolder, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        // The release is fully downloaded, checked and unpacked before anything else happens. An
        // exception there stops the install, and no script is written.
        string from = await PrepareAsync(release, progress, ct);
        // The script sits in the updates folder that PrepareAsync just emptied, so it is written
        // fresh on every install.
        string script = Path.Combine(AppPaths.DataDirectory, "updates", "update.ps1");
        await File.WriteAllTextAsync(script, Script, ct);
        // If the sim's agent is running, any file it holds open can't be copied over by the helper. So it is asked to
        // close first, and given up to AgentQuitWait to do so.
        if (AgentNames.AskAgentToQuit(AppPaths.DataDirectory))
        {
            // Polls every 250 ms until the agent is gone or AgentQuitWait runs out. Giving up
            // isn't an error, since the helper stops any agent still running from the folder
            // itself.
            var waited = Stopwatch.StartNew();
            while (AgentNames.AgentRunning(AppPaths.DataDirectory) && waited.Elapsed < AgentQuitWait)
            {
                await Task.Delay(250, ct);
            }
            logger.LogInformation("The sim agent was asked to close for the update");
        }
        logger.LogInformation("Updating to {Version}: {From} goes over {To} once this copy closes", release.Version, from, installFolder);
        // The helper appends to update.log in this folder, and its own log writes fail silently,
        // so the folder is created before the helper starts.
        Directory.CreateDirectory(AppPaths.LogDirectory);
        // No shell, no window and -WindowStyle Hidden together keep a console from appearing.
        var startInfo = new ProcessStartInfo("powershell.exe")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // ArgumentList quotes each entry on its own, so paths with spaces reach the script's
        // parameters intact. Bypass lets the script file run whatever execution policy the machine
        // sets.
        startInfo.ArgumentList.Add("-NoProfile");
        startInfo.ArgumentList.Add("-ExecutionPolicy");
        startInfo.ArgumentList.Add("Bypass");
        startInfo.ArgumentList.Add("-WindowStyle");
        startInfo.ArgumentList.Add("Hidden");
        startInfo.ArgumentList.Add("-File");
        startInfo.ArgumentList.Add(script);
        startInfo.ArgumentList.Add("-ProcessId");
        // The helper waits on this id, so it must be this process; the invariant culture keeps the
        // number as plain digits.
        startInfo.ArgumentList.Add(Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture));
        startInfo.ArgumentList.Add("-From");
        startInfo.ArgumentList.Add(from);
        startInfo.ArgumentList.Add("-To");
        startInfo.ArgumentList.Add(installFolder);
        startInfo.ArgumentList.Add("-Previous");
        // The helper copies the current files here before overwriting them, and copies them back
        // from here if the new copy fails.
        startInfo.ArgumentList.Add(Path.Combine(AppPaths.DataDirectory, "updates", "previous"));
        startInfo.ArgumentList.Add("-Exe");
        // The helper starts whatever sits at this path once it finishes, whether the copy
        // succeeded or the old version was restored.
        startInfo.ArgumentList.Add(Environment.ProcessPath!);
        startInfo.ArgumentList.Add("-Log");
        startInfo.ArgumentList.Add(Path.Combine(AppPaths.LogDirectory, "update.log"));
        // Process.Start returns at once, and the helper then waits for this process to exit. If
        // the app doesn't close within 120 seconds, the script exits with code 2 and changes
        // nothing.
        Process.Start(startInfo);
    }

    /// <summary>
    /// The longest the app waits for a sim agent it asked to close before starting the helper. The helper itself
    /// closes any agent still running from the folder.
    /// </summary>
    private static readonly TimeSpan AgentQuitWait = TimeSpan.FromSeconds(10);
}
