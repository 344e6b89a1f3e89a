/*
 * Immutable records hold preformatted text and flags for the career screen's logbook, licence and
 * school lists. Their computed properties turn those flags into chips and visibility switches for
 * binding.
 */
using System;

namespace BelveRo.App.Pages;

/// <summary>One logbook line: an aircraft flight type or flight class.</summary>
public sealed record LogbookRow(string Type, string Class, int Flights, string Hours, double Share = 0)
{
    /// <summary>
    /// Only a count of exactly one is singular. Otherwise N0 groups thousands, so 1200 gives "1,200
    /// flights" in an English culture and 0 gives "0 flights".
    /// </summary>
    public string FlightsText => Flights == 1 ? "1 flight" : $"{Flights:N0} flights";
}

/// <summary>One rating row for the Licences page, ready to bind.</summary>
public sealed record RatingRow(string Code, string Name, string Status, string Requirement,
                               string Fee, string Types, bool CanBook, bool Held, string TypesAll = "")
{
    /// <summary>
    /// The tone comes from Tones.Rating for the code, and both trailing chip fields stay empty.
    /// </summary>
    public BelveRo.Data.Views.Chip ClassChip => new(Code, Tones.Rating(Code), "", "");
    /// <summary>
    /// Held is checked first, so a held rating is always "Good" whatever Status says. Any unheld
    /// status other than "Not yet" gets the calendar chip.
    /// </summary>
    public BelveRo.Data.Views.Chip StatusChip =>
        Held     ? new(Status, "Good", "IconCheck", "")
        : Status == "Not yet" ? new(Status, "Muted", "", "")
        :            new(Status, "Accent", "IconCalendar", "");
}

/// <summary>One school in the list — either the airline's, or one of the wider operators.</summary>
public sealed record SchoolRow(string Id, string Name, string Kind, string Icao, string Distance,
                               string SchoolFee, string SchoolNote,
                               string OwnFee, string OwnNote,
                               bool IsHere, bool CanBookOwn, bool Bookable = true,
                               bool HasSchoolAircraft = true,
                               Guid? OwnAircraftId = null, string OwnDetail = "",
                               decimal? SchoolFeeUsd = null, decimal? OwnFeeUsd = null)
{
    /// <summary>
    /// This is the inverse of IsHere, for views that show away schools.
    /// </summary>
    public bool IsAway       => !IsHere;
    // The school line only applies where the pilot is standing and the school has a
    // training-class type. The "own aircraft" note shows wherever they're booked in.
    public bool SignUpShown  => IsHere && Bookable && HasSchoolAircraft;
    /// <summary>
    /// IsHere plays no part here, so an away school can still show it. Clearing Bookable hides both
    /// lines.
    /// </summary>
    public bool OwnShown     => CanBookOwn && Bookable;
}
