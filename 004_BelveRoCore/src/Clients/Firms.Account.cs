/*
 * Follows an account put at risk by a takeover, and builds the firm's sheet rows, public names and
 * news lines. AtStake decides whether a takeover opens a risk window. After that each trip goes
 * through AfterTrip, which counts good trips and calls Resolve to settle the account as Kept or
 * Lost. Expired and Lapses report a window that ran out unanswered. Resolve writes Risk and
 * ResolvedUtc on the FirmAccount given, which RiskText and Held later read.
 */
using BelveRo.Core.Domain;
using BelveRo.Core.News;

namespace BelveRo.Core.Clients;

public static partial class Firms
{
    /// <summary>Whether a takeover puts the firm's account with you at stake.</summary>
    public static bool AtStake(double standing, AccountsOptions o) => o.Enabled && standing >= o.AtRiskFrom;

    /// <summary>A trip flown for the firm while its account is at risk: a bad one loses it, enough good ones keep it.</summary>
    public static AccountRisk? AfterTrip(FirmAccount account, bool good, DateTime nowUtc, AccountsOptions o)
    {
        // Only an account still AtRisk, with now inside its window (both ends included), takes the
        // trip; otherwise null means nothing changed.
        if (account.Risk != AccountRisk.AtRisk || nowUtc < account.AtRiskFromUtc || nowUtc > account.AtRiskUntilUtc) return null;
        // One bad trip settles the account as Lost at once, whatever good trips came before.
        if (!good) return Resolve(account, AccountRisk.Lost, nowUtc);
        account.KeptTrips++;
        // A KeepTrips of 0 or less still needs one good trip. With KeepTrips 3, the first two good
        // trips return null and the third resolves to Kept.
        if (account.KeptTrips < Math.Max(1, o.KeepTrips)) return null;
        return Resolve(account, AccountRisk.Kept, nowUtc);
    }

    /// <summary>Whether the at-risk window has passed without being resolved.</summary>
    public static bool Expired(FirmAccount account, DateTime nowUtc) => account.Risk == AccountRisk.AtRisk && nowUtc > account.AtRiskUntilUtc;

    /// <summary>Whether an expired account has been left long enough to lapse.</summary>
    public static bool Lapses(FirmAccount account, DateTime nowUtc, AccountsOptions o)
        => Expired(account, nowUtc) && (nowUtc - account.AtRiskUntilUtc).TotalHours > Math.Max(1.0, o.LapseAfterHours);

    /// <summary>Settles the account's risk at the moment given.</summary>
    public static AccountRisk Resolve(FirmAccount account, AccountRisk to, DateTime nowUtc)
    {
        // Mutates the account in place and returns the same risk, so callers can pass it straight
        // on.
        account.Risk = to;
        account.ResolvedUtc = nowUtc;
        return to;
    }

    /// <summary>Whether the firm's standing earns a shuttle for its people.</summary>
    public static bool ShuttleAt(double standing, bool open, AccountsOptions o) => o.Enabled && open && standing >= o.ShuttleFrom;

    /// <summary>The key a firm's shuttle lays under, by its first day.</summary>
    public static string ShuttleKey(Guid firmId, DateTime startsUtc) => FormattableString.Invariant($"firm:{firmId:N}:shuttle:{startsUtc:yyyy-MM-dd}");

    /// <summary>How discreet the firm is about its travel, neutral when no stories are configured.</summary>
    public static Discretion DiscretionOf(Firm f, ClientStoriesOptions? stories)
        => stories != null ? ClientStories.DiscretionOf(f.Id, f.Group, stories) : Discretion.Neutral;

    /// <summary>The operator's name as told in public, or a generic one when hidden or unnamed.</summary>
    public static string PublicOperator(string name, bool hidden) => !hidden && name.Length != 0 ? name : "a private charter operator";

    /// <summary>A short print of the firm's first traveller.</summary>
    public static string Print(Guid firstTravellerId) => Convert.ToHexString(firstTravellerId.ToByteArray(), 0, 5);

    /// <summary>The firm's first traveller: the earliest, ties broken by id.</summary>
    public static Guid FirstTraveller(IEnumerable<(Guid, DateTime)> travellers)
        => travellers.OrderBy(t => t.Item2).ThenBy(t => t.Item1).First().Item1;

    /// <summary>The story the charter carries ABOUT the firm's account with you, or null before there is one.</summary>
    public static string? RiskText(FirmAccount? a, AccountsOptions o) => a is null ? null : a.Risk switch
    {
        AccountRisk.AtRisk => string.Create(Us, $"At risk until {a.AtRiskUntilUtc.ToString("MMM d", Us)}: {Math.Clamp(a.KeptTrips, 0, o.KeepTrips)} of {o.KeepTrips} trips flown"),
        AccountRisk.Kept => "Kept after the takeover (" + (a.ResolvedUtc ?? a.AtRiskUntilUtc).ToString("MMM d", Us) + ")",
        AccountRisk.Lapsed => "No longer at risk after the takeover (" + (a.ResolvedUtc ?? a.AtRiskUntilUtc).ToString("MMM d", Us) + ")",
        _ => "Lost after the takeover (" + (a.ResolvedUtc ?? a.AtRiskUntilUtc).ToString("MMM d", Us) + ")"
    };

    /// <summary>Whether a takeover's standing is still at stake at the moment asked.</summary>
    public static bool Held(FirmAccount? account, DateTime nowUtc) =>
        account is { Risk: AccountRisk.AtRisk } a && nowUtc >= a.AtRiskFromUtc && nowUtc <= a.AtRiskUntilUtc;

    /// <summary>What the firm's sheet shows upcoming: the next step and where it stands, so the firm is not silent between trips.</summary>
    public static string NextMark(double standing, bool open, bool preferred, AccountsOptions o)
    {
        // Rounds the gap up: a mark of 60 with standing 52.3 reads "8 to go".
        static string ToGo(double mark, double at) => Math.Ceiling(mark - at).ToString(Us) + " to go";
        if (preferred) return "Names you its preferred operator";
        if (!open) return "An account once " + NewsText.Number(o.OpensAtTravellers) + " of its people have flown with you";
        // The marks are checked in the order IntroduceFrom, ShuttleFrom, PreferredFrom, and the
        // first one unmet is shown.
        if (standing < o.IntroduceFrom) return $"Colleagues introduced at {o.IntroduceFrom.ToString(Us)} ({ToGo(o.IntroduceFrom, standing)})";
        if (standing < o.ShuttleFrom) return $"A shuttle at the account's level at {o.ShuttleFrom.ToString(Us)} ({ToGo(o.ShuttleFrom, standing)})";
        if (standing < o.PreferredFrom) return $"Preferred operator at {o.PreferredFrom.ToString(Us)} ({ToGo(o.PreferredFrom, standing)})";
        // Every threshold is reached but the firm has not named you; that still depends on
        // Preferred, for instance when another company holds the naming.
        return "Preferred operator when the firm names one";
    }

    /// <summary>The sheet's rows, one per mark ahead: open, colleagues introduced, a shuttle, the preferred operator.</summary>
    public static IReadOnlyList<IntelRow> MarkRows(double standing, int travellersFlown, bool preferred, AccountsOptions o)
    {
        // Uses the same rounding as NextMark, but a reached mark reads "Reached". The shuttle and
        // preferred rows wait for the account to open, while the introduction row does not.
        string Far(double mark) => standing >= mark ? "Reached" : Math.Ceiling(mark - standing).ToString("0", Us) + " to go";
        var open = IsOpen(travellersFlown, o);
        return new[]
        {
            new IntelRow("An account", open ? "Open" : travellersFlown.ToString(Us) + " of " + o.OpensAtTravellers.ToString(Us) + " of its people flown with you"),
            new IntelRow("At " + o.IntroduceFrom.ToString("0", Us), "Colleagues introduced: " + Far(o.IntroduceFrom)),
            new IntelRow("At " + o.ShuttleFrom.ToString("0", Us), "A shuttle for its people: " + (open ? Far(o.ShuttleFrom) : "once the account opens")),
            new IntelRow("At " + o.PreferredFrom.ToString("0", Us), "Preferred operator: " + (preferred ? "you" : open ? Far(o.PreferredFrom) : "once the account opens"))
        };
    }

    /// <summary>A firm's descriptor from the words in its industry: finance, law, film, technology, the pharmaceutical business and more, and what is left over is "company".</summary>
    public static string KindOf(string industry)
    {
        // Lower-cased once and tested in order, so the first matching group wins. "Film finance"
        // gives investment firm because finance is checked before film, and "fintech" falls
        // through to technology company.
        var i = industry.ToLowerInvariant();
        return i.Contains("fund") || i.Contains("equity") || i.Contains("invest") || i.Contains("bank") || i.Contains("family office") || i.Contains("finance") ? "investment firm"
            : i.Contains("law") || i.Contains("legal") ? "law firm"
            : i.Contains("film") || i.Contains("television") || i.Contains("streaming") || i.Contains("music") ? "studio"
            : i.Contains("tech") || i.Contains("software") ? "technology company"
            : i.Contains("pharma") || i.Contains("biotech") ? "pharmaceutical company"
            : i.Contains("real estate") || i.Contains("development") || i.Contains("construction") ? "property company"
            : i.Contains("hotel") || i.Contains("resort") || i.Contains("restaurant") || i.Contains("hospitality") ? "hospitality group"
            : i.Contains("energy") || i.Contains("oil") || i.Contains("gas") ? "energy company"
            : i.Contains("mining") ? "mining company"
            : i.Contains("shipping") ? "shipping company"
            : i.Contains("crypto") || i.Contains("digital") ? "digital assets firm"
            : "company";
    }

    /// <summary>A firm's public name WITHOUT its registrable one when it is private: a generic line from its industry and its home airport.</summary>
    public static string PublicName(Firm f, Discretion discretion)
    {
        // Only Private discretion hides the name; any other value returns the registered name.
        if (discretion != Discretion.Private) return f.Name;
        var line = NewsText.WithArticle(KindOf(f.Industry)) + " at " + f.HqIcao;
        // Upper-cases the first character so the generic line can open a sentence.
        return char.ToUpperInvariant(line[0]) + line.Substring(1);
    }

    public static string PreferredPublicLine(string firm, string operatorName) => $"{firm} names {operatorName} its preferred operator";
    public static string OfficePublicLine(string firm, string place, string icao) => $"{firm} opens an office in {place} ({icao})";

    // ---- M34 · the read-back of the retention mechanic ----

    /// <summary>The line told when a takeover puts the firm's account at risk.</summary>
    public static string AtRiskLine(string firm, string parent, DateTime untilUtc, AccountsOptions o, int? trips = null)
        => $"{firm} was taken over by {parent}: your account is at risk until {untilUtc.ToString("MMM d", Us)}. Fly {NewsText.Count(trips ?? o.KeepTrips, "trip")} of its people, on time and well, to keep it.";

    public static string KeptLine(string firm) => $"{firm} keeps its account with you after the takeover.";
    /// <summary>
    /// The loyalty change always prints as negative whatever the sign of LostLoyalty: 7.5 and -7.5
    /// both print "-7.5", and 10 prints "-10". A reason is added in parentheses only when it is
    /// non-empty.
    /// </summary>
    public static string LostLine(string firm, string? why, AccountsOptions o)
        => $"{firm} moves its travel elsewhere after the takeover{(why is { Length: > 0 } ? $" ({why})" : "")}: each of its people's loyalty {(-Math.Abs(o.LostLoyalty)).ToString("+0.#;-0.#", Us)}.";

    /// <summary>The shuttle the scheduler laid, told to the charter.</summary>
    public static string ShuttleOfferLine(string firm, string route, string tag, string perFlight, string until, bool office)
        => $"{firm} offers you {(office ? "the shuttle to its new office" : "a shuttle for its people")}, {route}: {tag}, {perFlight} a flight. It's yours alone until {until} (Charter board, Contracts).";

    /// <summary>The line by a competing operator about its offer to the client's account.</summary>
    public static string AccountPlayLine(string operatorName, string firm, double percent, double answerHours)
        => string.Create(Us, $"{operatorName} has offered {firm} {percent:0.#}% off to move its people's flights. Match it, sweeten it or let them go, within {answerHours:0.#} hours.");

    // ---- M35 · the firm networks ----

    /// <summary>An entry's title as the sheet shows it: the structures by their own key, everything else as the ward keeps it.</summary>
    public static string ShownTitle(ClientAgendaEntry e)
    {
        // An entry without a firm date key keeps its stored title.
        if (e.FirmDateKey == null) return e.Title;
        // Titles already in the sheet's phrasing are kept as they are; the prefix match is
        // ordinal.
        if (new[] { "Board meeting", "The firm's offsite", "The office opening", "A site visit", "A visit to the ", "The global meeting" }
            .Any(o => e.Title.StartsWith(o, StringComparison.Ordinal))) return e.Title;
        var key = e.FirmDateKey;
        // The key decides the rest, in order: visit and global keys first, then the offsite marker
        // that OffsiteKey writes, then office keys. Anything else is taken as a board meeting.
        if (FirmNetworks.IsVisitKey(key)) return FirmNetworks.VisitTitle(e.PlaceIcao);
        if (FirmNetworks.IsGlobalKey(key)) return FirmNetworks.GlobalTitle(e.PlaceIcao);
        if (key.Contains(":offsite:", StringComparison.Ordinal)) return "The firm's offsite at " + e.PlaceIcao;
        // An office key covers both an opening and a site visit; only a stored title naming the
        // office opening picks the first.
        if (key.Contains(":office:", StringComparison.Ordinal))
            return e.Title.Contains(" to the office opening ", StringComparison.Ordinal) ? "The office opening at " + e.PlaceIcao : "A site visit at " + e.PlaceIcao;
        return "Board meeting at " + e.PlaceIcao;
    }

    /// <summary>The shared structure's title, the sheet's phrasing: who is going, what, where.</summary>
    public static string SharedTitle(IReadOnlyList<string> names, string what, string place)
    {
        // Names are joined in reading order with a final "and": three names give "A, B and C", and
        // none gives "The firm".
        var who = names.Count switch
        {
            0 => "The firm",
            1 => names[0],
            2 => names[0] + " and " + names[1],
            _ => string.Join(", ", names.Take(names.Count - 1)) + " and " + names[^1]
        };
        return $"{who} to {what} at {place}";
    }
}
