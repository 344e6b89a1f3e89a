using BelveRo.Core.Airports;
using BelveRo.Core.Market;
using BelveRo.Core.Operators;
using BelveRo.Core.Ramp;

namespace BelveRo.Data;

/// <summary>The Operator hierarchy reached the pilot's desktop. The client side downloads what it asks as one JSON shape - the same services the host runs in-process. Rankings,
/// Reports, Livery Shop, Hub, Countdowns, Settings, Changelog and Operator profiles are the pages this feeds; none of them has a local copy to fall back on.</summary>
public interface IOperatorService
{
    /// <summary>The Operator profile, by Operator name (case-insensitively) or Operator Id (a perfect guid). The shared vocabulary -
    /// policy, ladder, and offering are true of this desktop's own sim as well. "Every Operator sees their own region", so there is no
    /// picker over other Operators: you get yours or nobody's.</summary>
    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<OperatorProfile?> ProfileAsync(string nameOrId, CancellationToken ct = default);

    /// <summary>Every other Operator in your own region, strongest fleet first - "the strongest nearby companies,
    /// visible without a login" played to the players' region. Available on both builds, but a company's sim
    /// cannot reach another host's roster: the pilot's desktop is authenticated, so it never asks for this -
    /// and that is why the live field the door reads is no longer the Hub's page's to show, it lives in the compact mode's window.</summary>
    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<IReadOnlyList<OperatorSummary>> RegionAsync(CancellationToken ct = default);

    /// <summary>Every Operator name currently taken - the shared BUILTIN plus whatever the players have claimed. One list the field tells
    /// every company: a player never meets an Operator name already in use. Lean by design - a sim settling a
    /// few thousand aircraft downloads this roster many times a day, and no operator is ever attached to what ships.</summary>
    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<IReadOnlyList<string>> NamesAsync(CancellationToken ct = default);

    /// <summary>Everything that can be said about one field's commercial-aircraft operations - the host queries it on the pilot's behalf,
    /// the grader does not move it, and it is cut down to the live state when the arrival is graded.</summary>
    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<AirportRamp?> RampAsync(string icao, CancellationToken ct = default);

    /// <summary>The few fields with the most commercial traffic on them right now, busiest first - the airports the simulator's advance-the-world cycles have been busiest on, so the flight board's CROWDED is <i>crowded</i> and not only large - and how many operators have an aircraft on the ground at each. Quiet fields are left out; a fresh world is all quiet. Server-only: one endpoint of read-only truth, never mirrored ("offline is never faked" - this is the host's busy-ness, which nothing else computes). The desktop's flight board reads it once per page, alongside the per-airport ramp it already reads for the named field.</summary>
    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<IReadOnlyList<BusyField>> BusiestAsync(int count = 8, CancellationToken ct = default);

    /// <summary>Where a commercial operation at this field parks a staying aircraft, as <c>park</c> reads it: one kept stand if its FBO
    /// is one of ours and the walk to it is known, else the doctrine lines on their own - the field's larger open
    /// ramps first, and it is still truly open were those the congested area (a stand or gate may be congestion semantics and not a
    /// named parking pin). Live property rows, but never degraded - "client holds training data, host executes sim reads".</summary>
    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<RampParking> ParkingAsync(string icao, CancellationToken ct = default);

    /// <summary>This company's kept stand at that FBO, or <c>null</c> - one device's native stand, uncached and never degraded.</summary>
    [Online(OnlineRun.Server, ReadOnly = true, NotCached = true, Device = true)]
    Task<ChosenStand?> KeptStandAsync(string fboId, CancellationToken ct = default);

    /// <summary>The FBOs around a point, and whether one is one of ours. Uncached and never degraded: there is no
    /// meaningful "near" from a stale fetch, and no opened client has pulled its savepoint anyway.</summary>
    [Online(OnlineRun.Server, ReadOnly = true, NotCached = true)]
    Task<AroundYou> AroundAsync(Guid? tripId, string? fromIcao, string? toIcao, DateTime? etaUtc,
        CancellationToken ct = default);
}
