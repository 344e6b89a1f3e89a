/*
 * Supplies the messages that refuse selling, returning, renting out, refitting or ferrying a
 * managed aircraft, plus tenure checks.
 */
using BelveRo.Core.Domain;

namespace BelveRo.Core.Management;

public static class ManagedLocks
{
    public const string Sell = "It's its owner's aircraft: the company manages it, so it can't sell it."
                             + " Ending the agreement hands it back.";

    public const string Return = "It's its owner's aircraft, not a lease: ending the agreement hands it back.";

    public const string RentOut = "It's its owner's aircraft: the company can't rent it out.";

    public const string Fit = "It's its owner's aircraft: its cabin is theirs.";

    public static string Ferry(string baseIcao) =>
        "It's its owner's aircraft: with no trip, a crew ferries it only home, to " + baseIcao + ".";

    /// <summary>
    /// Blocks only managed aircraft whose destination differs from the base, compared
    /// case-insensitively. Two nulls count as equal, and a null base reads "its base".
    /// </summary>
    public static string? FerryBlocker(AircraftTenure tenure, string? baseIcao, string? toIcao)
        => tenure == AircraftTenure.Managed
           && !string.Equals(baseIcao, toIcao, StringComparison.OrdinalIgnoreCase)
            ? Ferry(baseIcao ?? "its base")
            : null;

    /// <summary>
    /// Every tenure value at or below Owned counts as own.
    /// </summary>
    public static bool IsOwn(AircraftTenure tenure) => tenure is <= AircraftTenure.Owned;
}
