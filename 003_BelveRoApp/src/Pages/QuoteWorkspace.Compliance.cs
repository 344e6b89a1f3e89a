/*
 * Holds what a client card shows and the five-byte prints known per client. CardDesign carries
 * brushes, fonts, brand text, an optional logo geometry, a monogram and a layout name, and its
 * flags let the view branch on these. CardPrints decodes each client's hex print and keeps a
 * per-client map of the bytes that Of later serves.
 */
using System.Windows;
using System.Windows.Media;
using BelveRo.Data;

namespace BelveRo.App.Pages;

public sealed record FboChoiceView(string Id, string Label);

public sealed record CardDesign(Brush Stock, Brush Ink, Brush Accent, Brush Muted, Brush BandInk,
    FontFamily NameFont, FontFamily BrandFont, FontWeight BrandWeight, FontStyle BrandStyle,
    double BrandSize, string Brand, Geometry? Logo, string Monogram, string Layout)
{
    public bool HasLogo => Logo is not null;
    /// <summary>
    /// Layout is matched as an exact string, so any value other than these three names leaves
    /// IsTop, IsCentre and IsBand all false.
    /// </summary>
    public bool IsTop => Layout == "Top";
    public bool IsCentre => Layout == "Centre";
    public bool IsBand => Layout == "Band";
    public bool HasBrand => Brand.Length > 0;
}

/// <summary>The card prints known per client. <see cref="Know"/> replaces the whole set
/// from the client summaries; <see cref="Of"/> returns null for a client without a
/// readable print.</summary>
public static class CardPrints
{
    private static readonly object Gate = new();
    private static Dictionary<Guid, byte[]> _prints = [];

    public static void Know(IEnumerable<ClientSummary> clients)
    {
        var prints = new Dictionary<Guid, byte[]>();
        foreach (var client in clients)
        {
            var bytes = Bytes(client.CardPrint);
            // A client id seen twice keeps the print of its last occurrence; clients whose print
            // fails to decode are left out, so Of returns null for them.
            if (bytes is not null) prints[client.Id] = bytes;
        }

        // The new map is built outside the lock and swapped in whole, so a concurrent Of sees
        // either the old set or the new one, never a half-filled map.
        lock (Gate) _prints = prints;
    }

    public static byte[]? Of(Guid clientId)
    {
        lock (Gate) return _prints.TryGetValue(clientId, out var bytes) ? bytes : null;
    }

    /// <summary>Five bytes written as ten hex digits — null for any other shape.</summary>
    public static byte[]? Bytes(string? print)
    {
        // FromHexString accepts any even-length hex, so the length check is what guarantees
        // exactly five bytes, enough for every index Printed reads.
        if (print is not { Length: 10 }) return null;
        try { return Convert.FromHexString(print); }
        catch (FormatException) { return null; }
    }
}
