namespace BelveRo.Core.Inflight;

/// <summary>
/// The part of the cabin's service a ledger must carry between two lives: the
/// sign, the service under way, the calls made, whether the descent call was made,
/// what was already served, and the sign's last change and change count.
/// </summary>
public sealed record CabinState(
    bool SignOff,
    InflightServing Serving,
    int Calls,
    bool DescentCalled,
    bool DrinksOver,
    bool MealOver,
    DateTime? SignChangedUtc,
    int SignChanges);
