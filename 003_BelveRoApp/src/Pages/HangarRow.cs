using BelveRo.Core.Facilities;

namespace BelveRo.App.Pages;

/// <summary>One row of the hangar screen: an owned aircraft has either a current tie-down
/// (<c>RentalId</c> set), an active offer awaiting acceptance, or is just sitting idle.</summary>
public sealed record HangarRow(
    Guid AircraftId, Guid? RentalId,
    string Registration, string Status, string Offer,
    bool CanRent, bool CanEnd,
    // A tie-down already running can be extended overnight (the point of the tab) - and the
    // nightly opt-in lives right there on the row, no trip back to the aircraft.
    string Night = "", bool CanBookNight = false, Guid? NightId = null,
    // The aircraft's standing overnight state on its airport. Its words decide whether the
    // caption speaks at all: a permit's own line already states it covers the stay, so a second
    // facility line only where the permit is NOT the answer is what keeps the list from stuttering.
    HangarOvernight Overnight = HangarOvernight.Never, string OvernightText = "")
{
    /// <summary>Whether any facility line beyond the daily rate has words of its own.</summary>
    public bool HasOvernight => OvernightText.Length > 0;
}
