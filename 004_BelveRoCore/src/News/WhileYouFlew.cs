/*
 * Builds the short "while you flew" card from figures the caller already gathered. Compose asks
 * Money, Crews and Bookings for one fixed line each; each returns null when it has nothing to
 * report, and a null line is simply skipped. Company and region news then share whatever room is
 * left under MostLines, with room for region news reserved first. Each line carries a tone
 * ("Good", "Warn" or "Info") and a source tag: money, crews, bookings, company or region.
 */
namespace BelveRo.Core.News;

/// <summary>One "while you flew" card: what the rest of the company did while the crew was away.</summary>
public sealed record WhileYouFlew(DateTime FromUtc, DateTime ToUtc, IReadOnlyList<WhileLine> Lines);

/// <summary>Picks which lines a while-you-flew card carries, and in what order. The lines themselves
/// are whatever the caller already gathered; this only decides the shape.</summary>
public static class WhileYouFlewRules
{
    /// <summary>The most lines one card carries.</summary>
    public const int MostLines = 7;
    /// <summary>
    /// How many region lines are set aside before company news is counted; more region lines than
    /// this are dropped.
    /// </summary>
    public const int RegionLines = 3;

    /// <summary>Money leads, then crews, then bookings; company and region news fill what room is left.</summary>
    public static IReadOnlyList<WhileLine> Compose(
        decimal moneyIn, decimal moneyOut,
        IReadOnlyList<string> crewRoutes,
        int bookingsAdded, int bookingsLost,
        IReadOnlyList<(string Text, string Tone)> companyLines,
        IReadOnlyList<(string Text, string Tone)> regionLines)
    {
        var lines = new List<WhileLine>();
        // The fixed lines always come in this order, and there are at most three of them, so they
        // never fill the card alone.
        if (Money(moneyIn, moneyOut) is { } money) lines.Add(money);
        if (Crews(crewRoutes) is { } crew) lines.Add(crew);
        if (Bookings(bookingsAdded, bookingsLost) is { } changed) lines.Add(changed);

        // Up to three region lines keep their seats: company lines only take the room left beside them.
        var region = regionLines.Take(RegionLines).ToList();
        // Worked example: money, crews and bookings all present (3 lines) and five region lines
        // offered. Region keeps 3, so company gets 7 − 3 − 3 = 1 seat. With no region lines,
        // company would get 4.
        var companyRoom = Math.Max(0, MostLines - lines.Count - region.Count);
        lines.AddRange(companyLines.Take(companyRoom).Select(l => new WhileLine(l.Text, Tone(l.Tone), "company")));
        // After company lines are added the count is at most 7 − region.Count, so all reserved
        // region lines fit; the Max guard only keeps Take from a negative count.
        lines.AddRange(region.Take(Math.Max(0, MostLines - lines.Count))
            .Select(l => new WhileLine(l.Text, Tone(l.Tone), "region")));
        return lines;
    }

    /// <summary>The cash the flight moved, in and out. Null when the ledger stayed level: a card
    /// can still open on crews or bookings.</summary>
    public static WhileLine? Money(decimal moneyIn, decimal moneyOut)
    {
        // Negative amounts are clamped to zero, so a negative input reads as no movement on that
        // side.
        var found = Math.Max(0m, moneyIn);
        var paid = Math.Max(0m, moneyOut);
        if (found == 0 && paid == 0) return null;

        var text = found > 0 && paid > 0
            ? $"Besides this flight, {Economy.Usd.Text(found)} came in and {Economy.Usd.Text(paid)} went out."
            : found > 0 ? "Besides this flight, " + Economy.Usd.Text(found) + " came in."
            : "Besides this flight, " + Economy.Usd.Text(paid) + " went out.";
        // Ties count as good: 500 in and 800 out is "Warn", while 500 in and 500 out is "Good".
        return new WhileLine(text, found >= paid ? "Good" : "Warn", "money");
    }

    /// <summary>The crew sheet, routes only: "Your crew flew X." / "Your crews flew n legs, among
    /// them X.". Null when nothing was flown apart.</summary>
    public static WhileLine? Crews(IReadOnlyList<string> routes)
    {
        var count = routes.Count;
        // Only the first route is named. Three routes give "Your crews flew 3 legs, among them"
        // followed by routes[0].
        var text = count switch
        {
            0 => (string?)null,
            1 => $"Your crew flew {routes[0]}.",
            _ => $"Your crews flew {count} legs, among them {routes[0]}.",
        };
        return text is null ? null : new WhileLine(text, "Info", "crews");
    }

    /// <summary>The book: new demand on one side, cancellations on the other; warn-toned when anything
    /// was lost. Null when it held still.</summary>
    public static WhileLine? Bookings(int added, int lost)
    {
        // Negative counts are treated like zero, and both sides at zero give no line.
        if (added <= 0 && lost <= 0) return null;
        string Count(int n) => n == 1 ? "1 booking" : $"{n} bookings";
        var text = added > 0 && lost > 0 ? $"{Count(added)} added, {lost} lost."
            : added > 0 ? Count(added) + " added." : Count(lost) + " lost.";
        return new WhileLine(text, lost > 0 ? "Warn" : "Good", "bookings");
    }

    // A blank tone falls back to Info rather than leaving the row uncoloured.
    private static string Tone(string tone) => string.IsNullOrWhiteSpace(tone) ? "Info" : tone;
}
