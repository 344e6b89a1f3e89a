/*
 * Defines the string keys for clients' interests and leisure characters, the groupings that mark
 * which keys stand for events, leisure or places, and the display wording for each key. Characters
 * turns a key into the place tags where it can be pursued. EventKey folds speakers into the tech
 * interest, and Followed merges a profile's interests with its leisure keys.
 */
using BelveRo.Core.Domain;

namespace BelveRo.Core.Clients;

/// <summary>What someone could be passionate about, and why it is worth knowing.</summary>
public static class ClientInterests
{
    /// <summary>
    /// Keys are lower-case, hyphenated strings; Label turns each one into words for the screen, and
    /// returns an unknown key unchanged.
    /// </summary>
    public const string Motorsport = "motorsport", Tennis = "tennis", Golf = "golf", Film = "film",
        Music = "music", Art = "art", Tech = "tech", TechSpeaker = "tech-speaker", GlobalAffairs = "global-affairs";
    public const string Skier = "skier", SunSeeker = "sun-seeker", Sailor = "sailor", WineLover = "wine-lover",
        SpaGoer = "spa-goer", MountainLover = "mountain-lover", CultureLover = "culture-lover", SafariGoer = "safari-goer",
        Foodie = "foodie", CasinoGoer = "casino-goer", CarCollector = "car-collector", Aviation = "aviation",
        Equestrian = "equestrian", Yachting = "yachting", Fashion = "fashion";

    /// <summary>The passions that draw people to a ticketed event somewhere.</summary>
    public static IReadOnlyList<string> All { get; } =
        new[] { Motorsport, Tennis, Golf, Film, Music, Art, Tech, TechSpeaker, GlobalAffairs };

    /// <summary>The characters that belong to leisure clients alone, offered only where leisure travel is the service.</summary>
    public static IReadOnlyList<string> Leisure { get; } = new[]
    {
        Skier, SunSeeker, Sailor, WineLover, SpaGoer, MountainLover, CultureLover, SafariGoer, Foodie, CasinoGoer,
        CarCollector, Aviation, Equestrian, Yachting, Fashion,
    };

    /// <summary>The leisure characters that have events of their own.</summary>
    public static IReadOnlyList<string> EventTraits { get; } =
        new[] { CarCollector, Aviation, Equestrian, Yachting, Fashion };

    /// <summary>
    /// Each key's place tags live in their own static array, so Characters returns the same
    /// instance on every call. Equestrian maps to the polo tag, and every unlisted key gets the
    /// shared empty NoPlaces.
    /// </summary>
    private static readonly string[] SkiPlaces = { "ski" };
    private static readonly string[] SunPlaces = { "beach", "sun" };
    private static readonly string[] SailingPlaces = { "island", "water" };
    private static readonly string[] WinePlaces = { "wine" };
    private static readonly string[] GolfPlaces = { "golf" };
    private static readonly string[] SpaPlaces = { "spa" };
    private static readonly string[] MountainPlaces = { "mountain" };
    private static readonly string[] SafariPlaces = { "safari" };
    private static readonly string[] FoodPlaces = { "food" };
    private static readonly string[] CasinoPlaces = { "casino" };
    private static readonly string[] PoloPlaces = { "polo" };
    private static readonly string[] NoPlaces = Array.Empty<string>();

    /// <summary>The kinds of place where a pleasure is on offer.</summary>
    public static IReadOnlyList<string> Characters(string key) => key switch
    {
        Skier => SkiPlaces,
        SunSeeker => SunPlaces,
        Sailor => SailingPlaces,
        WineLover => WinePlaces,
        Golf => GolfPlaces,
        SpaGoer => SpaPlaces,
        MountainLover => MountainPlaces,
        SafariGoer => SafariPlaces,
        Foodie => FoodPlaces,
        CasinoGoer => CasinoPlaces,
        Equestrian => PoloPlaces,
        _ => NoPlaces,
    };

    /// <summary>The interests that are tied to places.</summary>
    public static IReadOnlyList<string> PlaceInterests { get; } = new[]
    {
        Skier, SunSeeker, Sailor, WineLover, Golf, SpaGoer, MountainLover, CultureLover, SafariGoer, Foodie, CasinoGoer, Equestrian,
    };

    /// <summary>The word they would use. Their key is what the world calls them by, and is not what goes on a screen.</summary>
    public static string Label(string key) => key switch
    {
        Motorsport => "Motorsport lover", Tennis => "Tennis fan", Golf => "Golfer", Film => "Film buff",
        Music => "Music lover", Art => "Art collector", Tech => "Tech enthusiast", TechSpeaker => "Speaks at tech conferences",
        GlobalAffairs => "Follows global affairs",
        Skier => "Skier", SunSeeker => "Sun seeker", Sailor => "Sailor", WineLover => "Wine lover", SpaGoer => "Spa-goer",
        MountainLover => "Mountain lover", CultureLover => "Culture lover", SafariGoer => "Safari-goer", Foodie => "Foodie",
        CasinoGoer => "Casino-goer", CarCollector => "Car collector", Aviation => "Aviation enthusiast",
        Equestrian => "Equestrian", Yachting => "Yachting set", Fashion => "Fashion follower",
        _ => key,
    };

    /// <summary>A speaker is a tech person first.</summary>
    public static string EventKey(string key) => key == TechSpeaker ? Tech : key;

    /// <summary>
    /// Everything a person is known to follow: their interests, and their leisure keys when leisure is on.
    /// </summary>
    public static IReadOnlyList<string> Followed(ClientProfile p, bool leisureOn)
    {
        // With leisure off or no leisure keys, this returns the profile's own Interests list as it
        // is, not a copy.
        if (!leisureOn || p.LeisureKeys.Count == 0) return p.Interests;
        // Otherwise interests come first, followed by each leisure key not already among them:
        // interests [golf] with leisure keys [golf, skier] give [golf, skier].
        var all = new List<string>(p.Interests);
        all.AddRange(p.LeisureKeys.Where(i => !p.Interests.Contains(i)));
        return all;
    }
}
