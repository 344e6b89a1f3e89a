using System;
namespace BelveRo.Core.Clients;

/// <summary>
/// Firm-level inputs for founding a charter: how the office and the parent organisation's name are
/// drawn, and how the office is treated.
/// </summary>
/// <param name="PickOffice">
/// Draws one (office city, office ICAO) pair from the given random source; may return null.
/// </param>
/// <param name="ParentName">Draws the parent organisation's name.</param>
public sealed record FirmInputs(
    Func<Random, (string City, string Icao)?> PickOffice,
    Func<Random, string> ParentName,
    bool OfficeAsProject = false,
    bool OfficeInHand = false,
    bool NameListTakeovers = true,
    double OfficeFactor = 1.0);
