/*
 * Row types the fuel page binds to. FboRow carries one FBO's prices plus a selectable flag,
 * FuelSpendRow formats a location's yearly totals, and FuelAircraftChoice builds the label for an
 * aircraft the pilot can pick.
 */
using BelveRo.Core.Fuel;

namespace BelveRo.App.Pages;

/// <summary>
/// One FBO's listed prices, as the page lays it out.
/// </summary>
public sealed partial class FboRow : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    public FboRow(string id, string name, decimal price, string priceText, string otherFuelText, string note)
    {
        Id = id; Name = name; Price = price; PriceText = priceText;
        OtherFuel = otherFuelText; Note = note;
    }

    public string Id { get; }
    public string Name { get; }
    public decimal Price { get; }
    public string PriceText { get; }
    public string OtherFuel { get; }
    public string Note { get; }

    /// <summary>
    /// The only property that raises change notifications. The rest are fixed at construction.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    public partial bool IsSelected { get; set; }
}

public sealed record FuelSpendRow(string Where, double Gallons, decimal Dollars, int Purchases)
{
    public string GallonsText => Gallons > 0 ? $"{Gallons:N0} gal" : "";
    public string DollarsText => Dollars.ToString("$#,0", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Dollars per gallon, so 1500 dollars over 300 gallons gives "$5.00". With zero gallons the
    /// text is empty instead of dividing by zero.
    /// </summary>
    public string AverageText => Gallons > 0
        ? (Dollars / (decimal)Gallons).ToString("$0.00", System.Globalization.CultureInfo.InvariantCulture)
        : "";
}

public sealed record FuelAircraftChoice(Guid Id, string Registration, string Icao,
    FuelGrade Grade, bool IsActive)
{
    /// <summary>
    /// An empty Icao shows as "on its way", and " · active" is appended only for active aircraft.
    /// </summary>
    public string Label => Registration + " · "
        + (Icao.Length == 0 ? "on its way" : Icao)
        + (IsActive ? " · active" : "");
}
