namespace BelveRo.Data;

/// <summary>
/// A radio service at an airport and its frequency.
/// </summary>
/// <param name="Type">The source's service type, verbatim (TWR, APP, GND, ATIS, UNICOM, ...).</param>
/// <param name="Description">The source's description, verbatim.</param>
/// <param name="Mhz">The frequency, MHz.</param>
public sealed record AirportRadio(string Type, string Description, double Mhz);
