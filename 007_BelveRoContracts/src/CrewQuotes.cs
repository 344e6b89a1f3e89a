using System;
using System.Collections.Generic;

namespace BelveRo.Contracts;

/// <summary>
/// The web's read of what flying a proposed plan would cost a captain (casca-lmj). No money moves here;
/// this shape only lets the page show the numbers on the consent surface.
/// </summary>
public sealed record WebCrewQuote(
    Guid TripId,
    IReadOnlyList<WebCrewPlanLeg> Legs,
    decimal Price,
    decimal CrewPay,
    decimal Travel,
    decimal NightsAway,
    decimal Fuel,
    decimal Fees,
    decimal Maintenance,
    decimal Net,
    decimal NetIfYouFly,
    IReadOnlyList<string> Notes,
    IReadOnlyList<string> Problems,
    string Terms);

/// <summary>One leg of a proposed plan, as the web prices and displays it.</summary>
public sealed record WebCrewPlanLeg(
    int Sequence,
    string FromIcao,
    string ToIcao,
    bool Occupied,
    DateTime ReportUtc,
    DateTime BlockOutUtc,
    DateTime BlockInUtc);

/// <summary>
/// What recalling an agreed charter would cost a captain, and what it puts in the logbook (casca-lmj).
/// </summary>
public sealed record WebRecallTerms(
    Guid TripId,
    string Route,
    string Registration,
    string CaptainName,
    string FirstOfficerName,
    bool CanRecall,
    DateTime? DepartsUtc,
    decimal TicketsPaid,
    string Terms);
