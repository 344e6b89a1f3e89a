/*
 * Decides whether a heard flight stays flyable after engine stop. Ends checks, in order, the
 * simulator closing, tablet frames off, tablet silence and the time since block-in, and returns
 * the first reason that applies, or null while none does.
 */
namespace BelveRo.App;

// How long a heard flight is kept flyable after the engines stop, unheard.
//
// It is long enough to ride out a disconnect or the simulator being closed at the gate.
internal static class AgentHold
{
    /// <summary>
    /// TooLong spells out this span in words, so the two must change together.
    /// </summary>
    public static readonly TimeSpan HoldFor = TimeSpan.FromMinutes(15);

    // The words a person sees when the hold has run out.
    public const string SimClosed = "MSFS 2024 closed";
    public const string FramesOff = "the server builds no tablet messages";
    public const string NotHeard = "the tablet isn't heard";
    public const string TooLong = "15 minutes passed since the engines went off";

    // Whether a heard flight should still be flyable, and why it is not when it is not.
    // Taken from the ticks already on the live state so the ends and the display cannot disagree.
    //
    // Closing the simulator is a different answer from losing the tablet. The hold exists to ride
    // out a reconnect; a simulator that is gone is not reconnecting, and keeping a flight flyable
    // after the simulator had exited would let it be completed anyway. The person sees the reason
    // rather than nothing.
    public static string? Ends(bool framesOn, bool heardLately, DateTime? blockInUtc, DateTime nowUtc, bool simClosed = false)
    {
        if (simClosed) return SimClosed;
        if (!framesOn) return FramesOff;
        if (!heardLately) return NotHeard;

        // The test is strict. With block-in at 10:00, now at 10:14 is under 15 minutes and stays
        // flyable, while 10:15 exactly gives TooLong. A null block-in also gives TooLong.
        return blockInUtc is { } blockIn && nowUtc - blockIn < HoldFor
            ? null
            : TooLong;
    }
}
