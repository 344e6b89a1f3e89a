/*
 * Gives each company a look, either the one it chose or one derived from its code, and checks a
 * chosen look before it is kept. Of reads a company's stored look and, if any of the four main
 * parts is missing, falls back to Default. Default derives every part from one number computed
 * from the code. Problem checks in a fixed order and returns the first failure, so the format of
 * the colours is proven before Contrast parses them. The fixed lists of marks, fonts and colour
 * pairs at the end are the only values the checks accept or the defaults pick from.
 */
using System.Text.RegularExpressions;
using BelveRo.Core.Domain;

namespace BelveRo.Core.Companies;

/// <summary>
/// Which mark a company has, turned into strokes a client draws itself.
///
/// Strokes are paths on a 24 by 24 grid, "d"s in SVG path syntax.
///
/// The codes, the shapes and the fonts are contract; the two
/// colours are tested against each other before a mark is written.
/// </summary>
public static partial class CompanyLooks
{
    /// <summary>How often a company may change its own look.</summary>
    public const int ChangesPerDay = 10;

    /// <summary>
    /// 2 * 1024 * 1024 is 2,097,152 bytes.
    /// </summary>
    public const int MaxImageBytes = 2 * 1024 * 1024;

    public const int MaxImageSide = 4096;

    public const int MaxHeavyImageSide = 2048;
    public const int ImageSide = 256;

    /// <summary>Removing one starts this many days off again.</summary>
    public const int TakedownBlockDays = 30;

    /// <summary>
    /// A ratio as returned by Contrast, so 3.0 means 3:1; the message in Problem names the same
    /// figure and has to change with it.
    /// </summary>
    public const double MinContrast = 3.0;

    /// <summary>
    /// Where the server sends a client for a company's picture. The
    /// version moves the link when the picture does.
    /// </summary>
    public static string ImagePath(string code, string hash) =>
        "api/v1/companies/" + Uri.EscapeDataString(code) + "/logo?v=" + hash;

    /// <summary>A company's own: the same picture under a link of its own.</summary>
    public static string OwnImagePath(string hash) =>
        "api/v1/companies/mine/logo?v=" + hash;

    /// <summary>
    /// A colour as the client is to paint it.
    /// </summary>
    [GeneratedRegex("^#[0-9A-Fa-f]{6}$")]
    private static partial Regex HexColour();

    /// <summary>
    /// The initials: one to three capital letters, as the client shows them.
    /// </summary>
    [GeneratedRegex("^[A-Z]{1,3}$")]
    private static partial Regex Letters();

    /// <summary>What one company shows: its own, or the default one derived from its code.</summary>
    public static CompanyLook Of(Company c)
    {
        // All four or none: a look with a part missing is no look.
        CompanyLook look = c.LogoMark is { } mark && c.LogoInitials is { } initials &&
            c.LookPrimary is { } primary && c.LookSecondary is { } secondary
            ? new(mark, initials, primary, secondary, c.LogoFont ?? Fonts[0], null)
            : Default(c.AirlineCode, c.Name, c.Id);

        // "v" is the client's cache key: the picture's own hash. A company
        // without a picture is sent no image at all, and the mark stays.
        return look with
        {
            Image = c.LogoImageHash is { Length: > 0 } hash && c.AirlineCode is { Length: > 0 } code
                ? ImagePath(code, hash) : null,
        };
    }

    /// <summary>A company that has chosen no look: mark, colours and the rest derived, not stored.</summary>
    public static CompanyLook Default(string code, string name, Guid id)
    {
        // Pseudo-random from the code, stable once chosen.
        uint r = code is { Length: > 0 }
            ? (uint)code.Aggregate(17, static (h, ch) => h * 31 + ch)
            : (uint)BitConverter.ToInt32(id.ToByteArray(), 0);

        // The hash is worked in int and is allowed to wrap, then cast to uint, so the remainder is
        // never negative and always a valid index. A company without a code gets its number from
        // the first four bytes of its id. The ground becomes Primary and the ink becomes
        // Secondary.
        var (ground, ink) = Grounds[(int)(r % (uint)Grounds.Length)];
        string initials = InitialsOf(name);
        // A name that yields barred initials falls back to at most the first three characters of
        // the code, upper-cased, or to "C" when there is no code.
        if (Problem(initials) is not null)
            initials = code is { Length: > 0 } ? code.ToUpperInvariant()[..Math.Min(3, code.Length)] : "C";

        // Dividing r by 7 and by 97 before taking the remainder picks the mark and the font from
        // other parts of the same number than the colour pair, so the three choices vary apart.
        return new(
            Marks[(int)(r / 7u % (uint)Marks.Count)].Mark,
            initials,
            ground,
            ink,
            Fonts[(int)(r / 97u % (uint)Fonts.Count)],
            null);
    }

    /// <summary>The first letters of the words in the name, upper-cased, to three and no more.</summary>
    public static string InitialsOf(string name)
    {
        // Words are split on space, '&', '-' and '.', and words that do not start with a letter
        // are skipped before three are taken. For example, "Blue Sky Charter & Co" gives "BSC",
        // and "3 Rivers Air" gives "RA".
        string initials = string.Concat(name.Split([' ', '&', '-', '.'], StringSplitOptions.RemoveEmptyEntries)
            .Where(w => char.IsLetter(w[0])).Take(3).Select(w => char.ToUpperInvariant(w[0])))
            .Normalize();

        // Only plain A to Z survives, so a name whose first letters are accented or non-Latin,
        // such as "Élan", or a name with no letters at all, ends up as "C".
        return initials is
        {
            Length: > 0
        } ? initials.All(static ch => ch is >= 'A' and <= 'Z') ? initials : "C" : "C";
    }

    /// <summary>Null when the look is one the client can draw legibly.</summary>
    public static string? Problem(CompanyLook look)
    {
        // Checks return at the first failure, so a caller sees only one message even when several
        // parts are wrong.
        if (!Marks.Any(m => m.Mark == look.Mark))
            return "Pick one of the marks.";
        if (Problem(look.Initials) is { } pic)
            return pic;
        // This must run before Contrast, which parses the text after '#' as hex and would throw on
        // anything else.
        if (!HexColour().IsMatch(look.Primary) || !HexColour().IsMatch(look.Secondary))
            return "Colours are written #RRGGBB.";
        if (Contrast(look.Primary, look.Secondary) < MinContrast)
            return "The mark and its ground need more contrast (3:1): pick a lighter or a darker one.";
        // The comparison is exact, so a font name spelt with different case is refused.
        if (!Fonts.Contains(look.Font))
            return "Pick one of the fonts.";
        return null;
    }

    /// <summary>
    /// Shared by Default and by the whole-look check, so a derived look and a chosen one keep the
    /// same rule for initials.
    /// </summary>
    private static string? Problem(string initials)
    {
        // Only capital A to Z pass, so initials must be upper-cased before this check, as
        // Normalised does, and the lookup in Barred below can use an ordinal comparison.
        if (!Letters().IsMatch(initials))
            return "Initials are one to three capital letters.";
        // They are shown as part of the company's name, so an obvious one is
        // refused outright.
        return Barred.Contains(initials) ? "Those initials can't be used." : null;
    }

    /// <summary>The WCAG contrast of two #RRGGBB colours.</summary>
    public static double Contrast(string a, string b)
    {
        static double Luminance(string hex)
        {
            // hex[1..] drops the '#', and the remaining six digits become 0xRRGGBB.
            uint v = Convert.ToUInt32(hex[1..], 16);
            return 0.2126 * Ch(v >> 16 & 0xFF) + 0.7152 * Ch(v >> 8 & 0xFF) + 0.0722 * Ch(v & 0xFF);
        }
        // Converts an 8-bit sRGB channel to linear light, with the straight segment for very dark
        // values and the power curve above it.
        static double Ch(uint v) { double x = v / 255.0; return x <= 0.03928 ? x / 12.92 : Math.Pow((x + 0.055) / 1.055, 2.4); }
        double l1 = Luminance(a), l2 = Luminance(b);
        // The 0.05 added to both sides keeps the ratio finite when the darker colour is black;
        // white on black gives 1.05 / 0.05 = 21, and two equal colours give 1.
        return (Math.Max(l1, l2) + 0.05) / (Math.Min(l1, l2) + 0.05);
    }

    /// <summary>Stored upper-case, so "#c0ffee" and "#C0FFEE" are one mark.</summary>
    public static CompanyLook Normalised(CompanyLook look) => look with
    {
        Mark = look.Mark ?? "",
        Font = look.Font ?? "",
        Initials = (look.Initials ?? "").Trim().ToUpperInvariant(),
        Primary = (look.Primary ?? "").Trim().ToUpperInvariant(),
        Secondary = (look.Secondary ?? "").Trim().ToUpperInvariant()
    };

    /// <summary>The mark's own strokes.</summary>
    public static string? PathOf(string? mark) => Marks.FirstOrDefault(m => m.Mark == mark).Path;

    /// <summary>Marks this way up, on a square grid each.</summary>
    public static IReadOnlyList<(string Mark, string Name, string? Path)> Marks { get; } =
    [
        ("ring", "Ring and dot", "M12,1 A11,11 0 1 1 11.99,1 Z M12,5 A7,7 0 1 0 12.01,5 Z M12,9.5 A2.5,2.5 0 1 1 11.99,9.5 Z"),
        ("diamond", "Diamond", "M12,1 L23,12 L12,23 L1,12 Z M12,6 L18,12 L12,18 L6,12 Z"),
        ("circles", "Two circles", "M8,4 A8,8 0 1 1 7.99,4 Z M16,4 A8,8 0 1 1 15.99,4 Z"),
        ("peaks", "Peaks", "M1,21 L9,5 L13,13 L16,8 L23,21 Z"),
        ("bars", "Rising bars", "M2,14 H7 V22 H2 Z M9.5,9 H14.5 V22 H9.5 Z M17,3 H22 V22 H17 Z"),
        ("chevron", "Chevron", "M1,7 L12,15 L23,7 V12.5 L12,20.5 L1,12.5 Z"),
        ("cut", "Cut square", "M2,2 H16 L22,8 V22 H2 Z M7,7 H14 L17,10 V17 H7 Z"),
        ("hexagon", "Hexagon", "M12,1 L21.5,6.5 V17.5 L12,23 L2.5,17.5 V6.5 Z M12,6 L17,9 V15 L12,18 L7,15 V9 Z"),
        ("sun", "Rising sun", "M2,15 A10,10 0 0 1 22,15 Z M1,18 H23 V20 H1 Z"),
        ("squares", "Four squares", "M3,3 H11 V11 H3 Z M13,3 H21 V11 H13 Z M3,13 H11 V21 H3 Z M13,13 H21 V21 H13 Z"),
        ("triangle", "Triangle", "M12,2 L22,21 H2 Z M12,9 L17,18.5 H7 Z"),
        ("wing", "Wing", "M1,15 L23,6 L19,11 L23,11 L13,18 Z"),

        // The letters-only option: no strokes, only the initials.
        ("initials", "Initials", null),
    ];

    /// <summary>
    /// Faces a look may be drawn in; only these are taken.
    /// </summary>
    public static IReadOnlyList<string> Fonts { get; } =
    [
        "Georgia", "Palatino Linotype", "Cambria", "Constantia", "Segoe UI", "Bahnschrift",
        "Trebuchet MS", "Corbel", "Franklin Gothic Medium"
    ];

    /// <summary>
    /// A colour pair per generated look: the ink sits well on the ground.
    /// </summary>
    private static readonly (string Ground, string Ink)[] Grounds =
    [
        ("#1F3A5F", "#E8C77A"), ("#7A1F2B", "#F2E6D0"), ("#1E4D3A", "#E9D8A6"), ("#2B2D42", "#EF8354"),
        ("#0B6E78", "#F1F7F6"), ("#5B2A86", "#F4D35E"), ("#8C4A12", "#FBEFD9"), ("#22313F", "#7FD1B9"),
        ("#A23E48", "#FFF3E2"), ("#14213D", "#FCA311"),
    ];

    /// <summary>
    /// Initials that are refused. They are shown as part of a company's name
    /// to readers who never see the form that checked them, so an obvious one
    /// is refused outright.
    /// </summary>
    private static readonly HashSet<string> Barred = new(StringComparer.Ordinal)
    {
        "ASS", "FUK", "FUC", "FAG", "KKK", "NIG", "SEX", "CUM", "TIT", "WTF", "SS", "NSB"
    };
}
