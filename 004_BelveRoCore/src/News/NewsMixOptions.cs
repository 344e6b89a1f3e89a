namespace BelveRo.Core.News;

/// <summary>What the news feed looks like once stories have started arriving two to an hour.</summary>
public sealed class NewsMixOptions
{
    /// <summary>Whether the mix applies at all: off keeps the newest stories whatever they are.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    ///     The most any one family may fill of a list, as a whole percentage held between 1 and 100; a family may always
    ///     show at least one story.
    /// </summary>
    public int MaxSharePercent { get; set; } = 40;

    /// <summary>How far back, in multiples of the limit, stories are looked over for the mix.</summary>
    public int ScanFactor { get; set; } = 8;

    /// <summary>
    ///     What a family covers, by slug prefix: the first family whose prefix a slug starts with counts it, and a slug no
    ///     family names counts under the part before its first dot. By default weather, storm and disruption stories share
    ///     one family.
    /// </summary>
    public Dictionary<string, string[]> Families { get; set; } = new()
    {
        ["weather"] = ["weather.", "storm.", "disruption."],
    };
}
