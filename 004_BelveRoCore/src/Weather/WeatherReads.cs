/*
 * Carries a held-reads flag through the current asynchronous flow. FromHeld sets the flag,
 * disposing its token puts the earlier value back, and HeldOnly reads it.
 */
using System.Threading;

namespace BelveRo.Core.Weather;

/// <summary>
/// A flag, carried with the asynchronous flow, that marks reads as held.
/// </summary>
public static class WeatherReads
{
    private static readonly AsyncLocal<bool> Held = new();

    /// <summary>Whether the current flow is inside a <see cref="FromHeld"/> scope.</summary>
    public static bool HeldOnly => Held.Value;

    /// <summary>
    /// Sets the flag until the returned token is disposed, then restores the prior value.
    /// </summary>
    public static IDisposable FromHeld()
    {
        // Saving the prior value lets nested scopes unwind: disposing an inner scope restores
        // true, not false.
        var prior = Held.Value;
        Held.Value = true;
        return new Scope(prior);
    }

    private sealed class Scope(bool before) : IDisposable
    {
        public void Dispose() => Held.Value = before;
    }
}
