using BelveRo.Core.Clients;
using BelveRo.Core.Tracking;
using BelveRo.Data.Views;

namespace BelveRo.Data.Efb;

/// <summary>
/// The server-side facts the action list needs beyond those in the payload. One set for the tablet
/// and the desktop, built the same way in both, so what one's panel argues for cannot drift from
/// what the other's does.
/// </summary>
public sealed record EfbActionInputs(
    bool CanStart,
    bool CheckrideBooked,
    bool CanComplete,
    bool OnDesk,
    (bool, bool, bool)? Leg,
    LateCard Late,
    bool Airborne,
    int? CallsLeft,
    CabinNow? Cabin,
    SimSample? RestoreTo = null,
    bool CanDiscard = false,
    bool DeclareDelay = false,
    bool DeclareDiversion = false);
