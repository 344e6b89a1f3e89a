using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Data;
using BelveRo.Data.Views;

namespace BelveRo.App.Pages;

/// <summary>
/// One aircraft in the Fleet page's list of what the fleet is doing right now.
/// </summary>
public sealed record FleetNowRow(string Registration, string Model, Chip Status, string Where, string Detail, string Tone);

/// <summary>One airport's conditions today: its category chip, wind, visibility and the reason for the category.</summary>
public sealed record AirportToday(string Icao, Chip Category, string Wind, string Visibility, string Why);

/// <summary>One aircraft's share of today's logged hours: absolute (<see cref="Hours"/>) and relative (<see cref="Share"/>, 0..1) for the bar.</summary>
public sealed record HoursBar(string Registration, string Hours, double Share);
