/*
 * Holds one immutable market entry, which is a used listing, a lease or a new-build type, together
 * with two mutable flags for selection and comparison. Which kind a row is comes from which
 * identifier is set. A ListingId marks a listing. A RentalId marks a lease. With neither, the row
 * is a new build or the player's airframe. The computed text properties check ListingId first and
 * RentalId second to choose their wording. Only the IsSelected and IsCompared setters raise
 * PropertyChanged, since the positional values are init-only and never change after construction.
 * Equality is by reference, and IsSameItem is the way to match an old row to a refreshed one.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using BelveRo.Core.Domain;

namespace BelveRo.App.Pages;

/// <summary>
/// One line of a filter list: a listing row, a leased entry, or a new-build
/// spec. Observable so the list updates when a row's compare state changes.
/// </summary>
public sealed record MarketRow(
    Guid? ListingId,
    string? NewTypeName,
    string Title,
    /// <summary>
    /// The item's one-line description: the plane for a listing, the crew &amp;
    /// task for a rental, the pitch for a new build.
    /// </summary>
    string Detail,
    /// <summary>The place and the price on the header's second line: a
    /// listing's delivery airport, a rental's home base (and any asking
    /// price), a new build's salesman's airport (and the base rate).</summary>
    string Where,
    /// <summary>The big number on the right, and what it cares about: a listing's
    /// asking price, a rental's monthly fee (and any asking price), a new
    /// build's base rate, or the player's airframe reselling value.</summary>
    string Price,
    /// <summary>A warning that reads red, for a leased flight the player has
    /// already used: what the next flight will cost rather than what it did.</summary>
    string Note,
    Guid? RentalId = null,
    /// <summary>True when the price is more than the player's cash on hand:
    /// the filter list reads red and the Filter's Cost ranges gate the row in.</summary>
    bool OverCash = false,
    /// <summary>A listing's asking price as a number, for ranking and the Cost
    /// ranges; 0 for leased and new-build rows.</summary>
    decimal PriceValue = 0m,
    /// <summary>The aircraft's class for ranking: null for a leased entry, which
    /// carries any class, and for a new build, which has no used examples.</summary>
    AircraftClass? Class = null,
    /// <summary>The year, for ranking and the Year range; 0 when there is none
    /// (leased rows, new-build specs, the player's airframe).</summary>
    int Year = 0,
    /// <summary>Airframe time, likewise. A new build has none.</summary>
    double Hours = 0,
    /// <summary>False when the price is past the player's means, which is what
    /// puts the "can't afford" badge on a row.</summary>
    bool Affordable = true,
    /// <summary>Passenger seats, for the filter's three-way's presets and
    /// ranges; 0 when there is none (leased entries, whose type the header
    /// names).</summary>
    int Pax = 0,
    /// <summary>Range in nm, likewise.</summary>
    double RangeNm = 0,
    /// <summary>Condition as a 0-100 number, overall (for wear); 100 where there
    /// is none. The list shows and ranks it as it stands.
    /// A new build does not carry one: no plane of its type has been flown.</summary>
    double Condition = 100,
    /// <summary>The used listing's location, for sorting by distance: an airport
    /// or a landmark, whichever it sits at. Empty for a lease, which has no
    /// place to fly to, and for a new build, which is not flown.</summary>
    string Location = "",
    /// <summary>The used listing's registration, for the filter's Reg. search:
    /// its designation in brackets after the type in place of the class. Empty
    /// when there is none, which reads the same as the class.</summary>
    string Registration = "",
    /// <summary>The dealer selling the listing, for the filter's Seller search and
    /// the second line once it has been located; empty for the rest.</summary>
    string Seller = "",
    /// <summary>The great-circle distance from the player's airport, for sorting
    /// by it and the second line once it has been computed; null where there is
    /// no distance (a lease, which is not flown).</summary>
    double? DistanceNm = null,
    /// <summary>Where the type is in the sim's own catalogue (its title, its
    /// capacity and range), shown on a new build's second line; empty where a
    /// live catalogue was not to hand or the type is not found there.</summary>
    string InTheSim = "",
    /// <summary>True for the player's own airframe in a Sell list, so the
    /// second line can read "trade-in value" instead of a place.</summary>
    bool IsPlayer = false,
    /// <summary>True where the type has no bundled or user-supplied MSFS 2024
    /// model: the catalogue can sell it, but no 3D model, panel or systems
    /// tree can be resolved for it. Shows on new-build and listing rows alike,
    /// through <see cref="NoModelNote"/>.</summary>
    bool NoModel = false)
    : INotifyPropertyChanged
{
    /// <summary>
    /// Backing field for IsSelected. It starts false and is changed only through the setter, so
    /// every change raises a notification.
    /// </summary>
    private bool _isSelected;
    /// <summary>
    /// Backing field for IsCompared. It follows the same rule as _isSelected.
    /// </summary>
    private bool _isCompared;

    /// <summary>
    /// Empty whenever NoModel is false, so a row with a model shows no note text.
    /// </summary>
    public string NoModelNote => NoModel
        ? "No MSFS 2024 model: use an AI crew, or scan your add-on"
        : "";

    /// <summary>The line under the title: a used listing's registration and
    /// year, a leased entry's type (its crew carries any class), a new
    /// build's detail.</summary>
    public string SubLine => ListingId is not null
        ? $"{Registration} · {Year}"
        : Detail;

    /// <summary>Whether the airframe columns carry a number: a real airframe,
    /// which is a used listing or the player's own.</summary>
    public bool ShowsAirframe => ListingId is not null || IsPlayer;

    /// <summary>Hours as working as comparable, for the table column.</summary>
    public string HoursText => ShowsAirframe ? $"{Hours:N0} h" : "—";

    /// <summary>Condition as the table column's 0-100 number, or "New" for a
    /// type no example of which has been flown; "—" where there is none at
    /// all (leases).</summary>
    public string ConditionText => ShowsAirframe
        ? $"{Condition:0}%"
        : NewTypeName is null ? "—" : "New";

    /// <summary>
    /// Uses the same rule as ShowsAirframe, so a condition figure exists only for a used listing or
    /// the player's airframe.
    /// </summary>
    public bool HasCondition => ShowsAirframe;

    /// <summary>The table column's first line: the place code (airport + region,
    /// as the fleet lists them) for a listing, the lease's home base likewise,
    /// "Factory" for a new build.</summary>
    public string AtCode => ListingId is not null
        ? Location
        : RentalId is not null
            ? Where.Split(separator: " · ")[0]
            : "Factory";

    /// <summary>The second line: distance and dealer for a listing, where a
    /// lease, a build and the player's type each keep their own.</summary>
    public string AtNote => ListingId is not null
        ? DistanceNm is { } nm ? $"{nm:N0} nm · {Seller}" : Seller
        : RentalId is not null
            ? string.Join(" · ", Where.Split(separator: " · ").Skip(1))
            : Note;

    /// <summary>True while the row is in the player's comparison basket.</summary>
    public bool IsCompared
    {
        // Returns the stored flag. Reading it never raises a notification.
        get => _isCompared;
        // Stores the comparison flag and raises a notification only when the value actually
        // changes.
        set
        {
            // Setting the flag to its current value returns here without notifying, which spares
            // listeners redundant updates.
            if (_isCompared == value)
                return;
            // The field is written before the event is raised, so handlers that read IsCompared
            // already see the new value.
            _isCompared = value;
            // Names the property with nameof, so a rename keeps the notification pointing at the
            // right member.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsCompared)));
        }
    }

    /// <summary>False for a lease, which has no airframe to compare: the one's
    /// crew and base carry to any plane, and the list simply draws it on them.</summary>
    public bool CanCompare => RentalId is null;

    /// <summary>True while the row is the list's single selection: the one the
    /// dock carries.</summary>
    public bool IsSelected
    {
        // Returns the stored selection flag.
        get => _isSelected;
        // Stores the selection flag and notifies listeners only on a real change.
        set
        {
            // Setting the flag to its current value returns without raising the event.
            if (_isSelected == value)
                return;
            // The field is updated first, so handlers reading IsSelected during the event see the
            // new state.
            _isSelected = value;
            // The null-conditional call skips the notification when nothing has subscribed yet.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
        }
    }

    /// <summary>
    /// Raised only by the IsSelected and IsCompared setters. Every other property is fixed once the
    /// row is built, and the computed text properties derive from those fixed values, so they never
    /// notify.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Rows are equal only to themselves, so the list can tell two
    /// drawn rows apart even when every value matches.</summary>
    public bool Equals(MarketRow? other) => ReferenceEquals(this, other);

    /// <summary>
    /// The hash comes from object identity to stay consistent with the reference-based Equals. Two
    /// rows with identical values therefore count as different keys in hashed collections. Matching
    /// by content goes through IsSameItem instead.
    /// </summary>
    public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);

    /// <summary>True where the two name one listing, with the observable flags
    /// ignored so a refill matches rows whose selection and comparison state
    /// have changed since they were drawn.</summary>
    public bool IsSameItem(MarketRow other) =>
        ListingId == other.ListingId
        && NewTypeName == other.NewTypeName
        && RentalId == other.RentalId;
}
