/*
 * Names how an aircraft model was matched, by which field, the decision reached, and where its
 * package came from; and builds the identifiers a scanned model is matched by: its normalised
 * title, the package folder it shipped in (with the path below that folder and the kind of
 * library it came from), the key of title and package together, and the ATC model as plain text.
 */
using BelveRo.Core.Pilot;

namespace BelveRo.Core.ModelScans;

public enum ModelMatchBy { Key, Package, Title }

public enum ModelDecision { None, Matched, NotType, NewType, ResearchPending }

public enum ModelPackageSource { Unknown, Official, Streamed, Community }

/// <summary>The identifiers a scanned model is known by (<see cref="ModelKeys"/>).</summary>
public static class ModelIdentity
{
    // Library folders a package sits under, and the source each means.
    private static readonly (string Marker, ModelPackageSource Source)[] Libraries =
    [
        ("\\Community\\", ModelPackageSource.Community),
        ("\\Official\\OneStore\\", ModelPackageSource.Official),
        ("\\Official\\Steam\\", ModelPackageSource.Official),
        ("\\StreamedPackages\\", ModelPackageSource.Streamed),
    ];

    /// <summary>A scan's keys: its title with the package it shipped in.</summary>
    public static ModelKeys Keys(ModelScan scan) => Keys(scan.Title, Package(scan.AircraftCfgPath));

    /// <summary>
    /// The keys of a title and package: the exact key "title|package" (the title alone without a
    /// package), the package key and the title key, all normalised; an empty title gives no title key.
    /// </summary>
    public static ModelKeys Keys(string? title, string? package)
    {
        var titleKey = NormalTitle(title ?? "");
        var packageKey = string.IsNullOrWhiteSpace(package) ? null : package.Trim().ToLowerInvariant();
        var key = packageKey is null ? titleKey : titleKey + "|" + packageKey;
        return new ModelKeys(key.Length > 0 ? key : null, packageKey, titleKey.Length > 0 ? titleKey : null);
    }

    /// <summary>A title as matched: trimmed, lower case, with runs of spaces made one.</summary>
    public static string NormalTitle(string title) =>
        string.Join(' ', title.Trim().ToLowerInvariant().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// A full aircraft.cfg path cut back to the package folder (backslashes throughout) and the
    /// library it sits in: "…\Community\pkg\SimObjects\…" gives ("pkg\SimObjects\…", Community).
    /// Outside a known library the folder above SimObjects starts it, and a path with neither
    /// is returned as given, both with an unknown source.
    /// </summary>
    public static (string rel, ModelPackageSource source) PackageRelativePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return ("", ModelPackageSource.Unknown);
        var p = path.Trim().Replace('/', '\\');
        foreach (var (marker, source) in Libraries)
        {
            var at = p.LastIndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (at >= 0) return (p[(at + marker.Length)..], source);
        }
        var sim = p.IndexOf("\\SimObjects\\", StringComparison.OrdinalIgnoreCase);
        if (sim > 0)
        {
            var start = p.LastIndexOf('\\', sim - 1);
            return (p[(start + 1)..], ModelPackageSource.Unknown);
        }
        return (p, ModelPackageSource.Unknown);
    }

    /// <summary>The package folder a package-relative path starts with; null for none.</summary>
    public static string? Package(string? relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath)) return null;
        var p = relativePath.Trim().Replace('/', '\\').TrimStart('\\');
        var cut = p.IndexOf('\\');
        return cut > 0 ? p[..cut] : null;
    }

    /// <summary>The ATC model as compared: its ICAO code where one can be read, else the text trimmed.</summary>
    public static string AtcText(string? atcModel) =>
        RatingRules.IcaoFromAtcModel(atcModel) ?? atcModel?.Trim() ?? "";
}
