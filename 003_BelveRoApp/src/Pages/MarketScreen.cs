/*
 * Records that carry the market screen's rows as ready display values: monitor figures as strings
 * plus an NpcHeavy flag, compare rows pairing a label with one value per side, insight sections
 * with optional points and Empty text, a link with an optional command, and a trailing gap height.
 */
using System.Windows.Controls;
using System.Windows.Input;

namespace BelveRo.App.Pages;

/// <summary>A monitor row — one destination class.</summary>
/// <remarks>
/// Every figure is carried as display text.
/// </remarks>
public sealed record MonitorClassLine(string Class,
    string Open, string Gigs, string Posted,
    string Npc, string Companies, string Expired, string NpcShare,
    string Wait, string PerHour, string Share, bool NpcHeavy);

/// <summary>A compare row: a measure, then one value per side.</summary>
public sealed record CompareLine(string Label,
    IReadOnlyList<string> Values);

/// <summary>One market insight section: a list of points or a table.</summary>
public sealed record MarketSection(string Title,
    bool Table = false,
    IReadOnlyList<Rule>? Points = null,
    string Empty = "",
    bool First = false)
{
    /// <summary>
    /// False both when Points is null and when it is an empty list.
    /// </summary>
    public bool HasPoints => Points is { Count: > 0 };
}

/// <summary>"more →" — plain link text.</summary>
public sealed record MarketMore(string Text, ICommand? Command);

/// <summary>Blank space at the end of the market panel.</summary>
public sealed record MarketGap(double Height);
