/*
 * Turns a line of log or message text into ordered pieces, each either plain text or a link with a
 * LinkTarget saying which page and stage it opens. The constructor builds one letter tree per kind
 * of name, plus a filtered tree of other companies, and they are only read after that. Parse walks
 * the text and, at each word start, asks Found for the first kind with a whole name there, falling
 * back to a four-letter airport code. The text between links then goes to Gap, which looks for
 * company names before leaving the rest plain. TargetOf(string) resolves a single marker or phrase
 * through the same search.
 */
namespace BelveRo.App.Controls;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BelveRo.App.Pages;

/// <summary>
/// Clients and Firms map a name to the id placed in its link, and Companies maps a name to its
/// profile code. The three optional lists may be null and are then read as empty. Matching in the
/// trees compares exact characters, so a name links only when the text spells and cases it the same
/// way.
/// </summary>
public sealed record LinkNames(
    IReadOnlyDictionary<string, Guid> Clients,   // client names -> client id
    IReadOnlyCollection<string> Aircraft,        // nicknames and models, in full
    IReadOnlyCollection<string> Crew,            // crew names, in full
    // The other charter operators; a name leads to its operator page.
    IReadOnlyCollection<string>? Operators = null,
    // Aviation firms the game names; a name leads to that firm's
    // entry on the Clients page.
    IReadOnlyDictionary<string, Guid>? Firms = null,
    // The other companies in the world - name -> public profile code.
    // A name leads to that company's public profile. Only names longer
    // than four characters with a lower-case letter count, and none
    // that another list or a page name already claims.
    IReadOnlyDictionary<string, string>? Companies = null)
{
    // Nothing to find.
    public static LinkNames None { get; } = new(new Dictionary<string, Guid>(), Array.Empty<string>(), Array.Empty<string>());
}

/// <summary>
/// Finds the linkable names in text and says where each one leads:
/// the app's pages and phrases, clients, aircraft, crew, operators,
/// firms, other companies and airport codes. Built once, it reads a
/// line's text through a letter tree per kind, taking the longest
/// whole name at each word start.
/// </summary>
public sealed class LinkText
{
    /// <summary>The thread this search was built on.</summary>
    internal int BuiltOn { get; } = Environment.CurrentManagedThreadId;

    /// <summary>
    /// One tree per Kind, indexed by (int)kind, so the order of this array must match the enum's
    /// order.
    /// </summary>
    private readonly NameTree[] _names;
    /// <summary>
    /// Null when no company name survives the CompanyNames filter, which lets Gap skip the company
    /// search entirely.
    /// </summary>
    private readonly NameTree? _companies;
    /// <summary>
    /// Kept for the lookups done after a match: client and firm ids, known operators and company
    /// profile codes.
    /// </summary>
    private readonly LinkNames _known;

    /// <summary>The app's pages, named the way the text names them, with the
    /// page and the stage each one opens.</summary>
    public static IReadOnlyList<(string Name, Type Page, string? Stage)> PageNames => Pages;

    /// <summary>
    /// Order here does not decide matches, because the tree returns the longest whole name at a
    /// word start: in "Charter board, Booked" the longer entry beats "Charter board". When names
    /// repeat, TargetOfPhrase uses the first entry with that name.
    /// </summary>
    private static readonly (string Name, Type Page, string? Stage)[] Pages = new (string, Type, string?)[]
    {
        ("Charter board, Contracts", typeof(CharterBoardPageViewModel), "Contracts"),
        ("Charter board, Booked", typeof(CharterBoardPageViewModel), "Booked"),
        ("Booked tab", typeof(CharterBoardPageViewModel), "Booked"),
        ("Tenders, Your bookings", typeof(CharterBoardPageViewModel), "Booked"),
        ("Contracts tab", typeof(CharterBoardPageViewModel), "Contracts"),
        ("Charter board", typeof(CharterBoardPageViewModel), null),
        ("Aircraft market", typeof(MarketPageViewModel), null),
        ("Trip page's Flight step", typeof(TripPageViewModel), "Flight"),
        ("Trip page's Dispatch step", typeof(TripPageViewModel), "Dispatch"),
        ("Flight step", typeof(TripPageViewModel), "Flight"),
        ("Dispatch step", typeof(TripPageViewModel), "Dispatch"),
        ("Settings page's Market tab", typeof(SettingsPageViewModel), "Market"),
        ("Market tab", typeof(SettingsPageViewModel), "Market"),
        ("Developer tab", typeof(SettingsPageViewModel), "Developer"),
        ("Appearance tab", typeof(SettingsPageViewModel), "Appearance"),
        ("Trip page", typeof(TripPageViewModel), null),
        ("Fleet trips", typeof(FleetTripsPageViewModel), null),
        ("Flight page", typeof(TripPageViewModel), "Flight"),
        ("Fuel page", typeof(FuelPageViewModel), null),
        ("Airports page", typeof(AirportPageViewModel), null),
        ("Airport page", typeof(AirportPageViewModel), null),
        ("Fleet page", typeof(FleetPageViewModel), null),
        ("Maintenance page", typeof(MaintenancePageViewModel), null),
        ("Market page", typeof(MarketPageViewModel), null),
        ("Sim models page", typeof(SimModelsPageViewModel), null),
        ("Tenders page", typeof(TendersPageViewModel), null),
        ("Events page", typeof(EventsPageViewModel), null),
        ("News page", typeof(NewsPageViewModel), null),
        ("Analytics page", typeof(AnalyticsPageViewModel), null),
        ("Finance page", typeof(FinancePageViewModel), null),
        ("Ledger page", typeof(LedgerPageViewModel), null),
        ("Reports page", typeof(ReportsPageViewModel), null),
        ("Crew page", typeof(CrewPageViewModel), null),
        ("Facilities page", typeof(FacilitiesPageViewModel), null),
        ("Reputation page", typeof(ReputationPageViewModel), null),
        ("Clients page", typeof(ClientsPageViewModel), null),
        ("Pilot page", typeof(PilotPageViewModel), null),
        ("Settings page", typeof(SettingsPageViewModel), null),
        ("Rankings page", typeof(RankingsPageViewModel), null),
    };

    /// <summary>Phrases that lead to a page - what the text says, the page,
    /// the stage, and the description the link shows.</summary>
    private static readonly (string Name, Type Page, string? Stage, string Detail)[] Phrases = new (string, Type, string?, string)[]
    {
        ("AI crew", typeof(CharterBoardPageViewModel), null, "On the Charter board: a job's Give to a crew hands it to an AI crew"),
        ("scan your add-on", typeof(SimModelsPageViewModel), null, "On the Sim models page: scan the aircraft loaded in the sim"),
    };

    /// <summary>Four-letter upper-case words that are not airport codes.</summary>
    private static readonly HashSet<string> NotAirports = new(StringComparer.Ordinal)
    {
        "ICAO", "IATA", "NASA", "EASA", "NOAA", "MSFS", "KTAS", "KIAS", "MTOW", "TAFS", "FBOS", "OFPS",
        "AEST", "CRJX", "EPIC", "GALX", "GLEX", "HDJT", "KODI", "STAR", "JHSF", "GATE", "DOCK",
    };

    /// <summary>
    /// All trees are built here from the given lists and are never changed afterwards.
    /// </summary>
    public LinkText(LinkNames names)
    {
        _known = names;
        // Page names and phrases share the first tree, so TargetOfPhrase must tell them apart
        // afterwards.
        _names = new[]
        {
            new NameTree(Pages.Select(p => p.Name).Concat(Phrases.Select(p => p.Name))),
            new NameTree(names.Clients.Keys),
            new NameTree(names.Aircraft),
            new NameTree(names.Crew),
            new NameTree(names.Operators ?? Array.Empty<string>()),
            new NameTree(names.Firms?.Keys ?? Array.Empty<string>()),
        };
        // An empty tree is dropped so Gap can test for null instead of walking a root with no
        // keys.
        NameTree companies = new(CompanyNames(names));
        _companies = companies.IsEmpty ? null : companies;
    }

    /// <summary>Whether a character continues a word.</summary>
    private static bool Joins(char c)
        => c == '-' || char.IsLetterOrDigit(c)
           || CharUnicodeInfo.GetUnicodeCategory(c) is UnicodeCategory.NonSpacingMark or UnicodeCategory.ConnectorPunctuation;

    /// <summary>The longest name of the first kind that has one at this
    /// offset, or else an airport code.</summary>
    private (int Length, LinkTarget? Target) Found(string text, int at)
    {
        // Kinds are tried in enum order, and the first kind with any whole name wins even when a
        // later kind has a longer one. With a client named "Fleet page Ltd", the text "Fleet page
        // Ltd" yields the page name "Fleet page", length 10.
        foreach (Kind kind in Enum.GetValues<Kind>())
        {
            // The walk may run to the end of the text, so a name can close the line.
            string? likely = _names[(int)kind].Longest(text, at, text.Length);
            // The match length is returned even if the target is null, so Parse steps over the
            // whole name either way.
            if (likely is not null) return (likely.Length, TargetOf(kind, likely));
        }

        // An airport code: exactly four upper-case letters standing alone,
        // unless it is a known abbreviation.
        if (at + 4 <= text.Length && IsCode(text, at))
            if (at + 4 == text.Length || !Joins(text[at + 4]))
            {
                // A known abbreviation still returns length 4 with a null target, so Parse skips
                // the word unlinked instead of retrying inside it. For "KJFK, then" the code KJFK
                // links, while "KJFKX" and "KJFK-2" fail the word-end test.
                string code = text.Substring(at, 4);
                // The code itself goes in the stage slot of the airport page's target.
                return (4, NotAirports.Contains(code) ? null : new LinkTarget(typeof(AirportPageViewModel),
                    code, $"{code}: runways, weather, charts and its ground layout"));
            }

        // Zero length tells Parse to move on by one character.
        return (0, null);
    }

    /// <summary>Four letters, every one upper-case.</summary>
    private static bool IsCode(string text, int at)
    {
        // Only ASCII A to Z count as upper case here. The caller has already checked that four
        // characters remain.
        for (int i = at; i < at + 4; i++) if (text[i] is < 'A' or > 'Z') return false;
        return true;
    }

    /// <summary>Where a finding of each kind leads.</summary>
    private LinkTarget? TargetOf(Kind kind, string says) => kind switch
    {
        Kind.Page => TargetOfPhrase(says),
        Kind.Client => new LinkTarget(typeof(ClientsPageViewModel), _known.Clients[says].ToString(),
            "What you know of this client", null),
        Kind.Aircraft => new LinkTarget(typeof(FleetPageViewModel), says, $"{says} in your fleet"),
        Kind.Crew => new LinkTarget(typeof(CrewPageViewModel), null, $"{says} on the Crew page", null),
        Kind.Operator => new LinkTarget(typeof(OperatorPageViewModel), says,
            $"{says}: who they are, their fleet and where you stand"),
        _ => _known.Firms is { } f ? new LinkTarget(typeof(ClientsPageViewModel),
            "firm:" + f[says].ToString(), "What you know of this firm", null) : null,
    };

    /// <summary>A phrase leads to its own page and stage; a page name opens
    /// that page.</summary>
    private static LinkTarget TargetOfPhrase(string says)
    {
        // Phrases are checked first, since their names share the Page tree with page names.
        foreach (var phrase in Phrases)
            if (phrase.Name == says) return new LinkTarget(phrase.Page, phrase.Stage, phrase.Detail, null);
        // First cannot miss for a name the Page tree returned, because that tree holds exactly
        // these names and the phrases.
        var page = Pages.First(p => p.Name == says);
        return new LinkTarget(page.Page, page.Stage, $"Open the {says}", null);
    }

    /// <summary>Internal so a header's short-name reader rejects exactly what
    /// the log's tap does.</summary>
    internal static IEnumerable<string> CompanyNames(LinkNames names)
    {
        // The comparer ignores case, so every name added below blocks a company name that differs
        // only in case.
        HashSet<string> taken = new(Pages.Select(p => p.Name).Concat(Phrases.Select(p => p.Name)),
            StringComparer.OrdinalIgnoreCase);
        // Each single word of a page name or phrase is also taken, split on spaces, commas and
        // apostrophes. "Trip page's Flight step" gives Trip, page, s, Flight and step, so a
        // company named "Flight" is refused.
        taken.UnionWith(Pages.Select(p => p.Name).Concat(Phrases.Select(p => p.Name))
            .SelectMany(s => s.Split(new[] { ' ', ',', '\'' }, StringSplitOptions.RemoveEmptyEntries)));
        taken.UnionWith(names.Clients.Keys);
        taken.UnionWith(names.Firms?.Keys ?? Array.Empty<string>());
        taken.UnionWith(names.Crew);
        taken.UnionWith(names.Aircraft);
        taken.UnionWith(names.Operators ?? Array.Empty<string>());
        // A name must be longer than four characters once trimmed and contain a lower-case letter.
        // "Acme" and "NOAA STAR" are dropped, while "Acme Air" stays unless already taken.
        return (names.Companies?.Keys ?? Array.Empty<string>())
            .Where(c => c.Trim().Length > 4 && c.Any(char.IsLower) && !taken.Contains(c));
    }

    /// <returns>The pieces in order, texty ones with a <c>null</c> target.</returns>
    public IReadOnlyList<LinkPart> Parse(string text)
    {
        // An empty text returns an empty list, since the final Gap call then has nothing to add.
        List<LinkPart> parts = new();
        // gapFrom is where the text not yet given to Gap starts, which is just past the last link.
        int gapFrom = 0;
        for (int at = 0; at < text.Length;)
        {
            // Names are only looked for at a word's start; the first kind
            // with a whole name here takes its longest one.
            var (length, target) = (at == 0 || !Joins(text[at - 1])) ? Found(text, at) : default;
            // Nothing found here, so move on one character.
            if (length == 0) { at++; continue; }
            // A found name without a target, such as an abbreviation, stays in the gap and ends up
            // as plain text.
            if (target is not null)
            {
                // The text before this link goes through Gap first, so the pieces stay in text
                // order.
                Gap(text, gapFrom, at, parts);
                // Slicing the text keeps the link's wording exactly as written.
                parts.Add(new LinkPart(text.Substring(at, length), target));
                gapFrom = at + length;
            }
            // Jumping past the whole match means links never overlap, and a shorter name inside a
            // longer match is never linked.
            at += length;
        }
        // The tail after the last link also gets the company search.
        Gap(text, gapFrom, text.Length, parts);
        return parts;
    }

    /// <summary>
    /// Other companies are looked for only in the text between the links
    /// already found, at word starts, longest name first. What is left
    /// becomes plain pieces.
    /// </summary>
    private void Gap(string text, int from, int to, List<LinkPart> parts)
    {
        // emit marks the start of plain text not yet added as a piece.
        int emit = from;
        // Without a company tree or code map, the whole range falls through to a single plain
        // piece.
        if (_companies is not null && _known.Companies is { } codes)
        for (int at = from; at < to;)
        {
            // The range start counts as a word start even though the character before it is the
            // end of the previous link, which would otherwise look mid-word.
            if (at != from && Joins(text[at - 1])) { at++; continue; }
            // The walk is bounded by `to`, so a company name cannot run into the next link, and a
            // name ending right at `to` counts as whole.
            string? name = _companies.Longest(text, at, to);
            // With no name, advance one character. A name without a code is stepped over whole.
            if (name is null || !codes.TryGetValue(name, out string? code)) { at += name?.Length ?? 1; continue; }

            // Flush the plain text before this company as its own piece.
            if (at > emit) parts.Add(new LinkPart(text.Substring(emit, at - emit), null));
            parts.Add(new LinkPart(name, Profile(name, code)));
            emit = at + name.Length;
            at = emit;
        }
        // Whatever follows the last company, or the whole range if none matched, becomes one plain
        // piece.
        if (to > emit) parts.Add(new LinkPart(text.Substring(emit, to - emit), null));
    }

    /// <summary>The public profile a company name leads to.</summary>
    public static LinkTarget Profile(string name, string code)
        => new(typeof(RankingsPageViewModel), null, $"{name}'s public profile on skyranks.example",
            SharedWorld.CompanyPageUrl(code.ToUpperInvariant()));

    /// <summary>One goes value to its target - a company's public profile,
    /// an operator, or else the first name the text holds.</summary>
    public LinkTarget? TargetOf(string goes)
    {
        // A company marker leads only where its looked-up URL does; an
        // unknown code leads nowhere.
        if (goes.StartsWith("company:", StringComparison.Ordinal))
            return MapScenes.LinkUrl(goes) is { } profile
                ? new LinkTarget(typeof(RankingsPageViewModel), null, "Its public profile on skyranks.example",
                    profile)
                : null;
        // An operator marker leads only to an operator in the known list, and an empty or unknown
        // name gives null without falling through. Any value without a marker is parsed like log
        // text, and the first link's target is returned, or null if there is none.
        if (goes.StartsWith("operator:", StringComparison.Ordinal))
            return goes["operator:".Length..] is { Length: > 0 } who
                && (_known.Operators?.Contains(who) ?? false)
                ? new LinkTarget(typeof(OperatorPageViewModel), who,
                    $"{who}: who they are, their fleet and where you stand")
                : null;

        // The same search the log's taps take.
        return Parse(goes).FirstOrDefault(p => p.Target is not null)?.Target;
    }

    /// <summary>A letter tree of names, walked for the longest whole name
    /// starting at one point.</summary>
    private sealed class NameTree
    {
        /// <summary>
        /// The root stands for the empty prefix. Its own Name is never read by Longest, which
        /// checks a node only after stepping into it.
        /// </summary>
        private readonly Node _root;
        /// <summary>
        /// True when no non-empty name was added, because the root then has no children.
        /// </summary>
        public bool IsEmpty => _root.Keys.Length == 0;

        /// <summary>
        /// Names are first gathered into nested dictionaries and then frozen into Nodes with sorted
        /// keys.
        /// </summary>
        public NameTree(IEnumerable<string> says)
        {
            // Each level maps a character to the next level, with values typed as object so the
            // dictionary can nest itself.
            var root = new Dictionary<char, object>();
            // A level is keyed by the dictionary object itself, recording the name that ends at
            // that exact node.
            var ends = new Dictionary<Dictionary<char, object>, string>(ReferenceEqualityComparer.Instance);

            foreach (var name in says)
            {
                // Empty names are skipped, so they cannot make an empty tree look non-empty.
                if (name.Length == 0) continue;
                var level = root;
                foreach (char c in name)
                {
                    // Names with a shared prefix share nodes down to the first character where
                    // they differ.
                    if (!level.TryGetValue(c, out var next))
                        level[c] = next = new Dictionary<char, object>();
                    level = (Dictionary<char, object>)next;
                }
                // A name that is a prefix of another marks an inner node, while the longer name
                // continues below it. A repeated name just stores the same string again.
                ends[level] = name;   // a name ends at this level
            }

            // Sorted key arrays and child arrays, binary-searched at every offset.
            Node Build(Dictionary<char, object> level)
            {
                // Keys are sorted by the default char comparer, the same order Array.BinarySearch
                // uses in Longest; the two must agree or lookups miss.
                char[] keys = level.Keys.Order().ToArray();
                return new Node
                {
                    Keys = keys,
                    Next = keys.Select(k => Build((Dictionary<char, object>)level[k])).ToArray(),
                    Name = ends.GetValueOrDefault(level),
                };
            }

            // The recursion goes as deep as the longest name.
            _root = Build(root);
        }

        /// <summary>The longest name starting at <paramref name="at"/> that
        /// ends by <paramref name="to"/> at a word's end.</summary>
        public string? Longest(string text, int at, int to)
        {
            // best holds the last whole name passed, and the walk keeps going to look for a longer
            // one. With "Trip page" and "Trip page's Flight step", the text "Trip page's Flight
            // step opens" records "Trip page" at the apostrophe and then the full name at the
            // space. "Trip pages" records nothing, since 's' follows "page" as part of the word.
            string? best = null;
            Node node = _root;

            for (int i = at; i < to; i++)
            {
                // A miss ends the walk, because no stored name continues with this character.
                int k = Array.BinarySearch(node.Keys, text[i]);
                if (k < 0) break;
                node = node.Next[k];
                // Reaching `to` counts as a word end, just like a character that does not join.
                if (node.Name is { } name && (i + 1 == to || !Joins(text[i + 1])))
                    best = name;
            }
            return best;
        }

        /// <summary>
        /// Keys and Next are parallel arrays, and Name is set only where a whole name ends.
        /// </summary>
        private sealed class Node
        {
            public string? Name;
            public char[] Keys = Array.Empty<char>();
            public Node[] Next = Array.Empty<Node>();
        }
    }

    /// <summary>The kinds of name, in the order they are tried.</summary>
    private enum Kind { Page, Client, Aircraft, Crew, Operator, Firm }
}
