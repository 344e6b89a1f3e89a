/*
 * Defines the display rows that pages build and hand to their views. Most are immutable records
 * holding preformatted strings, so all formatting happens before a row is built. Point's
 * properties and LoanRow's RepayAmount are the only settable members, written by the filling page
 * or bound back from the view. Two values are derived: a two-space gap that appears only when a
 * head exists, and a negative flag read from the amount text.
 */
namespace BelveRo.App.Pages;

/// <summary>A pictured number and what it is — one panel of the realized board (CONTENT/PAYOUT/
/// the public banner), or the world's size on WORLD AT A GLANCE. One row.</summary>
public sealed record BoardFigure(string Figure, string Label);

/// <summary>One standing rule (or how-to) — a head and its plain-words note together, so a read
/// can stop gracefully at any line and skip ahead.</summary>
public sealed record Rule(string Head, string Text)
{
    /// <summary>The gap between head and note — an empty head reads the note flush-left.</summary>
    public string Gap => Head.Length > 0 ? "  " : "";
}

/// <summary>One mutable bullet for a page that fills its bullets in order (the Economy
/// page's per-good rates, the money-spot prices) — a <see cref="Rule"/> whose head and text
/// are left for the caller to set.</summary>
public sealed class Point
{
    /// <summary>
    /// Head and Text start empty, so an unfilled bullet shows nothing and has no gap.
    /// </summary>
    public string Head { get; set; } = "";
    public string Text { get; set; } = "";
    /// <summary>
    /// Works like Rule.Gap: a head of "Rent" gives two spaces, and an empty head gives none. It is
    /// recomputed from the current Head on every read.
    /// </summary>
    public string Gap => Head.Length > 0 ? "  " : "";
}

/// <summary>An eager rules list — a concrete <see cref="List{T}"/> a page fixture can hand straight
/// to a repeater.</summary>
public sealed class RuleList : List<Rule>
{
    public RuleList() { }
    /// <summary>
    /// Copies the given rules at construction, so later changes to the source sequence do not show
    /// here.
    /// </summary>
    public RuleList(IEnumerable<Rule> rules) : base(rules) { }
}

/// <summary>One line of the BANKER'S BOOK on the FINANCES page: one row, like
/// <see cref="BoardFigure"/>. <see cref="RepayAmount"/> is the repay field the view fills
/// (empty until set) and binds back.</summary>
public sealed record LoanRow(Guid Id, string Taken, string Terms, string Payment,
    string Balance, string NextDue, string Status, bool IsActive, bool IsLate,
    string Kind = "", string Principal = "", string RateTerm = "", double Repaid = 0)
{
    /// <summary>
    /// Not validated here. As a record member it takes part in equality, so two otherwise equal
    /// rows differ once one has repay text.
    /// </summary>
    public string RepayAmount { get; set; } = "";
}

/// <summary>One scheduled payment's next due instant, what it is, and how much.</summary>
public sealed record Payment(DateTime DueUtc, string What, decimal Amount);

/// <summary>One row of the BANKER'S BOOK's AHEAD list: when it falls due, what it is, how much.</summary>
public sealed record AheadRow(string When, string What, string Amount);

/// <summary>One row of a financial statement on the FINANCES page: its label, its amount, and
/// whether it is a total row (the net); a negative amount marks money leaving the purse.</summary>
public sealed record SheetRow(string Name, string Amount, bool IsTotal = false)
{
    /// <summary>
    /// Trims leading whitespace, then accepts either the ASCII hyphen or the Unicode minus sign. "
    /// −12.00" and "-3" count as negative; "(5)" and "0" do not.
    /// </summary>
    public bool IsNegative => Amount.TrimStart().StartsWith('-') || Amount.TrimStart().StartsWith('−');
}
