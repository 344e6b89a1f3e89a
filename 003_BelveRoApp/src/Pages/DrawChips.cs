/*
 * Builds DrawChipView values from DrawChip data and turns each chip's click target into a text
 * link: a firm, a region section, an events list, a client list, one event, a region or a bare
 * airport code. EventsView and ClientsView write the list links, and ReadEventsView and
 * ReadClientsView parse them back, dropping bad entries and rejecting links left empty. Follow
 * hands a link to AppLinks.Current to resolve and open. A chip whose link is null stays plain.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using BelveRo.App.Controls;
using BelveRo.Core.Airports;
using BelveRo.Core.Clients;

namespace BelveRo.App.Pages;

/// <summary>Turns a field's draw chips into views, and their links to and from text.</summary>
public static class DrawChips
{
    public const string EventsPrefix = "events:";
    public const char NameSeparator = '\u001F';
    public const string ClientsPrefix = "clients:";
    public const string EventPrefix = "event:";
    public const string RegionPrefix = "region:";
    public const char SectionMark = '#';
    public const string FirmPrefix = "firm:";

    /// <summary>
    /// Interest chips take the icon of their interest's tone, keyed through
    /// ClientInterests.EventKey, with a null interest read as an empty string. They fall back to
    /// the calendar star when that icon is empty.
    /// </summary>
    public static string Icon(string kind, string? interest)
    {
        if (kind != "Interest")
            return Icon(kind);

        var icon = global::BelveRo.App.Pages.Tones.Interest(ClientInterests.EventKey(interest ?? "")).Icon;
        return icon is { Length: > 0 } ? icon : "IconCalendarStar";
    }

    public static string Icon(string kind) => kind switch
    {
        "University" => "IconSchool",
        "Government" => "IconFlagVariant",
        "Finance" => "IconBank",
        "Research" => "IconFlask",
        "Convention" => "IconPresentation",
        "Studio" => "IconMovieOpen",
        "Firm" => "IconOfficeBuilding",
        "Hospital" => "IconHospitalBuilding",
        "Arts" => "IconDramaMasks",
        "Club" => "IconTrophy",
        "Resort" => "IconPalmTree",
        "SecondHome" => "IconHome",
        "Team" or "Fans" or "Venue" => "IconStadiumVariant",
        "Event" => "IconCalendarStar",
        "Holiday" => "IconCalendar",
        _ => "IconMapMarker",
    };

    /// <summary>
    /// Out of season wins over everything else. An interest chip with a section is always Leisure,
    /// and any other chip takes the tone DrawKinds.Feeds gives.
    /// </summary>
    public static string Tone(DrawChip c)
    {
        if (c.OutOfSeason)
            return "Muted";

        return c.Kind == "Interest" && c.Section is not null
            ? "Leisure"
            : DrawKinds.Feeds(c.Kind, c.Interest);
    }

    /// <summary>
    /// For example, fields KBOS and KJFK with names A and B give "events:KBOS,KJFK|A", then
    /// NameSeparator, then "B". A name that contains NameSeparator would be read back as two names.
    /// </summary>
    public static string EventsView(IEnumerable<string> fields, IEnumerable<string> names) =>
        EventsPrefix + string.Join(',', fields) + "|" + string.Join(NameSeparator, names);

    public static (IReadOnlyList<string> Fields, IReadOnlyList<string> Names)? ReadEventsView(string view)
    {
        // The split stops at the first bar, so names may contain bars. A view with no bar fails
        // the two-part pattern and yields null.
        if (!view.StartsWith(EventsPrefix, StringComparison.Ordinal)
            || view[EventsPrefix.Length..].Split('|', 2) is not [var fieldPart, var namePart])
            return null;

        // Entries that are not airport codes are dropped. If no fields or no names remain, the
        // whole view is rejected.
        var fields = fieldPart.Split(',', StringSplitOptions.RemoveEmptyEntries).Where(IsField).ToList();
        var names = namePart.Split(NameSeparator, StringSplitOptions.RemoveEmptyEntries).ToList();
        if (fields.Count == 0 || names.Count == 0)
            return null;

        return (fields, names);
    }

    /// <summary>Where a click on the chip goes, or null for a plain chip.</summary>
    public static string? Goes(DrawChip c, string? regionId, string? onAirport = null, string? place = null)
    {
        // Firm chips link only to their firm and never fall through to the airport or region
        // cases, even when FirmId is null.
        if (c.Kind == "Firm")
            return c.FirmId is { } firm ? FirmPrefix + firm : null;

        // A section interest with no events opens its region at that section, so region R and
        // section S give "region:R#S". Without a region id the chip is plain.
        if (c.Kind == "Interest" && c.Section is { Length: > 0 } section && c.Events is not { Count: > 0 })
            return string.IsNullOrEmpty(regionId) ? null : $"{RegionPrefix}{regionId}{SectionMark}{section}";

        // Other interest and fan chips link to an events list of at most 20 fields or stay plain.
        // They never reach the client or airport cases below.
        if (c.Kind is "Interest" or "Fans")
        {
            return c is { Events.Count: > 0, Fields.Count: > 0 }
                ? EventsView(c.Fields.Take(20), c.Events)
                : null;
        }

        // A client list takes priority over any airport link. Second-home chips label the list by
        // place when one is given.
        if (c.Clients is { Count: > 0 } clients)
        {
            return ClientsView(clients, c.Kind == "SecondHome"
                ? string.IsNullOrEmpty(place) ? "Keep a second home there" : "Second home in " + place
                : "Tied to " + c.Text);
        }

        if (c.Kind == "SecondHome")
            return null;

        // An event links as "event:CODE|text" only when its code passes IsField.
        if (c.Kind == "Event")
            return IsField(c.Icao) ? EventPrefix + c.Icao + "|" + c.Text : null;

        // A chip with no airport, or one pointing at the airport already on show (ignoring case),
        // falls back to the region link.
        if (c.Icao.Length == 0 || string.Equals(c.Icao, onAirport, StringComparison.OrdinalIgnoreCase))
            return RegionGoes(regionId, onAirport);

        return c.Icao;
    }

    /// <summary>The region's link, or null where it would only lead back to the airport on show.</summary>
    public static string? RegionGoes(string? regionId, string? onAirport = null)
    {
        if (string.IsNullOrEmpty(regionId))
            return null;

        // The link is dropped only when AppLinks resolves the region to the airport page for this
        // same airport. With no AppLinks.Current, the region link is kept.
        if (!string.IsNullOrEmpty(onAirport)
            && AppLinks.Current?.RegionTarget(regionId) is { } target
            && target.Page == typeof(AirportPageViewModel)
            && string.Equals(target.View, onAirport, StringComparison.OrdinalIgnoreCase))
            return null;

        return RegionPrefix + regionId;
    }

    /// <summary>A three- or four-character airport code with at least one letter.</summary>
    public static bool IsField(string? code) =>
        code is { Length: 3 or 4 }
        && code.All(char.IsAsciiLetterOrDigit)
        && code.Any(char.IsAsciiLetter);

    public static DrawChipView View(DrawChip c, string? regionId, string? onAirport = null, string? place = null,
        double postDays = 0)
    {
        // Only Event and Fans chips and section-less interest chips carry the posting note. Every
        // other chip gets an empty note.
        bool eventLike = c.Kind is "Event" or "Fans" || c.Kind == "Interest" && c.Section is null;
        return new DrawChipView(
            c.Kind,
            DrawKinds.Word(c.Kind, c.Interest),
            Icon(c.Kind, c.Interest),
            Tone(c),
            c.Text,
            c.Detail,
            Goes(c, regionId, onAirport, place),
            c.Interest,
            (eventLike ? PostNote(postDays) : null) ?? "");
    }

    public static string? PostNote(double postDays)
    {
        // The negated test also rejects NaN, which fails every comparison.
        if (!(postDays > 0))
            return null;

        // Fractions round up, so 2.3 gives "3 days" and exactly 1 gives "1 day". The invariant
        // culture keeps the number unlocalised.
        var days = Math.Ceiling(postDays);
        return $"Event trips post {days.ToString(CultureInfo.InvariantCulture)} day{(days == 1 ? "" : "s")} before the event";
    }

    /// <summary>
    /// The label may contain bars, since reading splits at the first bar only.
    /// </summary>
    public static string ClientsView(IEnumerable<Guid> ids, string label) =>
        ClientsPrefix + string.Join(',', ids) + "|" + label;

    public static (IReadOnlyList<Guid> Ids, string Label)? ReadClientsView(string view)
    {
        if (!view.StartsWith(ClientsPrefix, StringComparison.Ordinal))
            return null;

        var rest = view[ClientsPrefix.Length..];
        int bar = rest.IndexOf('|');
        // Ids that fail to parse become Guid.Empty and are then removed along with any real empty
        // Guid. One bad id does not reject the link.
        var ids = (bar < 0 ? rest : rest[..bar])
            .Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(s => Guid.TryParse(s, out var id) ? id : Guid.Empty)
            .Where(id => id != Guid.Empty)
            .ToList();
        if (ids.Count == 0)
            return null;

        // With no bar, the label defaults to "Picked clients".
        return (ids, bar < 0 ? "Picked clients" : rest[(bar + 1)..]);
    }

    /// <summary>
    /// Lists the tone names, including the Muted and Leisure values that Tone returns directly.
    /// </summary>
    public static IReadOnlyList<string> Tones { get; } =
        ["Executive", "Medical", "Leisure", "Sports", "Event", "Muted"];

    /// <summary>
    /// One shared command for every chip click. An empty link, a missing AppLinks.Current, or a
    /// link TargetOf cannot resolve is ignored without error.
    /// </summary>
    public static IRelayCommand<string> Follow { get; } = new RelayCommand<string>(goes =>
    {
        if (string.IsNullOrEmpty(goes) || AppLinks.Current is not { } links)
            return;

        if (links.TargetOf(goes) is { } target)
            links.Go(target);
    });
}
