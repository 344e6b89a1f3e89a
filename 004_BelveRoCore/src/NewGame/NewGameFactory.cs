/*
 * Creates new companies and checks their names, with no I/O or clock reads. Create builds a
 * sandbox start: a company at the fixed home base with its pilot there, one starter aircraft of the catalog type found
 * by name, and a ledger entry holding the starting cash. CreateCareer builds a non-sandbox company
 * with a checked name, base, optional airline code and optional telephony callsign. CompanyName is
 * the shared name gate. It normalises the name, refuses invisible or control characters, and
 * counts length both in visible text elements and in UTF-16 units.
 */
using System.Globalization;
using System.Text;
using BelveRo.Core.Domain;
using BelveRo.Core.Dispatch;

namespace BelveRo.Core.NewGame;

/// <summary>What the force-new-game dialog requests.</summary>
public sealed record NewGameSettings(string CompanyName, decimal StartingCash, string Registration);

/// <summary>The starter company, its first aircraft, and the capital that funded it.</summary>
public sealed record NewGameState(Company Company, Aircraft Aircraft, LedgerEntry OpeningBalance);

/// <summary>Builds a fresh sandbox company against the seeded aircraft catalog. Pure: no I/O,
/// no clock reads, no database access. Timestamps come in; entities and their navigation
/// properties come out, ready to add to a DbContext.</summary>
public static class NewGameFactory
{
    /// <summary>The starter home base.</summary>
    public const string HomeBaseIcao = "KVNY";

    /// <summary>The one aircraft a new company can afford without financing.</summary>
    public const string StarterAircraftName = "Cessna Citation Longitude";

    /// <summary>Company names are text, not code points: the two-character floor counts the letters
    /// a player sees ("CJ", "我們"), not what the string is made of.</summary>
    public const int MinNameLength = 2;
    /// <summary>
    /// The upper bound in text elements, not chars; MaxNameUnits is the separate UTF-16 cap.
    /// </summary>
    public const int MaxNameLength = 60;

    /// <summary>The UTF-16 budget beside the letter cap: letters can be written many units long
    /// (combining marks, emoji sequences), so a name under the letter cap is capped on units too.</summary>
    public const int MaxNameUnits = 100;

    /// <summary>
    /// Validation runs first, in order: UTC time, name, registration, cash, then the catalog
    /// lookup. The first failing check throws, and no entities are built until all pass.
    /// </summary>
    public static NewGameState Create(NewGameSettings settings, IReadOnlyCollection<AircraftType> types, DateTime nowUtc)
    {
        if (nowUtc.Kind != DateTimeKind.Utc)
            throw new ArgumentException("Time must be UTC.", nameof(nowUtc));

        // Here the name is only trimmed; it does not go through CompanyName's character and length
        // checks.
        var name = settings.CompanyName.Trim();
        if (name.Length == 0)
            throw new ArgumentException("Company name is required.", nameof(settings));

        // Registrations are stored trimmed and upper-cased, so " n123ab " becomes "N123AB".
        var registration = settings.Registration.Trim().ToUpperInvariant();
        if (registration.Length == 0)
            throw new ArgumentException("Registration is required.", nameof(settings));

        if (settings.StartingCash <= 0m)
            throw new ArgumentException("Starting cash must be positive.", nameof(settings));

        // SingleOrDefault also throws if the catalog holds two types with this name, so the
        // starter type must appear exactly once.
        var type = types.SingleOrDefault(t => t.JetCardName == StarterAircraftName)
            ?? throw new InvalidOperationException(
                $"Aircraft type \"{StarterAircraftName}\" is missing from the seed data.");

        var company = new Company
        {
            Name = name,
            HomeBaseIcao = HomeBaseIcao,
            IsSandbox = true,
            PilotLocationIcao = HomeBaseIcao,
        };

        // The aircraft sits at the home base, built this year in full condition, and every maintenance clock starts
        // at nowUtc. It and the ledger entry read company.Id from the freshly built company.
        var aircraft = new Aircraft
        {
            CompanyId = company.Id,
            AircraftTypeId = type.Id,
            Registration = registration,
            LocationIcao = HomeBaseIcao,
            YearBuilt = nowUtc.Year,
            ConditionPercent = 100,
            WearCheckedUtc = nowUtc,
            LastMinorUtc = nowUtc,
            LastMajorUtc = nowUtc,
            LastEngineUtc = nowUtc,
        };

        // Starting capital is recorded as a ledger entry rather than a balance field, dated at the
        // same nowUtc.
        var opening = new LedgerEntry
        {
            CompanyId = company.Id,
            OccurredUtc = nowUtc,
            Category = LedgerCategory.StartingCapital,
            Amount = settings.StartingCash,
            Description = "Starting capital",
        };

        return new NewGameState(company, aircraft, opening);
    }

    /// <summary>A career company, as opposed to the sandbox starter: not a sandbox, its pilot already
    /// standing at the home base. <paramref name="airlineCode"/> is the optional three-letter ICAO airline
    /// designator; left empty, none is stored. <paramref name="telephonyCallsign"/> is the optional voice
    /// name controllers read; left empty, none is stored either.</summary>
    public static Company CreateCareer(string companyName, string homeBaseIcao, string? airlineCode = null, string? telephonyCallsign = null)
    {
        // Any name failure throws before the base or codes are looked at.
        var name = CompanyName(companyName);

        // The base is only trimmed, upper-cased and checked for emptiness, so "kvny" becomes
        // "KVNY"; its form is not checked.
        var baseIcao = homeBaseIcao.Trim().ToUpperInvariant();
        if (baseIcao.Length == 0)
            throw new ArgumentException("A home base is required.", nameof(homeBaseIcao));

        var code = FlightNumbers.Normalize(airlineCode);
        if (code.Length > 0 && !FlightNumbers.IsValidAirlineCode(code))
            throw new ArgumentException("The company code is three letters, like an ICAO airline code (e.g. EJA).", nameof(airlineCode));

        var voice = FlightNumbers.NormalizeTelephony(telephonyCallsign);
        if (voice.Length > 0 && !FlightNumbers.IsValidTelephony(voice))
            throw new ArgumentException("The telephony callsign is 2 to 20 letters, with spaces or hyphens between words (e.g. EXECJET).", nameof(telephonyCallsign));

        // The pilot starts at the home base. An empty code or callsign is stored as null rather
        // than as an empty string.
        return new Company
        {
            Name = name,
            HomeBaseIcao = baseIcao,
            IsSandbox = false,
            PilotLocationIcao = baseIcao,
            AirlineCode = code.Length == 0 ? null : code,
            TelephonyCallsign = voice.Length == 0 ? null : voice,
        };
    }

    /// <summary>A new company's name: NFC-normalised and trimmed, then checked. Line and paragraph
    /// separators, control and private-use characters are refused outright; a format character is refused
    /// unless it is a zero-width joiner between two emoji. The length is 2 to 60 text elements, what the
    /// player sees, and at most <see cref="MaxNameUnits"/> UTF-16 units. A name over the budget is refused,
    /// never cut. Throws; returns the canonical name.</summary>
    public static string CompanyName(string? companyName)
    {
        string name;
        // String.Normalize throws ArgumentException on invalid UTF-16 such as a lone surrogate; it
        // is rethrown with a player-facing message. A null name becomes empty and fails the next
        // check.
        try { name = (companyName ?? "").Normalize(NormalizationForm.FormC).Trim(); }
        catch (ArgumentException) { throw new ArgumentException("The company name holds a character that isn't text.", nameof(companyName)); }

        if (name.Length == 0)
            throw new ArgumentException("Company name is required.", nameof(companyName));

        // Separators, control and private-use characters are never a name a player meant; format
        // characters (a stray byte-order or right-to-left mark) go too, except the joiner braiding emoji.
        var runes = name.EnumerateRunes().ToArray();
        // Runes rather than chars, so characters outside the Basic Multilingual Plane are
        // categorised whole.
        for (var i = 0; i < runes.Length; i++)
        {
            var category = Rune.GetUnicodeCategory(runes[i]);
            // A zero-width joiner (U+200D) passes only with neighbours on both sides: before it an
            // OtherSymbol, a skin-tone modifier or U+FE0F, after it an OtherSymbol. A joiner at
            // either end of the trimmed name, or any other format character, is refused.
            if (category is UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator
                || category is UnicodeCategory.Control or UnicodeCategory.PrivateUse
                || category == UnicodeCategory.Format && !JoinsEmoji(runes, i))
                throw new ArgumentException("The company name can't hold control or invisible characters.", nameof(companyName));
        }

        // Two to sixty of what the player SEES: text elements, so an emoji family counts as one.
        var length = new StringInfo(name).LengthInTextElements;
        // "CJ" is 2 text elements and passes; "A" fails. An emoji family built with joiners counts
        // as one element but many units, so a name within 60 elements can still fail the 100-unit
        // check below, which runs second.
        if (length is < MinNameLength or > MaxNameLength)
            throw new ArgumentException($"The company name is {MinNameLength} to {MaxNameLength} characters.", nameof(companyName));

        // A letter can be written many units long, so a name under the letter cap is still capped on units.
        if (name.Length > MaxNameUnits)
            throw new ArgumentException("The company name is too long: emoji and accented letters take more room than plain ones.", nameof(companyName));

        // The returned name is the normalised, trimmed form, which is the form callers store.
        return name;
    }

    // The joiner braids emoji: the emoji in front of it could end one, the one behind it could begin one.
    private static bool JoinsEmoji(Rune[] runes, int i)
        => runes[i].Value == 0x200D && i > 0 && i < runes.Length - 1
            && IsEmojiEnd(runes[i - 1]) && IsEmoji(runes[i + 1]);

    // A symbol the font draws as an emoji.
    private static bool IsEmoji(Rune r) => Rune.GetUnicodeCategory(r) == UnicodeCategory.OtherSymbol;

    // What an emoji ends on: itself, a skin-tone modifier, or the emoji variation selector.
    private static bool IsEmojiEnd(Rune r) => IsEmoji(r) || r.Value is >= 0x1F3FB and <= 0x1F3FF or 0xFE0F;
}
