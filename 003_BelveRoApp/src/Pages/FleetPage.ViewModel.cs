/*
 * The fleet page: one FleetCard per aircraft, each carrying its board row. A load reads the fleet
 * and its last thirty days together and rebuilds the cards; the card a view names (a registration)
 * is the one picked. Each action (fly it, sell, hand a lease back, buy it out, offer it for rent,
 * stop offering, take it back) goes to the fleet service, shows the refusals it answers with, and
 * reloads. Each card also carries its aircraft's cabin, read from the cabin service beside the fleet:
 * fitting an item, pausing or resuming its plan, and cleaning go there the same way.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using BelveRo.App.Dialogs;
using BelveRo.Core.Cabin;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Data;
using BelveRo.Data.Views;

namespace BelveRo.App.Pages;

/// <summary>The company's aircraft: where each is, what it is doing and what it earns, with what can be done with it.</summary>
public sealed partial class FleetPageViewModel(
    IFleetService fleet,
    ICabinService cabin,
    ILogger<FleetPageViewModel> logger) : PageViewModel
{
    private static readonly CultureInfo Us = CultureInfo.GetCultureInfo("en-US");

    public override string Title => "Fleet";
    public override string Icon => "IconAirplane";
    public override string Subtitle => "Your aircraft, where they are and what they earn";
    public override string Placeholder => string.Empty;

    /// <summary>One card per aircraft, the active one first.</summary>
    public ObservableCollection<FleetCard> Cards { get; } = [];

    /// <summary>The card shown open.</summary>
    [ObservableProperty] private FleetCard? _picked;

    /// <summary>The refusals of the last action, or the read that failed.</summary>
    [ObservableProperty] private string _message = "";

    /// <summary>The hourly rate typed for an offer to rent out.</summary>
    [ObservableProperty] private string _rentRate = "";

    private string? _wanted;

    public override Task OnNavigatedToAsync() => LoadAsync();

    /// <summary>Opens the card of the registration given.</summary>
    public override void OpenView(string view)
    {
        _wanted = view;
        Picked = Cards.FirstOrDefault(c => string.Equals(c.Registration, view, StringComparison.OrdinalIgnoreCase)) ?? Picked;
    }

    /// <summary>Reads the fleet and its days, and rebuilds the cards.</summary>
    public async Task LoadAsync()
    {
        var ticket = NextLoad();
        IsLoading = true;
        try
        {
            var aircraftRead = fleet.FleetAsync();
            var daysRead = fleet.DaysAsync(30);
            var cabinRead = cabin.FleetAsync();
            var aircraft = await aircraftRead;
            var days = (await daysRead).ToDictionary(d => d.AircraftId, d => d.Days);
            var cabins = (await cabinRead).ToDictionary(c => c.AircraftId);
            if (Superseded(ticket)) return;
            // The registration asked for is applied once; later loads keep the player's pick.
            var wanted = _wanted ?? Picked?.Registration;
            _wanted = null;
            Cards.Clear();
            foreach (var f in aircraft.OrderByDescending(f => f.IsActive).ThenBy(f => f.Aircraft.Registration))
                Cards.Add(Card(f, days.GetValueOrDefault(f.Aircraft.Id) ?? [], cabins.GetValueOrDefault(f.Aircraft.Id)));
            Picked = Cards.FirstOrDefault(c => string.Equals(c.Registration, wanted, StringComparison.OrdinalIgnoreCase)) ?? Cards.FirstOrDefault();
            HeaderCount = Cards.Count == 1 ? "1 aircraft" : $"{Cards.Count} aircraft";
            LoadError = "";
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "The fleet couldn't be read");
            LoadError = "The fleet couldn't be read: " + ex.Message;
        }
        finally
        {
            if (!Superseded(ticket)) IsLoading = false;
        }
    }

    [RelayCommand] private Task ActivateAsync(FleetCard card) => RunAsync(async () => await fleet.SetActiveAsync(card.Id) is { } no ? [no] : []);
    [RelayCommand] private Task SellAsync(FleetCard card) => RunAsync(() => fleet.SellAsync(card.Id));
    [RelayCommand] private Task ReturnAsync(FleetCard card) => RunAsync(() => fleet.ReturnLeaseAsync(card.Id));
    [RelayCommand] private Task BuyOutAsync(FleetCard card) => RunAsync(() => fleet.BuyOutAsync(card.Id));
    [RelayCommand] private Task StopOfferingAsync(FleetCard card) => RunAsync(() => fleet.WithdrawOfferAsync(card.Id));
    [RelayCommand] private Task TakeBackAsync(FleetCard card) => RunAsync(() => fleet.TakeBackAsync(card.Id));

    /// <summary>Offers the aircraft for rent at the rate typed.</summary>
    [RelayCommand]
    private Task OfferForRentAsync(FleetCard card)
    {
        if (!decimal.TryParse(RentRate.Replace("$", ""), NumberStyles.Number, Us, out var rate) || rate <= 0)
        {
            Message = "Type the hourly rate to offer it at.";
            return Task.CompletedTask;
        }
        return RunAsync(() => fleet.OfferForRentAsync(card.Id, rate));
    }

    /// <summary>Fits a cabin item, once its question is answered yes.</summary>
    [RelayCommand]
    private Task FitCabinAsync(CabinCardRow row) => AppDialog.Confirm(row.Question, row.Action, "Cancel")
        ? RunAsync(() => cabin.InstallAsync(row.AircraftId, row.Item)) : Task.CompletedTask;

    /// <summary>Pauses a running plan, or resumes a paused one once its question is answered yes.</summary>
    [RelayCommand]
    private Task TogglePlanAsync(CabinCardRow row) => row.PlanRunning || AppDialog.Confirm(row.ResumeQuestion, row.PauseLabel, "Cancel")
        ? RunAsync(() => cabin.SetPlanRunningAsync(row.AircraftId, !row.PlanRunning)) : Task.CompletedTask;

    [RelayCommand] private Task CleanNowAsync(CabinBlock block) => RunAsync(() => cabin.CleanNowAsync(block.AircraftId));
    [RelayCommand] private Task CleanWhenDueAsync(CabinBlock block) => RunAsync(() => cabin.SetCleanWhenDueAsync(block.AircraftId, !block.CleanWhenDue));

    /// <summary>Runs one action, shows what it refused, and reloads.</summary>
    private async Task RunAsync(Func<Task<IReadOnlyList<string>>> action)
    {
        try
        {
            Message = string.Join(" ", await action());
        }
        catch (Exception ex)
        {
            Message = ex.Message;
        }
        await LoadAsync();
    }

    /// <summary>One aircraft's card and board row, with its cabin where it has one.</summary>
    private static FleetCard Card(FleetAircraft f, IReadOnlyList<FleetDay> days, AircraftCabin? cabin)
    {
        var a = f.Aircraft;
        var type = a.Type ?? AircraftType.Default;
        var where = a.InFlightSinceUtc is not null ? "in flight" : a.LocationIcao.Length == 0 ? "on its way" : a.LocationIcao;
        var (status, tone) = a.InMaintenanceUntilUtc is { } shop ? ("In the shop", $"Until {shop:ddd dd MMM HH:mm}Z")
            : f.RentOut?.RentedTo is { } renter ? ("Rented out", "To " + renter)
            : f.OnTrip ? ("On a trip", "Booked")
            : f.IsActive ? ("Active", "The aircraft you fly")
            : ("Idle", "");
        var fuel = a.FuelOnBoardGal is { } gal ? $"{gal:N0} gal" : "unknown";
        var fuelOrder = a.FuelOrderGal > 0 ? $"{a.FuelOrderGal:N0} gal on order at {a.FuelOrderAirportIcao}" : "";
        var hours = days.Sum(d => d.Hours);
        var capacity = FuelCapacity(type);
        var specs = new List<SpecItem>
        {
            new("Built", a.YearBuilt > 0 ? a.YearBuilt.ToString(Us) : "—"),
            new("Airframe", $"{a.AirframeHours:N0} h · {a.Cycles:N0} cycles"),
            new("Seats", type.MaxPax is { } pax ? pax.ToString(Us) : "—"),
            new("Value", f.Value.ToString("C0", Us)),
        };
        var rentTag = f.RentOut is null ? "" : f.RentOut.RentedTo is not null ? "Rented out" : f.RentOut.HourlyRate is not null ? "Offered for rent" : "";
        var board = new BoardRow(
            type.JetCardName, type.Class, 1, 1, AircraftLabels.Name(type.JetCardName), AircraftLabels.SimModel(type.JetCardName),
            type.Class.ToString(), status, f.IsActive ? "Good" : "Muted", where, tone,
            $"{hours:N1} h", $"{days.Count(d => d.Hours > 0)} days flown",
            [.. days.Select(d => new DaySquare(d.Shop ? "shop" : d.Rented ? "rented" : d.Hours > 0 ? "flown" : "idle",
                $"{d.DayUtc:ddd dd MMM}: {d.Hours:N1} h"))],
            "", "Muted", "", "", "Muted", 0, "", "Muted", specs, [], [], [], [])
        {
            Icao = a.LocationIcao,
        };
        return new FleetCard(a.Registration, type.DisplayName, type.Class.ToString(), status, tone,
            typeof(FleetPageViewModel), "Fleet", where, fuel, fuelOrder, $"{hours:N1} h in 30 days", specs)
        {
            Board = board,
            Id = a.Id,
            Condition = $"{a.ConditionPercent:N0}%",
            Ownership = a.Tenure.ToString(),
            CanActivate = !f.IsActive && f.RentOut?.RentedTo is null,
            CanSell = a.Tenure == AircraftTenure.Owned && !f.OnTrip,
            CanReturn = a.Tenure is AircraftTenure.Leased or AircraftTenure.LeaseToBuy or AircraftTenure.Rented && !f.OnTrip,
            CanBuyOut = a.Tenure is AircraftTenure.Leased or AircraftTenure.LeaseToBuy,
            ReturnLabel = a.Tenure == AircraftTenure.Rented ? "Return rental" : "Return lease",
            LocationIcao = a.LocationIcao,
            ConditionPercent = a.ConditionPercent,
            FuelPercent = a.FuelOnBoardGal is { } onBoard && capacity is > 0 ? onBoard / capacity.Value * 100 : null,
            Tenure = a.Tenure.ToString(),
            TenureTone = a.Tenure == AircraftTenure.Owned ? "Good" : "Muted",
            StatusTone = f.IsActive ? "Good" : "Muted",
            Hours = $"{a.AirframeHours:N0} h",
            Pax = type.MaxPax is { } seats ? $"{seats} pax" : "",
            RentTag = rentTag,
            RentOut = f.RentOut?.CantOffer ?? "",
            CanOfferForRent = f.RentOut is { HourlyRate: null, RentedTo: null, CantOffer.Length: 0 },
            CanStopOffering = f.RentOut is { HourlyRate: not null, RentedTo: null },
            CanTakeBack = f.RentOut?.CanTakeBack == true,
            Cabin = cabin is null ? null : Block(cabin),
        };
    }

    /// <summary>One aircraft's cabin block: a row per item and the clean line.</summary>
    private static CabinBlock Block(AircraftCabin c) => new(c.AircraftId, c.Registration, [.. c.Rows.Select(r => Row(c, r))], c.Note ?? "",
        $"Flights since the last clean: {c.FlightsSinceClean}{(c.CleanDue ? ", due" : "")}{(c.CleanUsd is { } usd ? $"; a clean costs {Usd.Text(usd)}" : "")}",
        c.CleanWhenDue, c.CleanBlocker is null && c.FlightsSinceClean > 0, c.CleanBlocker ?? "");

    /// <summary>One cabin item: fitted on its own, or with the question that fits it (the executive layout's switches it back).</summary>
    private static CabinCardRow Row(AircraftCabin c, CabinRow r)
    {
        var detail = string.Join(" · ", new[]
        {
            r.Price > 0 ? Usd.Text(r.Price) : "",
            r.MonthlyFee > 0 ? Usd.Text(r.MonthlyFee) + " a month" : "",
            r.ShopDays > 0 ? $"{r.ShopDays:0.#} days in the shop" : "",
            r.Value > 0 ? "worth " + Usd.Text(r.Value) : "",
        }.Where(s => s.Length > 0));
        var state = r.Included ? new Chip("Included", "Muted") : r.Fitted ? new Chip("Fitted", "Good") : new Chip("Not fitted", "Muted");
        var back = r.Fitted && r.Item == CabinItem.ExecutiveLayout;
        var action = r.Included || r.Fitted && !back ? "" : back ? "Back to the most seats" : "Fit";
        var question = action.Length == 0 ? ""
            : $"{(back ? "Take " + c.Registration + " back to the most seats" : $"Fit {r.Name} to {c.Registration}")} for {Usd.Text(r.Price)}?\n\n"
              + $"It stands in the shop {r.ShopDays:0.#} days{(r.MonthlyFee > 0 ? $", and its plan's first month, {Usd.Text(r.MonthlyFee)}, is paid now" : "")}.";
        var plan = r.Fitted && CabinRules.IsWifi(r.Item);
        return new CabinCardRow(c.AircraftId, c.Registration, r.Item, r.Name, detail, state, action, question,
            action.Length == 0 ? "" : r.Blockers.FirstOrDefault() ?? c.Note ?? "",
            plan, r.PlanRunning ? "Pause plan" : "Resume plan", r.PlanRunning,
            plan && !r.PlanRunning ? $"Start {r.Name}'s plan on {c.Registration} again?\n\nA month already paid for runs out first; otherwise {Usd.Text(r.MonthlyFee)} is paid now." : "");
    }

    /// <summary>The type's tanks in US gallons, where known.</summary>
    private static double? FuelCapacity(AircraftType type) => type.FuelCapacityUsGal is > 0 ? type.FuelCapacityUsGal : null;
}

/// <summary>One line of an aircraft's specification on its card.</summary>
public sealed record SpecItem(string Label, string Value);
