using BelveRo.Core.Domain;

namespace BelveRo.Core.Trips;

/// <summary>What a trip hauls, as far as the back door is concerned.
/// Persons aboard still go in the cabin; what's measured here is what
/// rides in luggage, boat trailers, and the like.</summary>
/// <param name="TripId">The trip the numbers belong to.</param>
/// <param name="Type">What's being flown.</param>
/// <param name="Pax">Adults aboard.</param>
/// <param name="Children">Children aboard.</param>
/// <param name="NightsAway">The stay at the destination, if out-and-back.</param>
/// <param name="SecondHomeSeason">Second-home season at the destination.</param>
/// <param name="SkiSeason">Ski season somewhere along the line.</param>
/// <param name="GolfPlace">The destination is a golf place.</param>
/// <param name="Golfer">Somebody aboard plays golf.</param>
/// <param name="Team">A whole team, their cases all aboard.</param>
/// <param name="ExtraBaggage">More cases than usual.</param>
/// <param name="Pet">A pet carrier along.</param>
/// <param name="Haul">How big the jobs here ordinarily run.</param>
public sealed record LuggageTrip(
    Guid TripId, TripType Type, int Pax,
    int Children = 0, double? NightsAway = null,
    bool SecondHomeSeason = false, bool SkiSeason = false,
    bool GolfPlace = false, bool Golfer = false,
    bool Team = false, bool ExtraBaggage = false,
    bool Pet = false,
    LuggageHaul Haul = LuggageHaul.Domestic);
