namespace BelveRo.Data.Efb;

// ── Debrief — how the leg went, told simply ────────────────────────────
// The pilot-record view of one delivered job. Shaped for
// rendering, not for business logic. The three lines that follow the job —
// what you earn, how the folk feel, what your record says — and the one that
// leads, how the delivery was received.

/// <param name="Route">"FMR › MXF".</param>
/// <param name="When">"now · 47 min".</param>
/// <param name="Aircraft">"KF2 · registered".</param>
/// <param name="Outcome">The read of the leg — Clean / Flagged / Damaged.</param>
/// <param name="Net">The signed figure, e.g. "−$1,690".</param>
/// <param name="NetTone">gain | cost | flag — colours the figure.</param>
/// <param name="Money">The itemised ledger rows — "What you earn".</param>
/// <param name="MoneyNote">"The folk only know how it *looks*, not how much it cost."</param>
/// <param name="Checks">The itemised checks — "How the folk feel".</param>
/// <param name="ChecksNote">"Not one number in this run is a secret from them."</param>
/// <param name="Comfort">Whole-run read — Tight / Uneasy / Comfortable.</param>
/// <param name="ComfortWords">"They did fine, they will remember you."</param>
/// <param name="ComfortTone">warn | ok — colours the comfort figure.</param>
/// <param name="ComfortReasons">Plain reasons why, quoted back.</param>
/// <param name="Standing">The record movements — "What your record says".</param>
/// <param name="StandingNote">"Out here a thank-you is worth exactly as much as your word."</param>
/// <param name="ClientWords">A supplied client line, or "" and the renderer shows the slot.</param>
/// <param name="Welcome">Did you get the jobs you'd earned — gained / none. "" = no hook-up.</param>
/// <param name="WelcomeDetail">"Dale's gone quiet about it."</param>
/// <param name="WelcomeTone">gain | flag — colours the Welcome figure.</param>
/// <param name="WhileYouFlew">The pilot opening mail, one-line kind/text (0.2.0, M12.6).</param>
/// <param name="WhileNote">"what your folk heard back from town".</param>
public sealed record EfbDebrief(
    string Route,
    string When,
    string Aircraft,
    EfbTag Outcome,
    string Net,
    string NetTone,
    IReadOnlyList<EfbMoneyLine> Money,
    string MoneyNote,
    IReadOnlyList<EfbCheckLine> Checks,
    string ChecksNote,
    string Comfort,
    string ComfortWords,
    string ComfortTone,
    IReadOnlyList<string> ComfortReasons,
    IReadOnlyList<EfbStandingLine> Standing,
    string StandingNote,
    string ClientWords,
    // The Welcome — did you get the jobs you'd earned. Optional
    // so a caller without the hook-up still gets a debrief; "" means no Welcome
    // hook wired, so the view shows the wiring slot across all three fields.
    string Welcome = "",
    string WelcomeDetail = "",
    string WelcomeTone = "",
    // While You Flew — the pilot's opening mail, one-line kind/text (0.2.0, M12.6).
    IReadOnlyList<EfbAlert>? WhileYouFlew = null,
    string WhileNote = "");

/// <summary>
/// A choice in a rendered in-runtime event —
/// a rendered fact, no logic. A real choice has <c>Effect</c>; a hard `confirm`
/// has <c>Confirm</c> (the confirm IS the effect, shown first); an
/// <c>elsewhere</c> redirect has only an <c>Elsewhere</c> destination.
/// </summary>
public sealed record EfbChoice(
    string Id,
    string Label,
    string? Effect = null,
    string? Confirm = null,
    string? Elsewhere = null);

/// <summary>One named figure on the ledger — tap/expand, no maths pane.</summary>
/// <param name="Name">e.g. "The empties back".</param>
/// <param name="Value">the signed figure.</param>
/// <param name="Tag">source rule id (label) or a phrase.</param>
/// <param name="Tone">feed | acid | risk | <c>null</c> → ink.</param>
public sealed record EfbCabinRow(string Name, string Value, string Tag, string? Tone);
