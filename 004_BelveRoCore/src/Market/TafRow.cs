namespace BelveRo.Core.Market;

/// <summary>One FAA Terminal Area Forecast aeronautical-activity row for one airport-year.</summary>
public sealed record TafRow(
    string LocId,
    string State,
    int Year,
    int Scenario,
    double AirCarrier,
    double AirTaxi,
    double ItinerantGa,
    double BasedJets = 0,
    double? Latitude = null,
    double? Longitude = null);
