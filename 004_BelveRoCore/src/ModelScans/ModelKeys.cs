/*
 * Holds the keys a scanned sim model is matched by, and one alias as the matcher reads it.
 */
namespace BelveRo.Core.ModelScans;

/// <summary>
/// The three identifiers of one scanned model (<see cref="ModelIdentity.Keys"/>): the exact key,
/// the package key and the title key; each null when the scan has none.
/// </summary>
public sealed record ModelKeys(string? Key, string? PackageKey, string? TitleKey);

/// <summary>
/// One alias as <see cref="ModelMatching.Aliases"/> reads it: which identifier it names, its
/// value, the type it means, and whether it says "not this type" instead.
/// </summary>
public sealed record ModelAliasEntry(ModelMatchBy By, string Value, string TypeName, bool NotType = false);
