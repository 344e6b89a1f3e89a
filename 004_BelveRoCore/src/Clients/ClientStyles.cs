/*
 * Holds the settings for client styles and the words for a style at a given step. Every client is
 * described on seven named axes, and Words maps a step from -2 to 2 to a phrase. Negative steps
 * take the low end of the axis and positive steps the high end.
 */
namespace BelveRo.Core.Clients;

/// <summary>
/// Client styles settings: off by default; the cuts, the effects per style, the leanings
/// by archetype and by trait, the spreads, how many styles one trip teaches, and the client states.
/// </summary>
public sealed class ClientStylesOptions
{
    public bool Enabled { get; set; }

    public double[] Cuts { get; set; } = Array.Empty<double>();

    public Dictionary<string, Dictionary<string, double[]>> Effects { get; set; } = new();

    public Dictionary<string, Dictionary<string, double>> ByArchetype { get; set; } = new();

    public Dictionary<string, Dictionary<string, double>> ByTrait { get; set; } = new();

    public double ValueSensitivitySpread { get; set; } = 0.2;

    public double MotiveSpreadPercent { get; set; } = 40.0;

    public int LearnedPerTrip { get; set; } = 1;

    public ClientStatesOptions States { get; set; } = new();

    /// <summary>
    /// Four ascending cut points, mirrored around zero; Cuts itself starts empty.
    /// </summary>
    public static readonly double[] BaseCuts = [-1.28, -0.52, 0.52, 1.28];
}

/// <summary>
/// Client styles: every client holds a style on each of seven axes, four gradations
/// either side of the middle. <see cref="Words"/> gives the words for a measured step.
/// </summary>
public static class ClientStyle
{
    /// <summary>
    /// Axis names, used as keys and as the style argument to Words; matching is exact and
    /// case-sensitive.
    /// </summary>
    public const string Trust = "Trust";
    public const string Value = "Value";
    public const string Planning = "Planning";
    public const string Allegiance = "Allegiance";
    public const string Patience = "Patience";
    public const string Voice = "Voice";
    public const string Steadiness = "Steadiness";

    /// <summary>The seven axes, for enumeration.</summary>
    public static readonly IReadOnlyList<string> All =
        [Trust, Value, Planning, Allegiance, Patience, Voice, Steadiness];

    /// <summary>The words for a style at a measured step (-2..2, clamped); step zero or an unknown
    /// style gives null.</summary>
    public static string? Words(string style, int step)
    {
        // The step is clamped first, so 5 reads as 2 (index 3) and -9 as -2 (index 0). Zero also
        // maps to 3 here, but the return drops it.
        var stepIndex = Math.Clamp(step, -2, 2) switch { -2 => 0, -1 => 1, 1 => 2, _ => 3 };
        // Each array runs from low to high: indexes 0 and 1 serve the negative steps, 2 and 3 the
        // positive ones.
        string[]? words = style switch
        {
            Trust => ["Very slow to trust", "Slow to trust", "Warms quickly", "Warms very quickly"],
            Value => ["Watches every dollar", "Watches the price", "Pays for quality", "Pays for the best"],
            Planning => ["Always last-minute", "Last-minute", "Plans ahead", "Plans far ahead"],
            Allegiance => ["Always shopping around", "Shops around", "Stays loyal", "Very loyal"],
            Patience => ["Can't stand delays", "Hates delays", "Takes delays in stride", "Unbothered by delays"],
            Voice => ["Rarely says a word", "Says little", "Speaks up", "Very vocal"],
            Steadiness => ["Often changes plans", "Changes plans", "Keeps their plans", "Never changes plans"],
            _ => null,
        };
        // The length check guards the index. Step zero returns null rather than the strongest
        // positive words its index would pick.
        return words is { Length: 4 } && step != 0 ? words[stepIndex] : null;
    }
}

/// <summary>One client style read: the axis, the measured step, its words
/// (<see cref="ClientStyle.Words"/>), and how it shows.</summary>
public sealed record StyleFact(string Style, int Step, string Words, string How);
