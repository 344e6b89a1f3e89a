/*
 * The fuel page: the active aircraft's fuel, the FBOs' prices at the field it stands on, and its
 * standing fuel order. A load reads the jet first, then the quote at its field, and builds one
 * FboRow per FBO at the company's price for the jet's grade; the FBO the order names starts
 * selected. Order sets a standing order at the selected FBO for the gallons typed, Clear drops it,
 * and both reload. PlanFuel works out the gallons a flight plan's ramp fuel asks for, for the trip
 * and flight pages' "fill to plan" offer.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Economy;
using BelveRo.Core.Fuel;
using BelveRo.Data;

namespace BelveRo.App.Pages;

/// <summary>
/// Fuel for the company's own aircraft: the prices where it stands and the order the
/// ground crew fills before the next flight.
/// </summary>
public sealed partial class FuelPageViewModel(
    IFuelService fuel,
    ILogger<FuelPageViewModel> logger) : PageViewModel
{
    public override string Title => "Fuel";
    public override string Icon => "IconGasStation";
    public override string Subtitle => "Prices where your aircraft is, and its fuel order";
    public override string Placeholder => string.Empty;

    /// <summary>The FBOs at the aircraft's field, cheapest first.</summary>
    public ObservableCollection<FboRow> Fbos { get; } = [];

    /// <summary>The aircraft, where it is and what it holds.</summary>
    [ObservableProperty] private string _aircraftLine = "";

    /// <summary>The standing order, or that there is none.</summary>
    [ObservableProperty] private string _orderLine = "";

    /// <summary>The gallons to order, as typed.</summary>
    [ObservableProperty] private string _gallons = "";

    /// <summary>The last order's outcome or the read that failed.</summary>
    [ObservableProperty] private string _status = "";

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(OrderCommand), nameof(ClearCommand))]
    private bool _hasAircraft;

    private JetFuel? _jet;

    public override Task OnNavigatedToAsync() => LoadAsync();

    /// <summary>Reads the jet and the prices at its field, then rebuilds the rows.</summary>
    public async Task LoadAsync()
    {
        var ticket = NextLoad();
        IsLoading = true;
        try
        {
            var jet = await fuel.JetFuelAsync();
            if (Superseded(ticket)) return;
            _jet = jet;
            Fbos.Clear();
            HasAircraft = jet is not null;
            if (jet is null)
            {
                AircraftLine = "You have no aircraft of your own to fuel.";
                OrderLine = "";
                return;
            }
            var onBoard = jet.OnBoardGal is { } g ? $"{g:N0} gal on board" : "fuel on board unknown";
            AircraftLine = $"{jet.Registration} at {jet.LocationIcao} · {FuelGrades.Name(jet.Grade)} · {onBoard}"
                + (jet.CapacityGal is { } cap ? $" of {cap:N0}" : "");
            OrderLine = jet.HasOrder
                ? $"{jet.OrderGal:N0} gal on order at {jet.OrderAirportIcao}"
                : "No fuel on order.";
            if (jet.LocationIcao.Length == 0) return;
            var quote = await fuel.QuoteAsync(jet.LocationIcao);
            if (Superseded(ticket)) return;
            foreach (var price in quote.Prices.OrderBy(p => quote.CompanyPrice(p, jet.Grade)))
            {
                var unit = quote.CompanyPrice(price, jet.Grade);
                var other = jet.Grade == FuelGrade.Avgas
                    ? "Jet A " + price.JetA.ToString("$0.00", CultureInfo.InvariantCulture)
                    : "100LL " + price.AvgasFullService.ToString("$0.00", CultureInfo.InvariantCulture);
                var note = quote.IsOwned(price.Fbo.Id) ? "Yours" : quote.IsContract(price.Fbo.Id) ? "Contract price" : "";
                Fbos.Add(new FboRow(price.Fbo.Id, price.Fbo.DisplayNameOverride ?? price.Fbo.Name, unit,
                    unit.ToString("$0.00", CultureInfo.InvariantCulture) + "/gal", other, note)
                {
                    IsSelected = price.Fbo.Id == jet.OrderFboId,
                });
            }
            if (Fbos.Count > 0 && !Fbos.Any(f => f.IsSelected)) Fbos[0].IsSelected = true;
            LoadError = "";
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "The fuel page couldn't be read");
            LoadError = "The fuel figures couldn't be read: " + ex.Message;
        }
        finally
        {
            if (!Superseded(ticket)) IsLoading = false;
        }
    }

    /// <summary>Picks the FBO the next order goes to.</summary>
    [RelayCommand]
    private void Select(FboRow row)
    {
        foreach (var f in Fbos) f.IsSelected = ReferenceEquals(f, row);
    }

    /// <summary>Orders the typed gallons at the selected FBO.</summary>
    [RelayCommand(CanExecute = nameof(HasAircraft))]
    private async Task OrderAsync()
    {
        if (!double.TryParse(Gallons, NumberStyles.Number, CultureInfo.CurrentCulture, out var gallons) || gallons <= 0)
        {
            Status = "Type the gallons to order.";
            return;
        }
        try
        {
            await fuel.SetOrderAsync(Fbos.FirstOrDefault(f => f.IsSelected)?.Id, gallons);
            Status = "";
            Gallons = "";
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
        await LoadAsync();
    }

    /// <summary>Drops the standing order.</summary>
    [RelayCommand(CanExecute = nameof(HasAircraft))]
    private async Task ClearAsync()
    {
        try
        {
            await fuel.ClearOrderAsync();
            Status = "";
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
        await LoadAsync();
    }

    /// <summary>
    /// The gallons to order so the aircraft holds the plan's ramp fuel, with the line saying so.
    /// The gallons are null when the tanks already hold enough, or when the plan asks for more
    /// than they take (then the note says what fits).
    /// </summary>
    public static (double? Gallons, string Note) PlanFuel(JetFuel jet, double rampFuelLb, FuelOptions options)
    {
        var density = (double)FuelGrades.DensityLbPerGal(jet.Grade, options);
        if (density <= 0) return (null, "");
        var wanted = rampFuelLb / density;
        var onBoard = jet.OnBoardGal ?? 0;
        if (jet.CapacityGal is { } cap && wanted > cap)
            return (cap - onBoard > 0 ? cap - onBoard : null,
                $"The plan's ramp fuel ({rampFuelLb:N0} lb) is more than the tanks take: filling to {cap:N0} gal.");
        var need = wanted - onBoard;
        if (need < 1)
            return (null, $"The plan's ramp fuel ({rampFuelLb:N0} lb, {wanted:N0} gal) is on board already.");
        return (need, $"The plan's ramp fuel is {rampFuelLb:N0} lb: {need:N0} gal of {FuelGrades.Name(jet.Grade)} to add.");
    }
}
