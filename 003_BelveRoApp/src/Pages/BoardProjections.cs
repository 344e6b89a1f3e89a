/*
 * Shapes domain data into ready-to-print records for the board and training views, so the views
 * only bind strings, flags and chips. LiftRow.Of takes a priced lift and its quote and formats
 * everything up front: aircraft name plus registration, departure day and time with only the time
 * for arrival, both in UTC, and a whole-dollar price. It also builds the ticket preview and
 * lowercases the operator standing and its term into a "your …" phrase. TrainingRow and CourseRow
 * arrive already formatted.
 */
using System.Globalization;
using BelveRo.Core.Domain;
using BelveRo.Data;
using BelveRo.Data.Views;

namespace BelveRo.App.Pages;

/// <summary>
/// One ticket on offer on the charter board. <see cref="Standing"/> carries the user's
/// own standing with the operator and is blank when there is none.
/// </summary>
public sealed record LiftRow(
    Guid AircraftId, string Operator, string Aircraft, string When, string Price,
    TicketView Ticket, string Standing = "")
{
    /// <summary>
    /// The standing segment and its separator are added only when Standing is non-empty, so a lift
    /// with no standing ends at the schedule. For example, standing "Member" with term "Gold tier"
    /// ends the line in " · your member, gold tier".
    /// </summary>
    public string Line =>
        $"{Operator} · {Aircraft} · {When}" + (Standing.Length > 0 ? " · " + Standing : "");

    /// <summary>
    /// Build a row off a priced lift, with a ticket preview for <paramref name="passenger"/>.
    /// </summary>
    public static LiftRow Of(LiftOption o, LiftQuote quote, string passenger, bool isPlayer = false) =>
        new(o.AircraftId, o.Operator, AircraftLabels.Name(o.TypeName) + " " + o.Registration,
            o.DepartsUtc.ToString("ddd HH:mm", CultureInfo.InvariantCulture) + "Z to "
                + o.ArrivesUtc.ToString("HH:mm", CultureInfo.InvariantCulture) + "Z",
            o.Usd.ToString("C0", Formats.Usd),
            TicketView.Preview(passenger, quote.FromIcao, quote.ToIcao, o.DepartsUtc, o.ArrivesUtc,
                o.Usd, TicketKind.OperatorLift, o.Operator + " · " + o.Registration, isPlayer),
            string.IsNullOrEmpty(o.Standing) ? "" : "your " + o.Standing.ToLowerInvariant()
                + (o.StandingTerm is { Length: > 0 } t ? $", {char.ToLowerInvariant(t[0])}{t[1..]}" : ""));
}

/// <summary>
/// A pilot's training course booking, with its stage and progress.
/// </summary>
public sealed record TrainingRow(
    Guid Id, Guid PilotId, string Pilot, string Course, string School, string Icao,
    string Stage, string Ends, double Progress, bool CanCancel, Chip StageChip);

/// <summary>
/// One row of the simulator courses on offer.
/// </summary>
public sealed record CourseRow(
    string Code, string Name, string Opens, string Fee, string Days, string School,
    string SchoolId, string Icao, string Travel, string Total, bool OpensFleet);
