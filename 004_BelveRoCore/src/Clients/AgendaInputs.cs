/*
 * Gathers every input for one schedule-planning run into an immutable record, with location and
 * region lookups passed in as caller functions.
 */
using System;
using System.Collections.Generic;

namespace BelveRo.Core.Clients;

/// <summary>
/// Position returns a nullable pair, so a lookup can yield null; Firm is null when the caller
/// leaves it out.
/// </summary>
public sealed record AgendaInputs(
    IReadOnlyList<BelveRo.Core.Events.RealEvent> Events,
    IReadOnlyList<Team> Teams,
    Func<string, (double Lat, double Lon)?> Position,
    Func<string, string> RegionOf,
    IReadOnlyList<BelveRo.Core.Domain.SchoolBreak> Breaks,
    string Hospital,
    BelveRo.Core.Events.EventOptions EventOptions,
    ClientPoolOptions Pool,
    double WeekMaxDays,
    bool Tight,
    FirmShare? Firm = null);
