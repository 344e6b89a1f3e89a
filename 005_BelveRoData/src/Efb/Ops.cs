/*
 * Immutable records for the operations card, the dispatch, board, messages and bookings the tablet
 * draws from one snapshot. EfbOps holds them with a version and a sequence stamp. The last three
 * parameters have defaults, so a card can be built from the first six values alone. In that case
 * Bookings and Company are null and BookingsNote is empty, so any reader of those members has to
 * allow for null. EfbLogo is a plain value record of four strings.
 */
using System.Collections.Generic;

namespace BelveRo.Data.Efb;

// V = 1 of the operations card grammar (family C):
// Cockpit and Dispatch draw one card — the aircraft the ROSTER gives the cockpit, the company's
// ON-SCHEDULE DATA, one line of the board (JOBS at a virtual, TRIP MESSAGES at a kiosk), and here
// — now and once any has run out — the agent's BOOKINGS board. The desk cites the agent, the
// service, where and when and WHAT the agency knows, and it does not say WHY: that belongs to
// Platform.scui.WhyIThinkThat alone. Data never reads the desk's own tables; the
// snapshot service builds these lines from ItineraryDispatchRecord and AgentBookRecord. Seq is
// effective desk revisions of the newspaper — boards and wires due now, a weather report in its
// issue window, a departed date — never clock or ticks, and Messages/Bookings stay in the order
// their source records already sit in (the newspaper sorts its own boards).
// The logo rides here rather than as a fifth card kind: it is always present beside a card.
public sealed record EfbOps(
    int                         V,
    long                        Seq,
    EfbDispatch                 Dispatch,
    IReadOnlyList<EfbJob>       Board,
    string                      BoardNote,
    IReadOnlyList<EfbNotice>    Messages,
    IReadOnlyList<EfbBooking>   Bookings           = null,
    string                      BookingsNote       = "",
    EfbLogo                     Company            = null)
{
    /// <summary>
    /// Fixed discriminator "ops", set apart from EfbNews's "news". Because it is computed, it can
    /// never be set through the constructor or a with-expression.
    /// </summary>
    public string Kind => "ops";
}

// Placeholder-only: present with V=1 for grammar stability, never rendered in Phase C. Phase G/H put
// brand colour on screen; these are the live company's documented values.
public sealed record EfbLogo(string Path, string Initials, string Primary, string Secondary);
