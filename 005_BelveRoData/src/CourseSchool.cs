using Microsoft.EntityFrameworkCore;
using BelveRo.Core;
using BelveRo.Core.Crew;

namespace BelveRo.Data;

/// <summary>One school's price for sending this pilot: the ticket, the training it supplies, and the nights around it.</summary>
public sealed record CourseSchool(
    string SchoolId,
    string Name,
    string AirportIcao,
    double? DistanceNm,
    decimal TicketUsd,
    double TicketHours,
    int Nights,
    decimal NightsUsd,
    decimal TotalUsd);
