namespace BelveRo.Core.Trips;

/// <summary>
/// A travelling party's passengers and luggage, with the weight they add up to.
/// </summary>
public sealed record LuggageParty(int Adults, int Children, double AdultKg,
    double PeopleKg, int Bags, int SkiBags, int GolfBags, int Kit, bool Pet,
    double BagsKg, double BagsCuFt)
{
    /// <summary>
    /// Passenger weight plus luggage weight.
    /// </summary>
    public double LoadKg => PeopleKg + BagsKg;

    /// <summary>
    /// How many separate pieces of luggage the party brings.
    /// </summary>
    public int Pieces => Bags + SkiBags + GolfBags + Kit;
}

/// <summary>
/// How much weight the booking is actually allowed to be.
/// </summary>
/// <remarks>
/// <see cref="Binding"/> names which rule set the limit.
/// </remarks>
public sealed record PayloadLimit(double LimitKg, double NeverKg, string Binding);

/// <summary>What a luggage check found, worded for the pilot.</summary>
/// <param name="Line">The field the UI prints.</param>
public sealed record LuggageVerdict(LuggageFit Fit, string Line, int Pieces,
    double BagsKg, double LoadKg, double? LimitKg = null, double? OverKg = null,
    string? Route = null);

/// <summary>
/// What doesn't fit, in words the pilot can act on rather than a bare number.
/// </summary>
public sealed record LuggageShortfall(double ShortKg, double LeftKg, int LeftPieces);
