namespace BelveRo.Data.Efb;

/// <summary>
/// A card in the EFB's job list. Every fact travels as a display-ready string:
/// the UI carries primitives only and makes no decisions.
/// </summary>
public sealed record EfbJob(
    string Id,
    string Route,
    string Client,
    string Pax,
    string When,
    string Amount,
    string Away,
    string Note,
    string Confirm,
    string BookConfirm = "",
    string BookNote = "",
    string? Elsewhere = null);

/// <summary>
/// A booking as the EFB draws it. Every field is a display-ready string, so the
/// screen draws and decides nothing.
/// </summary>
public sealed record EfbBooking(
    string Id,
    string Kind,
    string KindTone,
    string DepartsLabel,
    string Departs,
    string DepartsIn,
    string Route,
    string Client,
    string Aircraft,
    string Price,
    string Missed,
    string Due,
    string DueTone,
    string State,
    string StateTone,
    string Clash,
    string Reposition);

/// <summary>
/// The last dispatch verdict, in the terms the EFB draws: the leg, its status, its tone,
/// the plan, and the problems and the warnings as separate lists.
/// </summary>
public sealed record EfbDispatch(
    string Leg,
    string Status,
    string Tone,
    string Plan,
    string Problems,
    string Warnings);

/// <summary>
/// A notice in the EFB inbox.
/// </summary>
public sealed record EfbNotice(string At, string Title, string Detail);
