namespace BelveRo.Core.Operators;

/// <summary>One operator as the roster shows it: the name, where it's based, what it flies and how its books read.</summary>
public sealed record OperatorSummary(
    Guid Id, string Name, string RegionId, string HomeIcao,
    // ── Bookings & Hours: the metric row ──
    int Fleet, string Style, string Health, double Jobs30, double Hours30, decimal Revenue30,
    // Shuttered by the player, open by Id still (`Reopened`'s only caller).
    bool Closed = false,
    // The named standing at the roster's clock; null without a reputation store.
    string? Standing = null);

/// <summary>One line of the relationship history behind a standing label.</summary>
public sealed record OperatorStandingRow(DateTime AtUtc, string What, string Detail, string Points);

/// <summary>The standing card's parts: the label with its score and age, the score itself,
/// what each side has done past so far, and the named consequences the standing currently puts on the
/// operator — derived alongside the label, never recomputed apart from it (the operator's waiting is
/// its own). Async — reads the append-only history; the card refreshes when it returns.</summary>
public sealed record OperatorStandingCard(
    string Standing, double Score, DateTime? SinceUtc, double PartnerAt, double RivalAt,
    IReadOnlyList<string> Effects, IReadOnlyList<OperatorStandingRow> Record);

/// <summary>One aircraft of the worked-for operators, as the dock's ledger pages show it:
/// the tail and what it is, where it is, whether it works, how old, and whether it is grounded.</summary>
public sealed record OperatorAircraftLine(
    string Registration, string TypeName, string LocationIcao,
    string Status, int YearBuilt, bool? Grounded = null);
