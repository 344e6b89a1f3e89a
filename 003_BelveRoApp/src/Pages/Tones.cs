/*
 * Maps game enums and string codes to the tone names and icon keys the screens paint with. Each
 * method is a stateless switch, so the same input always yields the same Chip or tone string. Most
 * enum switches fall back to Muted with no icon, but TenderKind treats anything other than Team or
 * Roadshow as an event group. String switches match exactly and are case-sensitive. Tones are
 * plain names, and some serve two meanings: Soon and Later come from urgency and are reused for
 * client tiers.
 */
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Data.Views;
using BelveRo.Core.Trips;

namespace BelveRo.App.Pages;

/// <summary>
/// The palette used on the screens, decided once. "Good"/"Warn"/"Bad" mean OUTCOMES -- a margin,
/// an ETA. The rest are one fixed colour each, so identity never competes with those verdicts.
/// </summary>
public static class Tones
{
    // The job types. Decided once, the same on every screen: a leisure job that read as a medical
    // one the moment you opened it is a trap.

    /// <summary>Executive, leisure, medical, sports: one colour and one icon per job type.</summary>
    public static Chip JobType(TripType type) => type switch
    {
        TripType.Executive => new Chip("Executive", "Executive", "IconBriefcaseOutline"),
        TripType.Leisure => new Chip("Leisure", "Leisure", "IconPalmTree"),
        TripType.Medical => new Chip("Medical", "Medical", "IconStethoscope"),
        TripType.Sports => new Chip("Sports", "Sports", "IconStadiumVariant"),
        _ => new Chip(type.ToString(), "Muted", ""),
    };

    /// <summary>How a tender is sold: what kind of job it is, at a glance.</summary>
    public static Chip TenderKind(TenderKind kind) => kind switch
    {
        BelveRo.Core.Domain.TenderKind.TeamCharter => new Chip("Team charter", "Sports", "IconTshirtCrew"),
        BelveRo.Core.Domain.TenderKind.Roadshow => new Chip("Roadshow", "Info", "IconPresentation",
            "A firm's team through the financial centres: its meetings are fixed"),
        _ => new Chip("Event group", "Event", "IconTicketConfirmation"),
    };

    /// <summary>
    /// How close a clock is: red under an hour, amber under six. The bar every screen shares -- the
    /// briefing's settlement ultimatum, a tender's window, a future trip's notice -- so "how urgent"
    /// always means "how close".
    /// </summary>
    public static string Urgency(TimeSpan left) => left.TotalHours < 1 ? "Urgent" : left.TotalHours < 6 ? "Soon" : "Later";

    /// <summary>A time-left deadline's chip: its words, coloured by how close its moment is. One helper for
    /// every chip that counts down, so a clock reads the same colour wherever it appears.</summary>
    public static Chip TimeLeft(string text, TimeSpan left) => new(text, Urgency(left), "IconClockOutline");

    /// <summary>
    /// A rating code as its tone: SEP, SET and ME keep their own; a "type …" rating and anything
    /// else read as Type.
    /// </summary>
    public static string Rating(string code) => code.Trim() is var t && !t.StartsWith("type ", StringComparison.OrdinalIgnoreCase)
        && t is "SEP" or "SET" or "ME" ? t : "Type";

    /// <summary>
    /// A flight's verdict as a tone: Good when it is made, Warn when it carries a ripple, Bad when
    /// the flight is lost, Muted when it already happened. The board, the loadboard
    /// and the booking sheet all paint an outcome with it, so the one verdict reads alike on each.
    /// </summary>
    public static string Outcome(TripOutcome outcome) => outcome switch
    {
        TripOutcome.Delivered => "Good",
        TripOutcome.DeliveredLate or TripOutcome.Diverted or TripOutcome.Alternate => "Warn",
        TripOutcome.None or TripOutcome.Delivered => "Muted",   // it already happened
        _ => "Bad",
    };

    /// <summary>
    /// A flight's motive: its tint and the icon its chip wears on every screen that shows one.
    /// </summary>
    public static (string Tint, string Icon) Motive(DossierKind kind) => kind switch
    {
        DossierKind.Return          => ("Return",     "IconHome"),
        DossierKind.Business        => ("Executive",  "IconBriefcaseOutline"),
        DossierKind.Leisure         => ("Leisure",    "IconPalmTree"),
        DossierKind.Sports          => ("Sports",     "IconStadiumVariant"),
        DossierKind.Event           => ("Event",      "IconTicketConfirmation"),
        DossierKind.Medical         => ("Medical",    "IconStethoscope"),
        DossierKind.Place           => ("Info",       "IconMapMarker"),
        DossierKind.Timing          => ("Muted",      "IconClockOutline"),
        DossierKind.Premium         => ("Premium",    "IconStar"),
        DossierKind.Weather         => ("Weather",    "IconWeatherCloudy"),
        DossierKind.Home            => ("Return",     "IconRefresh"),
        DossierKind.Direct          => ("Direct",     "IconAccountTie"),
        DossierKind.Aircraft        => ("Muted",      "IconAirplane"),
        DossierKind.Request         => ("Accent",     "IconInformationOutline"),
        DossierKind.Reposition      => ("Reposition", "IconMapMarkerPath"),
        DossierKind.Ferry           => ("Ferry",      "IconMapMarkerPath"),
        DossierKind.Memory          => ("Accent",     "IconHandHeart"),
        _                           => ("Muted",      ""),
    };

    /// <summary>The chip a flight's motive paints: its word, its tint, its icon. One for every screen
    /// that shows the motive, so the word lights the same colour wherever it appears.</summary>
    public static Chip MotiveChip(TripMotive m)
    {
        // The kind supplies the tint and a fallback icon. An unlisted kind gives Muted with an
        // empty icon, although a recognised tag still supplies its own icon below.
        var (tint, icon) = Motive(m.Kind);
        // The chip's text is the tag itself, not the kind's name. TagIcon wins whenever it knows
        // the tag, and null falls through to the kind's icon. For example, tag "Surgery" with kind
        // Medical gives tint Medical and IconDoctor. An unlisted tag such as "Clinic run" with
        // kind Medical keeps IconStethoscope. Because the tag match is exact and case-sensitive,
        // "surgery" in lower case also falls back to the kind's icon.
        return new Chip(m.Tag, tint, TagIcon(m.Tag) ?? icon);
    }

    /// <summary>A distinctive icon for each kind of booking: a flight's tag names it, and its chip wears
    /// that rather than the motive's generic one, so you can tell an away game from a business meeting
    /// on sight. Null for any other tag, which wears its motive's icon.</summary>
    public static string? TagIcon(string tag) => tag switch
    {
        "Away game" or "Game day" => "IconStadiumVariant",
        "Board meeting"           => "IconPresentation",
        "Business meeting"        => "IconHandshake",
        "Company event"           => "IconCalendarStar",
        "Medical appointment"     => "IconStethoscope",
        "Medical travel"          => "IconHospitalBuilding",
        "Surgery"                 => "IconDoctor",
        "Deal talks"              => "IconGavel",
        "Investor day"            => "IconChartLine",
        "Trade show"              => "IconStore",
        "Club weekend"            => "IconGlassFlute",
        "Team travel"             => "IconTshirtCrew",
        "Conference"              => "IconMicrophoneVariant",
        "Earnings season"         => "IconChartLine",
        "Quarter-end"             => "IconChartBar",
        "Location shoot"          => "IconMovieOpen",
        "Performance"             => "IconDramaMasks",
        "Academic visit"          => "IconSchool",
        "Campus visit"            => "IconSchool",
        "Celebrating"             => "IconGlassFlute",
        "Going home"              => "IconHome",
        "Follow-up"               => "IconMedicalBag",
        "Guest lecture"           => "IconHumanMaleBoard",
        "Circuit season"          => "IconMicrophoneVariant",
        "Roadshow"                => "IconMapMarkerPath",
        "Diplomatic visit"        => "IconFlagVariant",
        "Philanthropy"            => "IconHandHeart",
        "On tour"                 => "IconMusic",
        "Sporting trip"           => "IconTrophy",
        "Hosting"                 => "IconStar",
        "Head office"             => "IconOfficeBuilding",
        "Season at home"          => "IconHome",
        "Policy meetings"         => "IconBank",
        "Summit week"             => "IconEarth",
        "Research visit"          => "IconFlask",
        "Leisure"                 => "IconPalmTree",
        "Gala"                    => "IconGlassFlute",
        "Crew change"             => "IconAccountSwitch",
        "Group to event"          => "IconTicketConfirmation",
        "Travel to event"         => "IconTicketConfirmation",
        "Group tour"              => "IconAccountGroup",
        "Positioning"             => "IconAirplane",
        "On set"                  => "IconMovieOpen",
        "Storm ferry"             => "IconWeatherLightning",
        "Stranded traveller"      => "IconAirplaneClock",
        _                         => null,
    };

    /// <summary>A positive charge reads as income, a negative one as a cost.</summary>
    public static string Money(decimal amount) => amount > 0 ? "Good" : amount < 0 ? "Bad" : "Muted";

    /// <summary>
    /// An interest tag as a chip: its label, tinted by the kind of pastime it is, and its own icon;
    /// any other tag reads muted.
    /// </summary>
    public static Chip Interest(string key)
    {
        // Keys are matched exactly and case-sensitively. Several keys share a tone while keeping
        // distinct icons: tech-speaker and aviation read as Tech, car-collector as Motorsport,
        // culture-lover as Art, fashion as Film, and equestrian as Sports. Many pastimes fold into
        // Leisure. Any other key, including one in different case, gives Muted with an empty icon.
        var (tone, icon) = key switch
        {
            "motorsport"     => ("Motorsport", "IconFlagCheckered"),
            "tennis"         => ("Tennis", "IconTennis"),
            "golf"           => ("Golf", "IconGolf"),
            "film"           => ("Film", "IconMovieOpen"),
            "music"          => ("Music", "IconMusic"),
            "art"            => ("Art", "IconPalette"),
            "tech"           => ("Tech", "IconLaptop"),
            "tech-speaker"   => ("Tech", "IconMicrophoneVariant"),
            "global-affairs" => ("Affairs", "IconEarth"),
            "skier"          => ("Leisure", "IconSnowPeak"),
            "sun-seeker"     => ("Leisure", "IconSun"),
            "sailor"         => ("Leisure", "IconSailboat"),
            "wine-lover"     => ("Leisure", "IconGlassFlute"),
            "spa-goer"       => ("Leisure", "IconHandHeart"),
            "mountain-lover" => ("Leisure", "IconMountain"),
            "culture-lover"  => ("Art", "IconDramaMasks"),
            "safari-goer"    => ("Leisure", "IconBinoculars"),
            "foodie"         => ("Leisure", "IconSilverware"),
            "casino-goer"    => ("Leisure", "IconDice"),
            "car-collector"  => ("Motorsport", "IconCarSports"),
            "aviation"       => ("Tech", "IconAirplane"),
            "equestrian"     => ("Sports", "IconHorseshoe"),
            "yachting"       => ("Leisure", "IconAnchor"),
            "fashion"        => ("Film", "IconHanger"),
            _                => ("Muted", ""),
        };
        // The label comes from ClientInterests rather than from this switch. An unlisted key
        // therefore still gets whatever label that lookup returns, only without tint or icon.
        return new Chip(ClientInterests.Label(key), tone, icon);
    }

    /// <summary>A client group as a chip, reading what its name means: Corporate is an executive one,
    /// a VIP a premium one, Sports a sporting one, Medical a medical one.</summary>
    public static Chip ClientGroup(ClientGroup group) => group switch
    {
        BelveRo.Core.Domain.ClientGroup.Corporate => new Chip("Corporate", "Executive", "IconBriefcaseOutline"),
        BelveRo.Core.Domain.ClientGroup.Vip => new Chip("VIP", "Premium", "IconStar"),
        BelveRo.Core.Domain.ClientGroup.Sports => new Chip("Sports", "Sports", "IconStadiumVariant"),
        BelveRo.Core.Domain.ClientGroup.Medical => new Chip("Medical", "Medical", "IconStethoscope"),
        _ => new Chip(group.ToString(), "Muted", ""),
    };

    /// <summary>A client's banding tier as a chip: "S-tier" through "E-tier", tinted by rank, with a star
    /// on the top two.</summary>
    public static Chip Tier(string tier)
    {
        // The match is exact and case-sensitive, so "s" or "S+" reads Muted. The ranks reuse tone
        // names from other meanings: B shares Soon and E shares Later with the urgency bar, C
        // shares Executive and D shares Return with motives and job types. A B-tier chip is
        // therefore painted like a clock under six hours.
        string tone = tier switch
        {
            "S" => "Premium",
            "A" => "Event",
            "B" => "Soon",
            "C" => "Executive",
            "D" => "Return",
            "E" => "Later",
            _ => "Muted",
        };
        // The label is built from whatever was passed. An unknown "X" still shows "X-tier", Muted,
        // with the calendar icon. Only S and A wear the star; every other value, listed or not,
        // gets IconCalendar.
        return new(tier + "-tier", tone, tier is "S" or "A" ? "IconStar" : "IconCalendar");
    }
}

/// <summary>
/// One airport as the city's list shows it: the code, its name, its share, and where that figure
/// came from. Built in a view and read-only, so a record compares by value.
/// </summary>
public sealed record CityAirportRow(string Icao, string Name, string Share, string Source, string SourceTip, string Tone);
