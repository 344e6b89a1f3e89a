/*
 * The fleet page: one FleetCard per aircraft, each carrying its board row. A load reads the fleet
 * and its last thirty days together and rebuilds the cards; the card a view names (a registration)
 * is the one picked. Each action (fly it, sell, hand a lease back, buy it out, offer it for rent,
 * stop offering, take it back) goes to the fleet service, shows the refusals it answers with, and
 * reloads.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Domain;
using BelveRo.Data;
using BelveRo.Data.Views;

namespace BelveRo.App.Pages;

/// <summary>The company's aircraft: where each is, what it is doing and what it earns, with what can be done with it.</summary>
public sealed partial class FleetPageViewModel(
    IFleetService fleet,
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
            var aircraft = await aircraftRead;
            var days = (await daysRead).ToDictionary(d => d.AircraftId, d => d.Days);
            if (Superseded(ticket)) return;
            // The registration asked for is applied once; later loads keep the player's pick.
            var wanted = _wanted ?? Picked?.Registration;
            _wanted = null;
            Cards.Clear();
            foreach (var f in aircraft.OrderByDescending(f => f.IsActive).ThenBy(f => f.Aircraft.Registration))
                Cards.Add(Card(f, days.GetValueOrDefault(f.Aircraft.Id) ?? []));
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

    /// <summary>One aircraft's card and board row.</summary>
    private static FleetCard Card(FleetAircraft f, IReadOnlyList<FleetDay> days)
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
        };
    }

    /// <summary>The type's tanks in US gallons, where known.</summary>
    private static double? FuelCapacity(AircraftType type) => type.FuelCapacityUsGal is > 0 ? type.FuelCapacityUsGal : null;
}

/// <summary>One line of an aircraft's specification on its card.</summary>
public sealed record SpecItem(string Label, string Value);
