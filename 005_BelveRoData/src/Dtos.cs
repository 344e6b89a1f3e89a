using BelveRo.Core.Cabin;

namespace BelveRo.Data;

/// <summary>The cost of one cabin item on one airframe: whether it is fitted or included,
/// its price, and — where the build runs on a finance plan — the monthly fee, shop days,
/// value and whatever blocks it.</summary>
public sealed record CabinRow(CabinItem Item, string Name, bool Fitted, bool Included,
    decimal Price, decimal MonthlyFee, double ShopDays, bool PlanRunning, decimal Value,
    IReadOnlyList<string> Blockers);

/// <summary>One aircraft's cabin dossier: its cabin rows, seats and note, plus the
/// cleanliness state with its own blocker.</summary>
public sealed record AircraftCabin(Guid AircraftId, string Registration, IReadOnlyList<CabinRow> Rows,
    int? Seats, string? Note, int FlightsSinceClean, bool CleanWhenDue, bool CleanDue,
    decimal? CleanUsd, string? CleanBlocker);
