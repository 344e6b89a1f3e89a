/*
 * Leg and pin drawing styles for the globe. Members take implicit values from zero, so inserting
 * one shifts every later value.
 */
namespace BelveRo.App.Controls;

/// <summary>How a globe leg is drawn.</summary>
public enum EarthLegKind
{
    Gold,
    Ahead,
    Empty,
    Pick,
    Route,
    Flown,
}

/// <summary>How a globe pin is drawn.</summary>
public enum EarthPinKind
{
    Main, End, Far,
    Job, JobOn, Aircraft,
    Traffic, TrafficYours, TrafficOther,
    Crew, Client,
    Found, Fix, Navaid, TopOfClimb, TopOfDescent,
    Ownship,
    Departure, Arrival, DepartureArrival,
    FuelStop,
    Airport, TrafficCoupled, Home, Office, Event,
}
