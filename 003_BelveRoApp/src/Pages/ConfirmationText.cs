/*
 * Turns a confirmation's state into the words the trip page shows: the latest line, what still
 * blocks leaving, and the button label. Booking reuses Line for the waiting and replied states.
 */
using BelveRo.Core.Clients;
using BelveRo.Data;

namespace BelveRo.App.Pages;

/// <summary>
/// The talk about confirming with the client, kept out of the view model.
/// </summary>
public static class ConfirmationText
{
    /// <summary>
    /// Names the assistant when the sheet goes to one, and otherwise the client.
    /// </summary>
    private static string Who(ConfirmationView v) => v.ToAssistant ? "their assistant, " + v.ToName : v.ToName;

    /// <summary>What was last said: the answer, or what is being asked.</summary>
    public static string Line(ConfirmationView v) => v.State switch
    {
        "open" => "Send " + Who(v) + " the trip sheet: the aircraft, the time and the services. Flown as confirmed, they like it.",
        "waiting" => "The trip sheet went to " + Who(v) + ": their reply is on its way.",
        "replied" => v.Reply ?? "",
        "kept" or "changed" => v.Line ?? v.Reply ?? "",
        _ => v.Why ?? "",
    };

    /// <summary>
    /// What still stands in the way of leaving, or "" when nothing does.
    /// </summary>
    public static string Booking(ConfirmationView v, DateTime nowUtc)
    {
        // A null view means nothing stands in the way.
        if (v == null) return "";
        // A closed confirmation blocks only while its opening time is still later than nowUtc; if
        // that time has passed or is missing, this gives "".
        return v.State switch
        {
            "open" => "Not confirmed with " + Who(v) + (v.ToAssistant ? "," : "") + " yet: send the trip sheet before they leave.",
            "waiting" or "replied" => Line(v),
            "closed" when v.OpensUtc is DateTime o && o > nowUtc => "Trip sheet: " + v.Why,
            _ => "",
        };
    }

    /// <summary>The button's words: who the answer will reach.</summary>
    public static string Button(ConfirmationView v) => "Confirm with " + v.ToName;
}
