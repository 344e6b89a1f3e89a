/*
 * Holds one flight's debrief as ready-made text, tone words and chips, which the view reads
 * without doing any further formatting. The required properties must be set when the record is
 * built. The comfort, request, squawk, welcome and while-you-flew parts can be left out and then
 * stay empty or muted. Of builds the sheet from a flight's debrief; static helpers turn domain
 * values into chips and strings with a tone of Good, Warn, Bad or Muted, and Shareable decides
 * which flights may leave the ledger.
 */
using BelveRo.Core.Domain;
using BelveRo.Core.News;
using BelveRo.Core.Reputation;

namespace BelveRo.Data.Views;

/// <summary>
/// One flight's debrief as the components in FlightPlan → Debrief read it:
/// what the trip was, what it paid, and the standards it was kept to,
/// already turned into words.
/// </summary>
public sealed record DebriefSheet
{
    public required Guid FlightLogId { get; init; }
    public required string Route { get; init; }
    public required string When { get; init; }
    public required string Aircraft { get; init; }
    /// <summary>
    /// Chips shown beside the route, such as the trip outcome built by TripTag.
    /// </summary>
    public required IReadOnlyList<Chip> Tags { get; init; }

    public required IReadOnlyList<DebriefFigure> Figures { get; init; }
    public required IReadOnlyList<DebriefMoneyRow> Money { get; init; }
    public required string MoneyNote { get; init; }

    public required IReadOnlyList<DebriefCheckRow> Checks { get; init; }
    public required string ChecksNote { get; init; }

    // --- Measured-flight comfort (present once `Comfort` is scored)
    public bool HasComfort { get; init; }
    /// <summary>
    /// These comfort values keep their empty defaults, with the tone Muted, while HasComfort is
    /// false.
    /// </summary>
    public string ComfortValue { get; init; } = "";
    public string ComfortWords { get; init; } = "";
    public double ComfortPercent { get; init; }
    public string ComfortTone { get; init; } = "Muted";
    public IReadOnlyList<string> ComfortReasons { get; init; } = Array.Empty<string>();
    public IReadOnlyList<DebriefComfortRow> ComfortRows { get; init; } = Array.Empty<DebriefComfortRow>();

    // Requests → their consequences
    public IReadOnlyList<RequestMark> Requests { get; init; } = Array.Empty<RequestMark>();
    public string RequestsSummary { get; init; } = "";

    public IReadOnlyList<string> Squawks { get; init; } = Array.Empty<string>();

    // --- What this does to the card
    public required IReadOnlyList<DebriefStandingRow> Standing { get; init; }
    public required string StandingNote { get; init; }

    public string CardWords { get; init; } = "";

    public string? FboWelcome { get; init; } = "";
    public string FboWelcomeDetail { get; init; } = "";
    public string FboWelcomeTone { get; init; } = "Info";

    public IReadOnlyList<WhileRow> WhileYouFlew { get; init; } = Array.Empty<WhileRow>();
    public string WhileNote { get; init; } = "";

    public bool CanShare { get; init; }
    public required string RowWhen { get; init; }
    public required string RowWho { get; init; }

    // Outcome chip + net
    public required Chip Outcome { get; init; }
    public required string RowNet { get; init; }
    public required string RowNetTone { get; init; } // Good|Bad|Muted

    /// <summary>
    /// The debrief of one flight in words: its route, aircraft and chips, the figures flown, the
    /// money with its net, the standards kept, the cabin's comfort (rated one, best, to five), the
    /// requests, what moved on the card, the FBO's welcome and what happened while it flew.
    /// <paramref name="typeName"/> names the aircraft type for the aircraft line.
    /// </summary>
    public static DebriefSheet Of(FlightDebrief d, ComfortOptions comfort, Func<string?, string> typeName)
    {
        var net = d.Money.Sum(m => m.Amount);
        var tags = new List<Chip>();
        if (d.SettledTrip && d.TripOutcome is { } o) tags.Add(TripTag(o));
        if (d.Legs > 1) tags.Add(new Chip($"Leg {d.Leg} of {d.Legs}", "Muted"));
        if (d.Positioning) tags.Add(new Chip("Positioning", "Muted"));
        if (d.Freelance) tags.Add(new Chip("Freelance", "Muted"));
        var figures = new List<DebriefFigure>();
        if (d.BlockMinutes is { } block) figures.Add(new("Block", ViewText.HoursMinutes(block)));
        if (d.AirMinutes is { } air) figures.Add(new("Air", ViewText.HoursMinutes(air)));
        if (d.FuelUsedLb is { } fuel) figures.Add(new("Fuel", $"{fuel:N0} lb"));
        if (d.TouchdownFpm is { } fpm) figures.Add(new("Touchdown", $"{ViewText.Fpm(fpm):N0} fpm", d.Landing ?? ""));
        if (d.MaxAltitudeFt is { } alt) figures.Add(new("Highest", $"{alt:N0} ft"));
        var standing = new List<DebriefStandingRow>();
        if (d.HasReputation && d.ReputationGroup is { } g && d.ReputationDelta is { } rep)
            standing.Add(new($"{GroupWords(g)} clients", "your reputation with them", Change(rep),
                $"{d.ReputationAfter:0.0}", d.ReputationAfter ?? 0, Change(rep).Tone));
        if (d.ClientName is { } client && d.LoyaltyDelta is { } loyalty)
            standing.Add(new(client, d.Loyal ? "loyal to you" : "their loyalty", Change(loyalty),
                $"{d.LoyaltyAfter:0}", d.LoyaltyAfter ?? 0, Change(loyalty).Tone));
        var met = d.Requests.Count(r => r.Result == BelveRo.Core.Cabin.RequestResult.Met);
        return new DebriefSheet
        {
            FlightLogId = d.FlightLogId,
            Route = $"{d.From} → {d.To}",
            When = d.FlownUtc.ToString("ddd d MMM, HH:mm'Z'", ViewText.Usd),
            Aircraft = string.Join(" · ", new[] { d.Registration, typeName(d.AircraftType) }.Where(x => !string.IsNullOrEmpty(x))),
            Tags = tags,
            Figures = figures,
            Money = [.. d.Money.Select(m => new DebriefMoneyRow(m.Label, m.Detail, Signed(m.Amount), m.Amount < 0 ? "Bad" : "Good")),
                new DebriefMoneyRow("Net", d.Money.Any(m => m.Trip) ? "this leg and the trip's own lines" : "this flight", Signed(net),
                    net < 0 ? "Bad" : net > 0 ? "Good" : "Muted", true)],
            MoneyNote = d.PaidLater is { } later ? $"{Signed(later)} comes when the trip settles." : Sentence(d.TripNote ?? ""),
            Checks = [.. d.Quality.Select(q => new DebriefCheckRow(q.Name, q.Detail ?? "", Change(q.Delta).Text, q.Met))],
            ChecksNote = d.Quality.Count == 0 ? "No standards were scored on this flight." : "",
            HasComfort = d.ComfortRating is not null,
            ComfortValue = d.ComfortRating is { } rating ? $"{rating:0.0}" : "",
            ComfortWords = d.ComfortWords ?? "",
            ComfortPercent = d.ComfortRating is { } r ? Math.Clamp((5 - r) / 4 * 100, 0, 100) : 0,
            ComfortTone = d.ComfortRating switch { null => "Muted", <= 2.5 => "Good", <= 3.5 => "Warn", _ => "Bad" },
            ComfortReasons = d.ComfortReasons,
            ComfortRows = [.. d.ComfortFigures.Select(f => new DebriefComfortRow(f.Name, f.Reached, f.Limit, Past(f, comfort)))],
            Requests = [.. d.Requests.Select(RequestMark.Of)],
            RequestsSummary = d.Requests.Count == 0 ? "" : $"{met} of {d.Requests.Count} requests met",
            Squawks = d.Squawks,
            Standing = standing,
            StandingNote = standing.Count == 0 ? "Nothing on your standing moved." : "",
            CardWords = d.CardWords ?? "",
            FboWelcome = d.FboWelcome ?? "",
            FboWelcomeDetail = d.FboWelcomeDetail ?? "",
            FboWelcomeTone = d.FboMilestone ? "Good" : "Info",
            WhileYouFlew = [.. d.WhileYouFlew.Lines.Select(l => new WhileRow(l.Text, l.Tone))],
            WhileNote = d.WhileYouFlew.Lines.Count == 0 ? ""
                : $"{d.WhileYouFlew.FromUtc.ToString("HH:mm'Z'", ViewText.Usd)} to {d.WhileYouFlew.ToUtc.ToString("HH:mm'Z'", ViewText.Usd)}",
            CanShare = Shareable(d),
            RowWhen = d.FlownUtc.ToString("d MMM", ViewText.Usd),
            RowWho = d.ClientName ?? d.OperatorName ?? (d.Freelance ? "Freelance" : "Company flight"),
            Outcome = d.Outcome switch
            {
                FlightOutcome.Valid => new Chip("Flown", "Good", "IconCheck"),
                FlightOutcome.Voided => new Chip("Voided", "Bad", "IconClose", d.VoidReason ?? ""),
                FlightOutcome.Aborted => new Chip("Aborted", "Bad", "IconClose"),
                _ => new Chip("In progress", "Muted"),
            },
            RowNet = Signed(net),
            RowNetTone = net < 0 ? "Bad" : net > 0 ? "Good" : "Muted",
        };
    }

    /// <summary>
    /// Whether a flight can be lifted off the ledger into standing, logbook, reputation, or share.
    /// </summary>
    public static bool Shareable(FlightDebrief? d) => d is not null
        && d.Outcome == FlightOutcome.Valid
        && !d.Synthetic;

    /// <summary>
    /// Each known trip outcome gets its own label, tone and icon. Any other value falls back to a
    /// muted chip that names the enum value through Words().
    /// </summary>
    private static Chip TripTag(TripOutcome o) => o switch
    {
        TripOutcome.Delivered => new Chip("Trip delivered", "Good", "IconFlagCheckered"),
        TripOutcome.DeliveredLate => new Chip("Delivered late", "Warn", "IconClockOutline"),
        TripOutcome.Alternate => new Chip("At the alternate", "Warn", "IconFlagVariant"),
        TripOutcome.Diverted => new Chip("Diverted", "Warn", "IconFlagVariant"),
        TripOutcome.Voided => new Chip("Trip voided", "Bad", "IconAlertCircleOutline"),
        TripOutcome.Stranded => new Chip("Client stranded", "Bad", "IconAlertCircleOutline"),
        _ => new Chip($"Trip {ViewText.Words(o.ToString())}", "Muted"),
    };

    /// <summary>
    /// A figure with a duration is graded first by time past the limit and then by whether
    /// passengers noticed it. A figure without a duration uses its own word if it has one, and
    /// otherwise reads as bumpy or smooth by Noticed alone.
    /// </summary>
    private static Chip Past(ComfortFigure f, ComfortOptions comfort)
    {
        if (f.SecondsPast is { } s)
        {
            // Zero or negative seconds means the figure stayed inside its limit, so 0 s reads
            // "within".
            if (s <= 0d) { return new Chip("within", "Good"); }

            // The note quotes the comfort threshold, so it always matches the configured value.
            if (!f.Noticed) { return new Chip(PastText(s), "Muted", "", $"Too brief for passengers to notice (under {comfort.MinSecondsNoticed:0} s in all)"); }

            return new Chip(PastText(s), "Bad", "", "Long enough for passengers to notice: it counts in their rating");
        }

        // No duration is a qualitative figure: it carries its own word, whether it is a cockpit read or it tripped.
        if (f.Word is { } w) { return new Chip(w, f.Bad ? "Bad" : f.Noticed ? "Muted" : "Good", "", f.Bad ? "It counts against the passengers' rating" : ""); }

        return f.Noticed
            ? new Chip("bumpy", "Bad", "", "A ride this rough is named in the passengers' rating")
            : new Chip("smooth", "Good");
    }

    /// <summary>
    /// Durations under two minutes stay in seconds: 119 reads "119 s past" and 300 reads "5 min
    /// past".
    /// </summary>
    private static string PastText(double seconds) => seconds < 120d ? $"{seconds:0} s past" : $"{seconds / 60d:0} min past";

    /// <summary>
    /// The three-section format writes a leading plus, a true minus sign (U+2212) or a bare 0. For
    /// example, 1.24 gives "+1.2" with tone Good and -0.5 gives "−0.5" with tone Bad.
    /// </summary>
    private static Chip Change(double delta) => new(
        $"{delta:+0.0;−0.0;0}",
        delta > 0 ? "Good" : delta < 0 ? "Bad" : "Muted");

    /// <summary>
    /// VIP is written in capitals, and every other group uses its enum name unchanged.
    /// </summary>
    private static string GroupWords(ClientGroup g) => g == ClientGroup.Vip ? "VIP" : g.ToString();

    /// <summary>
    /// An empty string is returned as it is, and only the first character is upper-cased, so "late
    /// arrival" becomes "Late arrival".
    /// </summary>
    private static string Sentence(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    /// <summary>A signed amount, thousands set off — the debrief's money column never reads "1234".</summary>
    private static string Signed(decimal v) => v.ToString("+$#,0;−$#,0;$0", ViewText.Usd);
}
