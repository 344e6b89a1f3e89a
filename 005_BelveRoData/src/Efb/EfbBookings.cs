/*
 * Turns one BookingView into the phone's EfbBooking row. It first picks a label and tone, then
 * works out the time left before the booking is missed. It also words whether the flight can
 * start, and builds the aircraft text with the caller's typeName function, which maps a type code
 * to its display name. Everything else is formatted by ViewText, Itinerary and Usd and passed
 * positionally to the row.
 */
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Trips;
using BelveRo.Data.Views;

namespace BelveRo.Data.Efb;

/// <summary>The phone's Booked row, from what the charter board shows of a charter: kind, operator,
/// what the flight is worth, the live countdowns, and whether it can start now.</summary>
public static class EfbBookings
{
    public static EfbBooking Of(BookingView v, DateTime now, Func<string, string> typeName)
    {
        var t = v.Trip;
        // A roadshow id outranks the booking kind, and unknown kinds fall back to "Booked". The
        // next assignment then overrides either result, checking in order for an operating
        // company, a won-from name and a passed-on-by name, each only when non-empty.
        var (label, tone) = t.RoadshowId is not null ? ("Roadshow", "Info")
            : v.Kind switch
            {
                BookingKind.Contract => ("Contract flight", "Good"),
                BookingKind.JetCard => ("Jet card call", "Good"),
                BookingKind.Owner => ("Owner trip", "Good"),
                BookingKind.Tender => ("Won tender", "Info"),
                BookingKind.Return => ("Client's return", "Good"),
                _ => ("Booked", "Info"),
            };
        (label, tone) = v.OperatedBy is { Length: > 0 } company ? ("Operated by " + company, "Info")
            : t.WonFromName is { Length: > 0 } won ? ("Won from " + won, "Good")
            : t.PassedOnByName is { Length: > 0 } passed ? ("For " + passed, "Info")
            : (label, tone);
        // This goes negative once the missed time has passed.
        var toClock = v.MissedUtc - now;
        // A warning shows only inside six hours. With 4 h left it reads "missed in" plus TimeLeft,
        // toned by Urgency. With zero or less it reads "missed now". With 8 h left both strings
        // are empty.
        var (whenMissed, urgency) = toClock < TimeSpan.FromHours(6)
            ? ((toClock <= TimeSpan.Zero ? "missed now" : "missed in " + ViewText.TimeLeft(toClock)), ViewText.Urgency(toClock))
            : ("", "");
        // A null or empty NotNow means the flight can start. Any text is shown as the reason, with
        // a Warn tone.
        var (start, startTone) = (v.NotNow ?? "") is { Length: > 0 } why
            ? (why, "Warn")
            : ("Can start now: from the Charter board's Booked tab on the desktop", "Good");
        // The registration is prefixed with a dot separator only when an aircraft is assigned.
        var airframe = v.AircraftRegistration is { } reg ? reg + " · " + typeName(v.AircraftType) : typeName(v.AircraftType);
        // The arguments are positional, so their order must match EfbBooking's. Deadline jobs say
        // "Leave by" instead of "Departs", and empty strings stand for no clash and no reposition.
        return new EfbBooking(
            t.Id.ToString(),
            label, tone,
            t.IsDeadlineJob ? "Leave by" : "Departs",
            ViewText.DayTime(v.DepartsUtc, now),
            ViewText.Countdown(v.DepartsUtc, now),
            Itinerary.Route(t, " → "),
            t.ClientName,
            airframe,
            Usd.Text(t.Price),
            $"Missed if not started by {ViewText.DayTime(v.MissedUtc, now)} ({(toClock <= TimeSpan.Zero ? "now" : "in " + ViewText.TimeLeft(toClock, 1))})",
            whenMissed, urgency,
            start, startTone,
            v.Clash ?? "",
            v.Reposition is { } pos ? "First flies empty " + pos : "");
    }
}
