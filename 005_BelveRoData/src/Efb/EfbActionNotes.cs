/*
 * Holds the fixed one-sentence notes shown under each cockpit button, plus three builders for
 * notes that vary with the attendant, the catering level or the calls left. EfbActions passes them
 * as each button's final argument.
 */
using BelveRo.Core.Cabin;

namespace BelveRo.Data.Efb;

/// <summary>The notes under the cockpit's action sheets: ONE sentence each, the same when the button is
/// waiting and when it's open (the layout holds the space, and a note that changes height when the
/// button comes and goes moves every button under it). Each says what pressing does the first time,
/// not what the preview shows.</summary>
public static class EfbActionNotes
{
    public const string Start = "Charter Inc checks the aircraft, the airport and the fuel first.";
    public const string Complete = "As Complete flight on the Trip page: the debrief comes here.";
    public const string FetchPlan = "Generate it on simbrief.com first, as for the Trip page.";
    public const string Dispatch = "As Dispatch on the Trip page.";
    public const string SignOn = "On for the taxi, the takeoff, the landing and any bumps.";
    public const string SignOff = "Services need it off, in cruise.";
    public const string Descent = "Once a leg; judged at the landing.";
    public const string Restore = "The sim agent puts it back; tracking goes on once it's there.";
    public const string Discard = "For a flight you can't take up again.";
    /// <summary>
    /// With an attendant the crew serves. Without one the note says passengers help themselves.
    /// </summary>
    public static string Drinks(bool attendant) => attendant
        ? "The cabin attendant serves."
        : "The passengers help themselves, for half the credit.";
    /// <summary>
    /// The catering level's enum name is placed into the sentence as it stands.
    /// </summary>
    public static string Meal(CateringLevel? catering) =>
        $"{catering} catering is booked for this leg.";
    /// <summary>
    /// For example, left 2 and perFlight 3 gives "2 of 3 calls left: keep them for turbulence you
    /// expect."
    /// </summary>
    public static string Announce(int left, int perFlight) =>
        $"{left} of {perFlight} calls left: keep them for turbulence you expect.";
}
