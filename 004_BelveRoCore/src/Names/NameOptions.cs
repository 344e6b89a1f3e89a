/*
 * Holds the naming settings, named by SectionName, with shared limits at the top and one group
 * each for pilots, operators and clients. NameMaker reads MaxLength and Attempts for every kind,
 * the pilot group for culture and gender draws, and the operator group's ForeignPercent. Each
 * percent is compared against a seeded draw scaled to the range 0 to 100.
 */
namespace BelveRo.Core.Names;

// The knobs for naming. With the same seed, naming produces the same deterministic name every time.
public sealed class NameOptions
{
    public const string SectionName = "Names";

    public bool Enabled { get; set; }

    // Longest name, in characters, that a candidate may have; never taken as less than eight.
    public int MaxLength { get; set; } = 30;

    // How many candidates to draw before falling back to initials and then a numeral.
    public int Attempts { get; set; } = 40;

    // How long, in days, a former person still counts as shown.
    public int FormerShownDays { get; set; } = 90;

    public PilotNameOptions Pilots { get; set; } = new();
    public OperatorNameOptions Operators { get; set; } = new();
    public ClientCultureOptions Clients { get; set; } = new();
}

public sealed class PilotNameOptions
{
    // Percent of pilots drawn from a foreign culture instead of their home one.
    public double ForeignPercent { get; set; } = 10.0;

    // Optional country-specific foreign rates, keyed by culture id. Missing cultures use
    // ForeignPercent.
    public Dictionary<string, double> ForeignPercentByCulture { get; set; } = new();

    // Cultures pilots may be foreign-born from; empty means none.
    public List<string> ForeignFrom { get; set; } = [];

    // Women, by percent, in cultures with gendered name lists.
    public double FemalePercent { get; set; } = 50.0;
}

public sealed class OperatorNameOptions
{
    /// <summary>
    /// Percent of operators whose culture is drawn from every culture in the book; zero or less
    /// keeps them all at home.
    /// </summary>
    public double ForeignPercent { get; set; }

    public List<string> KeepUniqueCultures { get; set; } = [];
}

public sealed class ClientCultureOptions
{
    public bool UseCultures { get; set; }

    // Women, by percent.
    public double FemalePercent { get; set; } = 50;
}
