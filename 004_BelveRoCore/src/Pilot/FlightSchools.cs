/*
 * Describes flight schools, the training programs providers run at centers, and the options for
 * setting schools up. These types only carry table data; Teaches is their one piece of logic.
 */
namespace BelveRo.Core.Pilot;

/// <summary>One flight school of the table, joined to its airport by its ICAO: its program's provider (<see cref="Provider"/> is null where none runs), its kind, and the ratings it teaches.</summary>
public sealed record FlightSchool(string Id, string Name, string? Provider, string AirportIcao, SchoolKind Kind,
    IReadOnlySet<string> Ratings)
{
    /// <summary>
    /// The lookup uses whatever comparer the Ratings set was built with, so matching a rating's
    /// case depends on how the set was made.
    /// </summary>
    public bool Teaches(string rating) => Ratings.Contains(rating);
}

/// <summary>A program a provider runs at a training center: at its airport, towards a type rating.</summary>
public sealed record TrainingProgram(string Provider, string Center, string AirportIcao, string Program, string TypeRating);

/// <summary>How the schools are set up.</summary>
public sealed class SchoolOptions
{
    public double SchoolAircraftDays { get; set; }

    public decimal SchoolAircraftDailyPercentOfValue { get; set; }

    public Dictionary<string, int> LocalPerRegion { get; set; } = new();

    public List<string> NameSuffixes { get; set; } = new();
}
