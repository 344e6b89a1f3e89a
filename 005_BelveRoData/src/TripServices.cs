/*
 * Per-leg records gather each leg's departure services and arrival FBO candidates, and
 * TripServices rolls the legs up under one trip with a single to-book flag. CallerApp keeps a
 * version-floor check that IsBelow reads, For installs, and the returned token removes. For must
 * run before IsBelow in the same async flow for the check to apply.
 */
namespace BelveRo.Data;

/// <summary>
/// One leg's worth of trip-services state for the Services page: the bookable services at this
/// leg's departure airport plus the candidate FBOs at its arrival airport.
/// </summary>
/// <param name="FromIcao">This leg's departure airport.</param>
/// <param name="ToIcao">Where this leg lands — where ArrivalFbos are located.</param>
/// <param name="Rows">This leg's bookable services at FromIcao; may be empty.</param>
/// <param name="ArrivalFbos">Candidate FBOs at ToIcao; may be empty.</param>
/// <param name="ArrivalFboId">The FBO the pilot picked for this leg's arrival-airport
/// services, or null when none was picked.</param>
public sealed record LegServices(
    Guid LegId, string FromIcao, string ToIcao,
    IReadOnlyList<ServiceRow> Rows, IReadOnlyList<FboChoice> ArrivalFbos, string? ArrivalFboId);

/// <summary>
/// One trip's worth of trip-services state, per leg, as consumed by the Services page.
/// </summary>
/// <param name="AnyToBook">Whether anything on the trip is still left to book.</param>
public sealed record TripServices(
    Guid TripId, IReadOnlyList<LegServices> Legs, bool AnyToBook);

/// <summary>
/// Whether the calling application's version is below the supported floor, as set by the page
/// around its calls. The check is held in an AsyncLocal, so it flows to code the setter calls
/// but not back to the setter's own caller.
/// </summary>
public static class CallerApp
{
    /// <summary>
    /// Null means no check is installed.
    /// </summary>
    static readonly AsyncLocal<Func<string, bool>?> Below = new();

    /// <summary>
    /// With no check installed, every version counts as not below the floor. Otherwise the
    /// installed delegate alone decides.
    /// </summary>
    public static bool IsBelow(string version) => Below.Value?.Invoke(version) ?? false;

    /// <summary>
    /// Sets the below-the-floor check for the calling page for as long as the token lives,
    /// restoring whatever was set before on dispose.
    /// </summary>
    public static IDisposable For(Func<string, bool> below)
    {
        // Captured before overwriting, so the token can reinstate it and nested For calls unwind
        // like a stack.
        var previous = Below.Value;
        Below.Value = below;
        return new Restore(previous);
    }

    /// <summary>
    /// Puts back the value that was current before For was called; only the first dispose has
    /// an effect, so nested sets unwind in order.
    /// </summary>
    sealed class Restore(Func<string, bool>? previous) : IDisposable
    {
        bool _done;

        public void Dispose()
        {
            // Stops a repeated Dispose from overwriting a check that a later For has since
            // installed.
            if (_done) return;
            _done = true;
            // The previous value may be null, which clears the check entirely.
            Below.Value = previous;
        }
    }
}
