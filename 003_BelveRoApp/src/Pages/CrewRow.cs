/*
 * Holds one pilot's roster entry as display-ready strings and flags, and derives from them the
 * chips, bars, initials and captions that list rows and detail views bind to. The positional
 * parameters carry the core values, while meters, status, details, licences and relocation are
 * init-only properties set with an object initializer. Every derived property is recomputed on
 * each read from the stored values, so rating chips are rebuilt as a new list every time they are
 * accessed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelveRo.Data.Views;

namespace BelveRo.App.Pages;

/// <summary>One pilot in the crew / office list.</summary>
public sealed record CrewRow(Guid Id, string Name, string Ratings, string Experience, string Where, string Pay, string Flies, bool IsHired,
    int Service = 3, int Discipline = 3,
    // Every type the pilot flies, not only the fleet asked about.
    string? FliesAll = null,
    // Where the pilot is now, and how far away the named place is.
    string Icao = "", double? DistanceNm = null,
    // 0–5 judgement about flying well.
    int Handling = 3,
    // Captain or first officer, duty, promotion and pay.
    string Role = "", string Duty = "", bool CanPromote = false, bool CanSendHome = false,
    string FoPay = "", string CaptainPay = "",
    // State: "away 10 July". Empty = here and flyable.
    string Away = "",
    // One line saying why this pilot is where they are.
    string Note = "",
    // The list column wants short figures.
    string PayShort = "",
    bool CanSendTo = false,
    string CameWith = "", string Leaving = "", bool CanKeep = false)
{
    // A captain's price is shown beside the first officer's whenever one is set.
    public bool HasTwoPrices => CaptainPay.Length > 0;

    // What's on the second line of a list row / detail subtitle.
    public string Sub => Role.Length > 0 ? Role : Note;

    /// <summary>
    /// Service, Discipline and Handling default to 3 when the constructor is not given them, so an
    /// unrated pilot shows a middle bar.
    /// </summary>
    public string ServiceBar => Bar(Service);
    public string DisciplineBar => Bar(Discipline);
    public string HandlingBar => Bar(Handling);
    /// <summary>
    /// Clamping both counts keeps the bar at exactly five glyphs: 3 gives "■■■□□", 7 gives "■■■■■"
    /// and -2 gives "□□□□□".
    /// </summary>
    private static string Bar(int value) => new string('■', Math.Clamp(value, 0, 5)) + new string('□', 5 - Math.Clamp(value, 0, 5));

    /// <summary>One chip per rating; a type rating shows the type alone.</summary>
    public IReadOnlyList<Chip> RatingChips => Ratings.Split(", ", StringSplitOptions.RemoveEmptyEntries).Select(r =>
        new Chip(r.StartsWith("type ", StringComparison.Ordinal) ? r[5..] : r, Tones.Rating(r), ToolTip: r.StartsWith("type ", StringComparison.Ordinal) ? "Type rating " + r[5..] : Core.Pilot.RatingCodes.Describe(r))).ToList();

    // The avatar's initials: the first letters of the first two words of the name.
    public string Initials => string.Concat(Name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(w => char.ToUpperInvariant(w[0])));

    // The role pill: "Captain" or "FO"; none without a role.
    public Chip? RoleChip => Role.Length == 0 ? null : new Chip(Role == "Captain" ? "Captain" : "FO", Role == "Captain" ? "Accent" : "Info", ToolTip: Role);
    // The coloured pill — state an airline reads across a room, with the why one hover away.
    public Chip? Status { get; init; }
    public string HomeNote { get; init; } = "";
    // Day, quarter and year meters with their captions.
    public double DayMeter { get; init; }
    /// <summary>
    /// Each text caption is set separately from its meter value, so the code does not keep the two
    /// in step.
    /// </summary>
    public string DayText { get; init; } = "";
    public double QuarterMeter { get; init; }
    public string QuarterText { get; init; } = "";
    public double YearMeter { get; init; }
    public string YearText { get; init; } = "";
    /// <summary>
    /// PayCell is init-only and separate from Pay and PayShort, so setting one does not fill in the
    /// others.
    /// </summary>
    public string PayCell { get; init; } = "";
    // The click-through details.
    public RuleList Details { get; init; } = new();
    public bool IsBusy { get; init; }
    // Monthly hire.
    public bool IsMonthly { get; init; }
    // Can be put on a course now.
    public bool CanTrain { get; init; }
    // Licence line; blank otherwise.
    public string TicketLine { get; init; } = "";
    // Whether the pilot fits the chosen assignment.
    public Chip? FitChip { get; init; }
    /// <summary>
    /// Only a non-empty RelocateTo decides this, so a pilot with a RelocationUsd cost but no target
    /// base still cannot relocate.
    /// </summary>
    public bool CanRelocate => RelocateTo.Length > 0;
    // Base the pilot can move to; empty when none.
    public string RelocateTo { get; init; } = "";
    // The relocation cost in USD (a foreign pilot's ticket / repatriation).
    public decimal RelocationUsd { get; init; }
    /// <summary>
    /// "C0" drops the decimals, so 1234.5 is rounded to whole dollars, and the currency style comes
    /// from Formats.Usd, for example "Move to EGLL: " followed by the formatted amount.
    /// </summary>
    public string RelocateLine => !CanRelocate ? "" : "Move to " + RelocateTo + ": " + RelocationUsd.ToString("C0", Formats.Usd);
    // This pilot's own licence.
    public TicketView? Ticket { get; init; }
    // All licences shown with this pilot.
    public IReadOnlyList<TicketView> Tickets { get; init; } = Array.Empty<TicketView>();
    /// <summary>
    /// This checks only the Tickets list, so a pilot with their own Ticket but an empty Tickets
    /// list reports false.
    /// </summary>
    public bool HasTickets => Tickets.Count > 0;
}
