/*
 * Turns client events, trip counts and years with you into two phrasings, one to show the player
 * and one in the client's voice, and decides whether a note or gift may be sent. It also prices
 * gifts, scores loyalty, and words the recorded line and the client's thanks. The methods share no
 * state; each reads its settings from the GestureOptions it is handed. Recorded text always
 * describes what the player did, never the client.
 */
using System.Globalization;
using BelveRo.Core.Domain;

namespace BelveRo.Core.Clients;

/// <summary>A gesture the player may send a client, with what it costs and builds, or why it is blocked.</summary>
public sealed record GestureOffer(
    string Key, string What, DateTime AtUtc, DateTime UntilUtc, decimal GiftUsd,
    double NoteLoyalty, double GiftLoyalty, string? Blocked, string? Said = null);

/// <summary>Whether a gesture went out, and the message to show.</summary>
public sealed record GestureResult(bool Ok, string Message);

/// <summary>
/// What the player marks for a client, said back plainly before it is sent: a change
/// in their life, a trip milestone or a year with you, answered with a note or a gift.
/// </summary>
public static class Gestures
{
    /// <summary>
    /// Loyalty and Line only compare against Gift, so any kind string other than Gift, Note
    /// included, is handled as a note.
    /// </summary>
    public const string Note = "note";
    public const string Gift = "gift";

    static CultureInfo Inv => CultureInfo.InvariantCulture;

    /// <summary>Whether a history entry is a change in their life worth marking.</summary>
    public static bool Marks(ClientHistoryKind kind) => (int)kind is >= 0 and <= 6;

    /// <summary>
    /// The event as shown to the player before sending: "their promotion",
    /// "their 4th trip with you".
    /// </summary>
    public static string What(ClientHistoryKind kind) => kind switch
    {
        ClientHistoryKind.Promotion => "their promotion",
        ClientHistoryKind.SecondHome => "their new second home",
        ClientHistoryKind.Move => "their move",
        ClientHistoryKind.Child => "the new baby",
        ClientHistoryKind.University => "their child starting university",
        ClientHistoryKind.Graduated => "their child's graduation",
        ClientHistoryKind.Retirement => "their retirement",
        _ => "their news",
    };

    /// <summary>The same event in the client's own words.</summary>
    public static string Said(ClientHistoryKind kind) => kind switch
    {
        ClientHistoryKind.Promotion => "my promotion",
        ClientHistoryKind.SecondHome => "our new second home",
        ClientHistoryKind.Move => "our move",
        ClientHistoryKind.Child => "the new baby",
        ClientHistoryKind.University => "our child starting university",
        ClientHistoryKind.Graduated => "our child's graduation",
        ClientHistoryKind.Retirement => "my retirement",
        _ => "our news",
    };

    /// <summary>"their 4th trip with you": to the player / in the client's words.</summary>
    public static (string What, string Said) Trips(int count)
        => ($"their {Ordinal(count)} trip with you", $"our {Ordinal(count)} trip with you");

    /// <summary>"their 5 years with you": to the player / in the client's words.</summary>
    public static (string What, string Said) Years(int count)
        => count == 1
            ? ("their first year with you", "our first year with you")
            : (string.Create(Inv, $"their {count} years with you"), string.Create(Inv, $"our {count} years with you"));

    /// <summary>A commitment they have asked to be marked on.</summary>
    public static (string What, string Said) MustGo(string? date)
        => ($"getting them to {date}", $"getting us to {date}");

    /// <summary>
    /// The milestone anniversaries of the first trip whose date has come.
    /// </summary>
    public static IReadOnlyList<(int Year, DateTime At)> Anniversaries(
        DateTime? firstTripUtc, DateTime nowUtc, GestureOptions o)
    {
        // With no first trip on record there is nothing to count from, so no anniversaries are
        // returned.
        if (firstTripUtc is not { } first)
        {
            return [];
        }

        // Non-positive and repeated milestone years are dropped before dating, and the result
        // keeps the configured order. For example, with years 1, 5 and 10 and a first trip six
        // years back, only 1 and 5 come back.
        return o.MilestoneYears
            .Where(y => y > 0).Distinct()
            .Select(y => (Year: y, At: first.AddYears(y)))
            .Where(x => x.At <= nowUtc)
            .ToList();
    }

    /// <summary>
    /// What the record keeps after a gift: the player's giving, never said about the client.
    /// </summary>
    public static string Remembered(string said) => "You sent a gift for " + said + ".";

    /// <summary>
    /// Works for the trip counts Trips passes in, where 22 gives "22nd" and 103 gives "103rd".
    /// </summary>
    static string Ordinal(int n)
    {
        var mod = n % 100;
        // The teens end in "th" whatever their last digit, so 11, 112 and 213 all take "th".
        if (mod is 11 or 12 or 13)
        {
            return $"{n}th";
        }

        return (n % 10) switch
        {
            1 => $"{n}st",
            2 => $"{n}nd",
            3 => $"{n}rd",
            _ => $"{n}th",
        };
    }

    /// <summary>
    /// A gift's price by the client's band, or the dearest listed price when the band has none.
    /// </summary>
    public static decimal GiftUsd(int? band, GestureOptions o)
    {
        // Bands map as null or up to 1 to Budget, exactly 2 to Standard, and 3 or more to Premium.
        var key = band switch { null or <= 1 => "Budget", <= 2 => "Standard", _ => "Premium" };
        // A band name missing from the table falls back to the largest price configured, and to 0
        // when the table is empty.
        return o.GiftUsdByBand.TryGetValue(key, out var v)
            ? v
            : o.GiftUsdByBand.Values.DefaultIfEmpty(0m).Max();
    }

    /// <summary>How much loyalty a gesture builds: a note a little, a gift more, and more for a client who likes attention.</summary>
    public static double Loyalty(string kind, bool likesAttention, GestureOptions o)
        => kind == Gift
            ? o.GiftLoyalty + (likesAttention ? o.LikesAttentionBonus : 0)
            : o.NoteLoyalty;

    /// <summary>
    /// Null when the gesture can be sent, otherwise the reason it cannot, in plain words.
    /// </summary>
    public static string? Blocker(DateTime atUtc, bool marked, DateTime? lastGestureUtc, DateTime nowUtc, GestureOptions o)
    {
        // The checks run in a fixed order and the first one that fails supplies the reason, so an
        // event already marked never reports the window or cooldown.
        if (marked)
        {
            return "Marked already.";
        }

        // The window is counted from the event itself and includes its last moment. With
        // WindowDays 14, an event 14 days old can still be marked but one 15 days old cannot.
        if (nowUtc > atUtc.AddDays(o.WindowDays))
        {
            return "Too long ago to mark now.";
        }

        // The cooldown is counted from the last gesture to any event. With CooldownDays 30, a
        // client sent something 10 days ago stays blocked for 20 more days, and the message names
        // both dates in invariant month-day form.
        if (lastGestureUtc is { } last && nowUtc < last.AddDays(o.CooldownDays))
        {
            return string.Create(Inv,
                $"You sent them something on {last:MMM d}: again from {last.AddDays(o.CooldownDays):MMM d}.");
        }

        return null;
    }

    /// <summary>
    /// Every trip milestone they have now reached.
    /// </summary>
    public static IEnumerable<int> Milestones(int tripsFlown, GestureOptions o)
        => o.MilestoneTrips.Where(n => n > 0 && tripsFlown >= n);

    /// <summary>
    /// The line recorded for a sent gesture: the player's giving, never said about the
    /// client, and what it was for.
    /// </summary>
    public static string Line(string kind, string clientName, string what, decimal usd)
        => kind == Gift
            ? string.Create(Inv, $"You sent {clientName} a gift for {what} (${usd:N0}).")
            : $"You sent {clientName} a note for {what}.";

    /// <summary>
    /// The client's thanks for a gesture, picked steadily from its id.
    /// </summary>
    public static string Thanks(Guid id, string clientName, string kind)
    {
        // Each kind has three replies, so the index below always falls in 0 to 2.
        string[] words = kind == Gift
            ? ["How thoughtful. Thank you.", "That was very kind of you. We'll see you soon.", "What a lovely surprise, thank you."]
            : ["Thank you for the kind words.", "Much appreciated.", "Thank you, that's kind."];
        // Casting the hash to uint keeps the remainder non-negative, and the same id always picks
        // the same reply. A hash of 7 gives 7 % 3 = 1, which is the second reply.
        return clientName + ": \"" + words[(int)((uint)id.GetHashCode() % (uint)words.Length)] + "\"";
    }
}
