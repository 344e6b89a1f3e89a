// Travel booked to the pilot's account: a passenger fare or a pilot's ticket
// deduction (ferry.md: travel tickets, crew.md: the ledger line).
using System;
using System.Linq;

namespace BelveRo.Core.Domain;

/// <summary>
/// A passenger fare, or a pilot's ticket deduction (ferry.md: travel
/// tickets, crew.md: ticket deduction).
/// </summary>
public sealed class TravelTicket : Entity
{
    /// <summary>One ticket, scoped the way every row in the save is.</summary>
    public Guid CompanyId { get; set; }

    /// <summary>The pilot's account, or null for a firm charter's passenger line.</summary>
    public Guid? CrewMemberId { get; set; }

    /// <summary>
    /// Kind decides the seat shape in TravelTickets.Seat and, with Status, how Stage reads an
    /// OwnFlight ticket.
    /// </summary>
    public TicketKind Kind { get; set; }

    /// <summary>
    /// Cancelled overrides every time check in Stage; Undepartable only changes the reading when
    /// Kind is OwnFlight.
    /// </summary>
    public TicketStatus Status { get; set; }

    /// <summary>When the ticket's trip sets off (ferry.md, voyage.md).</summary>
    public DateTime SetsOffUtc { get; set; }

    /// <summary>When the ticket's trip arrives (ferry.md, voyage.md).</summary>
    public DateTime ArrivesUtc { get; set; }

    /// <summary>The fare, or the deduction off the salary, in USD (ferry.md: positioning flights are priced; crew.md: The ticket deduction).</summary>
    public decimal Usd { get; set; }

    /// <summary>The six-letter reservation number (ferry.md).</summary>
    public string Reference { get; set; } = "";

    /// <summary>The seat (ferry.md).</summary>
    public string Seat { get; set; } = "";

    /// <summary>The travelling person's name (voyage.md).</summary>
    public string PassengerName { get; set; } = "";

    /// <summary>The carrier flying the trip, empty when none is named (ferry.md).</summary>
    public string Carrier { get; set; } = "";

    /// <summary>The leg's origin (ferry.md).</summary>
    public string FromIcao { get; set; } = "";

    /// <summary>The leg's destination (ferry.md).</summary>
    public string ToIcao { get; set; } = "";

    /// <summary>
    /// Nullable; set only when New is given a trip leg.
    /// </summary>
    public Guid? TripLegId { get; set; }
}

/// <summary>
/// The deterministic shape of a ticket's paper (ferry.md: the reservation
/// number, the seat): derived from the ticket's own id, so the same ticket
/// always reads the same reservation and seat.
/// </summary>
public static class TravelTickets
{
    /// <summary>
    /// The letters used for reservation numbers (no I, no O).
    /// </summary>
    private const string Letters = "ABCDEFGHJKLMNPQRSTUVWXYZ";

    /// <summary>The six-letter record locator, derived from the ticket's own id.</summary>
    public static string Reference(Guid id)
    {
        // Guid.ToByteArray gives 16 bytes; the locator uses only the first six, one letter per
        // byte.
        var bytes = id.ToByteArray();
        // Each byte modulo 24 indexes Letters, e.g. byte 50 gives 2 and so C, byte 200 gives 8 and
        // so J.
        return new string(Enumerable.Range(0, 6).Select(i => Letters[bytes[i] % Letters.Length]).ToArray());
    }

    /// <summary>
    /// The seat, derived from the same id: a cabin row and letter on a
    /// passenger fare, a front-row seat otherwise.
    /// </summary>
    public static string Seat(Guid id, TicketKind kind)
    {
        // The seat reads bytes 7 and 8 only, so it draws on different bytes from the reference.
        var b = id.ToByteArray();
        // A passenger gets row 8 to 37 and A to F, e.g. b[7] = 45 and b[8] = 13 give 8 + 15 and
        // index 1, seat 23B; any other kind gets row 1 to 4 and A or C, so the same bytes give 2C.
        return kind == TicketKind.Airline
            ? $"{8 + b[7] % 30}{"ABCDEF"[b[8] % 6]}"
            : $"{1 + b[7] % 4}{"AC"[b[8] % 2]}";
    }

    /// <summary>
    /// The ticket's reading against the clock: Cancelled whatever preceded
    /// it, Booked before setting off, Travelling until arrival, then Arrived
    /// (ferry.md: Lifecycle).
    /// </summary>
    public static string Stage(TravelTicket t, DateTime nowUtc)
    {
        // Checked first, so a cancelled ticket reads Cancelled whatever the clock says.
        if (t.Status == TicketStatus.Cancelled) return "Cancelled";
        // A booked OwnFlight ticket departs with the flight, not the clock, so it stays Booked after its set-off time.
        if (t.Kind == TicketKind.OwnFlight && t.Status == TicketStatus.Booked) return "Booked";
        // Strictly before set-off is Booked; at exactly SetsOffUtc the ticket already reads
        // Travelling.
        if (nowUtc < t.SetsOffUtc) return "Booked";
        // At exactly ArrivesUtc the reading is Arrived; if ArrivesUtc is not after SetsOffUtc, the
        // ticket goes straight from Booked to Arrived.
        return nowUtc < t.ArrivesUtc ? "Travelling" : "Arrived";
    }

    /// <summary>
    /// A fresh ticket with its paper values already set (Reference and Seat
    /// are stored, so a paper the player saw is never re-derived).
    /// </summary>
    /// <param name="passenger">Who the ticket travels (ferry.md).</param>
    /// <param name="usd">The fare at issue (ferry.md).</param>
    public static TravelTicket New(
        Guid companyId, Guid? crewMemberId, string passenger, TicketKind kind,
		string from, string to,
		DateTime setsOffUtc, DateTime arrivesUtc,
        decimal usd, string carrier = "", Guid? tripLegId = null)
    {
        // Reference and Seat are read from t.Id right after construction, so the paper depends on
        // the Id the object already carries at this point.
        var t = new TravelTicket
        {
            CompanyId = companyId, CrewMemberId = crewMemberId, PassengerName = passenger,
            Kind = kind, FromIcao = from, ToIcao = to, SetsOffUtc = setsOffUtc,
            ArrivesUtc = arrivesUtc, Usd = usd, Carrier = carrier,
            TripLegId = tripLegId
        };

        (t.Reference, t.Seat) = (Reference(t.Id), Seat(t.Id, kind));
        return t;
    }
}
