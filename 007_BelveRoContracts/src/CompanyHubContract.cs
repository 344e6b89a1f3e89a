/*
 * Fixes the company hub's route and its two signal names, which the server and clients must use
 * exactly. Both signals carry no payload, so a client only matches the name and reruns its own
 * read. The names come from nameof, so each signal's wire text is its field name, and renaming a
 * field renames the signal.
 */
namespace BelveRo.Contracts;

/// <summary>
/// The web's company-news SignalR hub (the signals-only variant — the wire's
/// counterpart is today's SignalR-only news path; unchanged by the wire
/// transport swap). One group per company (the authenticated user's own
/// company, resolved server-side — no parameter): a new published story is
/// pushed as a <see cref="News"/> signal and the page refetches the list
/// (PACKET-web-company Decisions; the wire's news push carries no body and
/// neither does the web's, the items are idempotent).
/// </summary>
public static class CompanyHubContract
{
    /// <summary>
    /// Route clients connect to. It sits under "/hubs/" like the other web hubs here, and editing
    /// this literal changes the route for every user of the constant.
    /// </summary>
    public const string Path = "/hubs/company";

    /// <summary>Signal — the company has a new published story: refetch the news list.</summary>
    public const string News = nameof(News);

    /// <summary>
    /// Signal — the fleet board changed or the company's own dispatch review
    /// resolved: refetch the board (PACKET-web-fleet Decisions: the per-company
    /// group is the right audience, broader than the dispatch review page's
    /// admin-group, ending the wire's one-minute poll; a simple refetch signal
    /// like <see cref="News"/>, the board is a current-state read).
    /// </summary>
    public const string Flight = nameof(Flight);
}
