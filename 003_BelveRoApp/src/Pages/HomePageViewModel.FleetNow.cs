/*
 * Builds the home page's bindable state: a fleet list showing what each owned aircraft is doing and
 * a one-line count summary. FleetNowAsync starts the fleet, activity and crew reads together,
 * then gives each aircraft exactly one status in a fixed priority order.
 * The remaining observable properties hold the week, cash, feed and guide cards.
 */
using System.Data;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using BelveRo.Core.Domain;
using BelveRo.Core.Operators;
using BelveRo.Core.Trips;
using BelveRo.Data;
using BelveRo.Data.Views;

namespace BelveRo.App.Pages;

public sealed partial class HomePageViewModel : PageViewModel
{
    private async Task FleetNowAsync(DateTime now)
    {
        // All three reads start before any await, so they run concurrently. When crews is null
        // the crew read is null and the loop below is skipped.
        Task<IReadOnlyList<FleetAircraft>> fleetRead = fleet.FleetAsync();
        Task<JetActivity> activityRead = status.AircraftActivityAsync();
        Task<IReadOnlyList<CrewTripView>>? crewTrips = crews?.TripsAsync();
        Observe([fleetRead, activityRead, crewTrips]);
        IReadOnlyList<FleetAircraft> owned = await fleetRead;
        Dictionary<Guid, (string Region, string Captain)> withCrews = [];
        if (crewTrips != null)
            foreach (CrewTripView trip in await crewTrips)
            {
                // Takes the first leg that is neither departing, arrived nor ended. A trip with no such
                // leg adds nothing, and a later trip for the same aircraft overwrites an earlier
                // one.
                CrewLegView? leg = trip.Legs.FirstOrDefault(l => l.Phase is not (CrewLegPhase.Taxiing or CrewLegPhase.Landed or CrewLegPhase.Done));
                if (leg == null) continue;
                // The first text reads "FROM → TO · lands HH:mmZ" only for a flying leg that has a
                // landing time; otherwise it ends with the leg's state.
                withCrews[trip.AircraftId] = (
                    $"{leg.FromIcao} → {leg.ToIcao}" + (leg.LandingUtc is { } landed && leg.Phase == CrewLegPhase.Airborne
                        ? $" · lands {landed:HH:mm}Z" : " · " + leg.State),
                    $"Capt. {trip.CaptainName}");
            }
        JetActivity jet = await activityRead;
        List<FleetNowRow> rows = [];
        int onTrip = 0, flying = 0, rentedOut = 0, onDelivery = 0;
        // Each aircraft goes to exactly one branch, checked in order: delivery, rented out, flown
        // by a hired crew, the owner's non-freelance active trip, then available. So an aircraft
        // with a delivery due shows as on its way even if it is also rented out or crewed.
        foreach (FleetAircraft row in owned)
        {
            Aircraft ac = row.Aircraft;
            string type = AircraftLabels.Name(ac.Type?.JetCardName ?? "");
            if (ac.DeliveryDueUtc is { } due)
            {
                onDelivery++;
                rows.Add(new(ac.Registration, type, new("On its way", "Info"),
                    $"To {ac.LocationIcao} · {due:ddd dd MMM HH:mm}Z",
                    "A delivery or a hired ferry", "Info"));
            }
            else if (ac.RentedOutTo != null)
            {
                rentedOut++;
                rows.Add(new(ac.Registration, type, new("Rented out", "Muted"),
                    "At " + ac.LocationIcao, row.RentOut?.RentedTo is { } renter ? "Rented by " + renter : "Rented out", "Muted"));
            }
            else if (withCrews.TryGetValue(ac.Id, out (string Leg, string Captain) crewed))
            {
                flying++;
                rows.Add(new(ac.Registration, type, new("Flying · crew", "Info"), crewed.Leg, crewed.Captain, "Info"));
            }
            else if (row.IsActive && _activeTrip is { IsFreelance: false } own)
            {
                onTrip++;
                rows.Add(new(ac.Registration, type, new(jet.Headline, "Accent"),
                    "At " + ac.LocationIcao,
                    Itinerary.Route(own) + " · you fly", "Accent"));
            }
            else
            {
                rows.Add(new(ac.Registration, type, new("Available", "Good"),
                    "At " + ac.LocationIcao, row.IsActive ? "Your active aircraft" : "Ready for a job", "Good"));
            }
        }
        // Every read has been awaited before the collection is touched, so a failed read leaves
        // the previous rows in place.
        FleetNow.Clear();
        foreach (FleetNowRow row in rows) FleetNow.Add(row);
        List<string> parts = [];
        if (onTrip > 0) parts.Add($"{onTrip} on a trip");
        if (flying > 0) parts.Add($"{flying} flying");
        if (rentedOut > 0) parts.Add($"{rentedOut} rented out");
        if (onDelivery > 0) parts.Add($"{onDelivery} on its way");
        // Available aircraft have no counter, so they are the remainder. With five aircraft, one
        // on a trip and two rented out, the summary is "1 on a trip  ·  2 rented out  ·  2
        // available". An empty fleet gives an empty summary.
        int idle = rows.Count - onTrip - flying - rentedOut - onDelivery;
        if (idle > 0) parts.Add($"{idle} available");
        FleetSummary = string.Join("  ·  ", parts);
    }

    private async Task<IReadOnlyList<FlownHours>> HoursSinceAsync(DateTime sinceUtc) =>
        await logs.FlownHoursAsync(sinceUtc, validOnly: true);

    /// <summary>
    /// Each [ObservableProperty] partial property gets a generated body that raises change
    /// notifications, so setting it updates bindings.
    /// </summary>
    [ObservableProperty]
    public partial bool HasWeek { get; set; }

    /// <summary>
    /// [NotNull] tells nullable analysis that reading the property gives a non-null string despite
    /// the nullable type.
    /// </summary>
    [ObservableProperty]
    [NotNull]
    public partial string? WeekTitle { get; set; } = "";

    [ObservableProperty]
    [NotNull]
    public partial string? WeekRegion { get; set; } = "";

    [ObservableProperty]
    public partial string? WeekRegionGoes { get; set; } = "";

    [ObservableProperty]
    [NotNull]
    public partial string? WeekEventsEmpty { get; set; } = "";

    [ObservableProperty]
    [NotNull]
    public partial string? WeekOperatorsEmpty { get; set; } = "";

    [ObservableProperty]
    public partial bool HasWeekForecast { get; set; }

    [ObservableProperty]
    [NotNull]
    public partial string? WeekForecastLabel { get; set; } = "";

    [ObservableProperty]
    [NotNull]
    public partial string? Cash { get; set; } = "";

    [ObservableProperty]
    [NotNull]
    public partial string? CashTrend { get; set; } = "";

    [ObservableProperty]
    public partial bool CashTrendUp { get; set; } = true;

    /// <summary>
    /// HasCashPoints is set separately and is not computed from this collection.
    /// </summary>
    [ObservableProperty]
    [NotNull]
    public partial System.Windows.Media.PointCollection? CashPoints { get; set; } = new();

    [ObservableProperty]
    public partial bool HasCashPoints { get; set; }

    [ObservableProperty]
    [NotNull]
    public partial string? TripsSummary { get; set; } = "";

    [ObservableProperty]
    [NotNull]
    public partial string? Problem { get; set; } = "";

    [ObservableProperty]
    public partial EmptyState NextUpEmptyView { get; set; } = new("IconHome", "");

    [ObservableProperty]
    public partial EmptyState ActivityEmptyView { get; set; }

    [ObservableProperty]
    [NotNull]
    public partial string? ActivityTitle { get; set; } = "Activity";

    [ObservableProperty]
    [NotNull]
    public partial string? FeedTab { get; set; } = "Activity";

    /// <summary>
    /// Unlike the [NotNull] strings, PastFlight may be null, so bindings must allow for a missing
    /// debrief.
    /// </summary>
    [ObservableProperty]
    public partial FlightDebriefView? PastFlight { get; set; }

    [ObservableProperty]
    [NotNull]
    public partial string? PastFlightsNote { get; set; } = "";

    [ObservableProperty]
    [NotNull]
    public partial string? NewsNote { get; set; } = "";

    [ObservableProperty]
    public partial bool HasGuide { get; set; }

    [ObservableProperty]
    public partial bool GuideIsFirstDay { get; set; }

    [ObservableProperty]
    [NotNull]
    public partial string? GuideTitle { get; set; } = "";

    [ObservableProperty]
    [NotNull]
    public partial string? GuideCount { get; set; } = "";

    [ObservableProperty]
    public partial FirstDayStep GuideNext { get; set; }
}
