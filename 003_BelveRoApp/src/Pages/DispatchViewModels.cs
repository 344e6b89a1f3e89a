/*
 * Turns a domain TravelTicket, or the bare facts of a trip not yet booked, into display strings
 * for a ticket card, and defines the readiness-row record for the preflight list. Of and Preview
 * share the same formatting: invariant-culture dates, UTC times suffixed with Z, LandsAt for day
 * rollover and CarrierText for the carrier line. Of takes its stage from TravelTickets.Stage at
 * the given time. Preview fixes the stage to "Not booked" and leaves seat and reference empty, so
 * its Bars list is empty. A ticket with no crew member id is the player's own.
 */
using BelveRo.Core.Domain;

namespace BelveRo.App.Pages;

/// <summary>A ticket, prepared for the passenger's reading. Pure view shaping: the
/// same <c>TravelTicket</c> a second time in words, a card, and its bars.</summary>
public sealed record TicketView(
    string Passenger, string FromIcao, string ToIcao, string Date,
    string SetsOff, string Lands, string Seat, string Reference, string Carrier,
    string Price, string Stage, bool IsPlayer,
    Guid? CrewMemberId)
{
    /// <summary>
    /// Day names, month names and times use the invariant culture, so they read the same whatever
    /// the machine's locale.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv =
        System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>The reference, read as little bars (1 to 3 tall), three for each of its
    /// characters. A pure, deterministic shaping of the reference's own characters: the
    /// same reference reads the same way every day, with no randomness and nothing invented.</summary>
    public IReadOnlyList<int> Bars => Reference
        .SelectMany(c => new[] { 1 + c % 3, 1 + (c / 3) % 2, 1 + (c / 7) % 3 })
        .ToList();

    /// <summary>Shapes a seated ticket for the passenger's reading. A crew member's ticket
    /// reads with the passenger's name; the player's own reads as "You".</summary>
    public static TicketView Of(TravelTicket t, DateTime nowUtc) => new(
        Passenger: t.CrewMemberId.HasValue ? t.PassengerName : "You",
        FromIcao: t.FromIcao,
        ToIcao: t.ToIcao,
        Date: t.SetsOffUtc.ToString("ddd dd MMM", Inv),
        SetsOff: t.SetsOffUtc.ToString("HH:mm", Inv) + "Z",
        Lands: LandsAt(t.SetsOffUtc, t.ArrivesUtc),
        Seat: t.Seat,
        Reference: t.Reference,
        Carrier: CarrierText(t.Kind, t.Carrier),
        Price: t.Usd > 0 ? t.Usd.ToString("C0", Formats.Usd) : "No fare",
        Stage: TravelTickets.Stage(t, nowUtc),
        IsPlayer: !t.CrewMemberId.HasValue,
        CrewMemberId: t.CrewMemberId);

    /// <summary>A ticket that is not booked yet: there is no seat or reference to show,
    /// only where it goes, its passenger, the schedule, the carrier and the fare.</summary>
    public static TicketView Preview(string passenger, string from, string to, DateTime setsOffUtc,
        DateTime arrivesUtc, decimal usd, TicketKind kind = TicketKind.Airline, string carrier = "",
        bool isPlayer = false) => new(
        Passenger: passenger,
        FromIcao: from,
        ToIcao: to,
        Date: setsOffUtc.ToString("ddd dd MMM", Inv),
        SetsOff: setsOffUtc.ToString("HH:mm", Inv) + "Z",
        Lands: LandsAt(setsOffUtc, arrivesUtc),
        Seat: "",
        Reference: "",
        Carrier: CarrierText(kind, carrier),
        Price: usd > 0 ? usd.ToString("C0", Formats.Usd) : "No fare",
        Stage: "Not booked",
        IsPlayer: isPlayer,
        CrewMemberId: null);

    /// <summary>
    /// Gives the arrival time with a +N suffix when it falls on a later calendar date than
    /// departure.
    /// </summary>
    public static string LandsAt(DateTime setsOffUtc, DateTime arrivesUtc)
    {
        // Only the dates are compared, so leaving at 23:30 and arriving at 01:10 gives 1 even
        // though under two hours pass; an arrival dated before departure gives a negative count
        // and no suffix.
        var nextDay = (arrivesUtc.Date - setsOffUtc.Date).Days;
        // With those times this yields "01:10Z +1", while a same-day arrival yields just "01:10Z".
        return arrivesUtc.ToString("HH:mm", Inv) + "Z"
            + (nextDay > 0 ? $" +{nextDay}" : "");
    }

    /// <summary>
    /// Airline always shows fixed text and ignores carrier; the other kinds show carrier when it is
    /// non-empty and otherwise a kind-specific fallback. Carrier must not be null, since its Length
    /// is read.
    /// </summary>
    public static string CarrierText(TicketKind kind, string carrier) => kind switch
    {
        TicketKind.Airline => "Airline ticket · Economy",
        TicketKind.OperatorLift => carrier.Length > 0 ? carrier : "Operator charter",
        TicketKind.HiredFerry => carrier.Length > 0 ? carrier : "With the ferry crew",
        _ => carrier.Length > 0 ? carrier : "Company flight",
    };
}

/// <summary>One readiness line of the preflight, already shaped for the list-of-lines
/// layout: label, reading and a tone tint, plus a text icon.</summary>
public sealed record ReadinessRow(string Label, string Text, string Tone, string Icon);
