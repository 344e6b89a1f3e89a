using BelveRo.Core.Airports;
using BelveRo.Core.Domain;
using BelveRo.Core.Pilot;

namespace BelveRo.Data;

/// <summary>One school, quoted for one rating: what the seat costs, flown in the school's own rental or in
/// your own plane — plus how far away it is. The split lets the deal sheet
/// show the full cost both ways before you commit to a school.</summary>
// @lat: [[pilots-and-progression#Your aircraft, your school]]
public sealed record SchoolQuote(
    FlightSchool School, RatingOffer Offer,
    decimal CourseFee,             // the instruction — same either way
    decimal AircraftShare,         // the school's rental for your time in the type (0 = you bring the plane)
    string? SchoolAircraftType,    // the plane the school flies it in; null = you bring it
    Aircraft? OwnAircraft,
    double? DistanceNm = null,     // distance to YOUR airport; null when the airport's gone (or it's a sandbox)
    // Flown in your OWN aircraft (the instructor still bills their flight hours; no aircraft or
    // fuel bill, since the plane's already paid for and sitting on your ramp). The aircraft is null when
    // you don't hold a type-matched airframe.
    Aircraft? YourAircraft = null, InstructorTrip? Instructor = null)
{
    /// <summary>The school's rental on top of the course — what this school costs you without your own plane.</summary>
    public decimal WithSchoolAircraft => CourseFee + AircraftShare;

    /// <summary>The same course with the instructor's trip on YOUR plane, no rental; just the course fee
    /// when there's no instructor trip.</summary>
    public decimal WithYourAircraft => CourseFee + (Instructor?.TotalUsd ?? 0m);
}

/// <summary>One arm of the rating menu's flight-school chooser: a type, the ratings it'd
/// award, and every school that'll teach it.</summary>
public sealed record TypeSchools(string TypeName, string Rating,
    RatingStanding Standing, IReadOnlyList<string> First, bool CanBook, IReadOnlyList<string> Notes,
    RatingOffer? Offer, IReadOnlyList<SchoolQuote> Schools, int SchoolCount);
