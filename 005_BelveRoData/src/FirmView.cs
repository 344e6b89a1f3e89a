using BelveRo.Core.Clients;

namespace BelveRo.Data;

/// <summary>
/// One firm's identity folder + intelligence file, shaped for the
/// charter-held subscriber view. The console builds this from the grid row
/// plus the intel store; the view-service wraps it in a request, records the
/// subscriber pull, and sends it. Lives in Data (alongside ClientFeedView)
/// because both the console and the caller read it.
/// </summary>
public sealed record FirmView(
    FirmSummary Summary,
    IReadOnlyList<string> Offices,
    string? Assistant,
    string? TakeoverParent,
    IReadOnlyList<FirmPerson> People,
    IReadOnlyList<FirmPerson> Introduced,
    IReadOnlyList<IntelRow> Marks,
    IReadOnlyList<FirmDateRow> Dates,
    IReadOnlyList<IntelRow> History,
    /// <summary>
    /// The firm's stated line operator, beneath the roadshow roll. The
    /// charter's operator catalog is within earshot of the folder, so a name
    /// the intake wrote in free text ("Boeing") shows as the SAME carrier a
    /// policy pick never wrote — one entity under two strings. Normalized to
    /// the catalog name before this view is built; a name the catalog has
    /// never heard of shows as written and renders human.
    /// </summary>
    string? PreferredOperator = null,
    string? Discretion = null,
    IReadOnlyList<IntelRow>? News = null,
    IReadOnlyList<FirmTripRow>? Trips = null,
    /// <summary>
    /// The Agreement of Understanding with this firm, if one is on file: the
    /// attested document's name, OR the agreement's effective year + kind.
    /// Either proves "CRA / a margin OLSA exists" regardless of which stamp the
    /// firm carries; null when none is on file. Console-built from the agreement
    /// ledger, same as OCC.
    /// </summary>
    string? Agreement = null,
    /// <summary>
    /// The charter-run roadshows this firm has taken, newest first. Folder-only,
    /// read off the trip book via DynastyStats.Regulars — no email on the click.
    /// Empty until the firm has taken a roadshow.
    /// </summary>
    IReadOnlyList<string>? Roadshows = null,
    /// <summary>
    /// The subsidiaries under this firm when it is a parent firm, calmly headed
    /// with their roadshow counts; null for a subsidiary (subsidiaries have no
    /// subsidiaries). A group whose subsidiaries recycle the parent's own stamp
    /// (the DynastyStats check) is not a group at all and stays null.
    /// </summary>
    IReadOnlyList<FirmGroupRow>? Group = null,
    int GroupUnknown = 0,
    /// <summary>
    /// When the folder was founded — the earliest first-review across the
    /// books, so "a file a year deep" is computed, never claimed at intake.
    /// Console-computed; null when no book row dates the firm (folder then
    /// names no age). Short when the firm is under a year: the view
    /// renders as of metadata only, per the visual contract.
    /// </summary>
    DateTime? FoundedUtc = null,
    bool Short = false,
    /// <summary>
    /// The firm's charter-run network — every sits-with office with the share
    /// of its charter-run trip-days, ascending; names the parent when this
    /// office is a sub. One charter operator, so sitting with another operator
    /// is not an office. Absent on other firms' folders (and on the network
    /// stamp's own other naming).
    /// </summary>
    IReadOnlyList<FirmNetworkOffice>? Network = null,
    /// <summary>
    /// True when the firm carries one stored account covering several offices fed
    /// from different uploads — the pool row-level counting makes necessary. The
    /// folder leads with the account; the offices its stored stamp does not reach
    /// speak in Network below. No file, no inference, no claim of how
    /// the books are split. Console-computed from every file's identity path.
    /// </summary>
    bool GlobalAccount = false);

/// <summary>
/// A subscriber-CLIENT's one charter-held trip, as the client feed shows it.
/// Same homonym doctrine as <see cref="FirmTripRow"/>: no traveler detail (one
/// firm's own row set anyway), no operator names beyond the event — what the
/// client, not Lannetro, calls a trip goes in the lede yellow, once, at the
/// ceremony. No identity: the feed answers from the bearer's folder alone.
/// </summary>
public sealed record ClientTripLine(
    Guid TripId,
    DateTime DepartsUtc,
    string Route,
    BelveRo.Core.Domain.TripStatus Status,
    BelveRo.Core.Domain.TripOutcome Outcome,
    decimal Price,
    string EventName);
