/*
 * Splits the active jet cards once into a per-client index and a per-firm index. Tab queries then
 * put a firm's cards, in a business context only, ahead of the client's own.
 */
using BelveRo.Core.Domain;

namespace BelveRo.Data;

/// <summary>
/// Active jet-card holder indexes, keyed by client id and firm id. Purchases are stored as
/// <see cref="JetCard"/> rows; the cards are loaded once and grouped here.
/// </summary>
internal sealed class JetCardHolders
{
    /// <summary>No active cards anywhere.</summary>
    public static readonly JetCardHolders None = new([]);

    private readonly Dictionary<Guid, List<JetCard>> _byClient;
    private readonly Dictionary<Guid, List<JetCard>> _byFirm;

    public JetCardHolders(IReadOnlyList<JetCard> active)
    {
        // Cards with a FirmId are left out, so a firm card never also shows up as the client's
        // own. A card with neither id goes into no index.
        _byClient = active.Where(c => c.ClientId is not null && c.FirmId is null)
            .GroupBy(c => c.ClientId!.Value).ToDictionary(g => g.Key, g => g.ToList());
        _byFirm = active.Where(c => c.FirmId is not null)
            .GroupBy(c => c.FirmId!.Value).ToDictionary(g => g.Key, g => g.ToList());
    }

    private static IEnumerable<JetCard> Ordered(IEnumerable<JetCard> cards)
        => cards.OrderBy(c => c.SoldUtc ?? c.OfferedUtc).ThenBy(c => c.Id);

    /// <summary>
    /// The cards on a relationship's tab: the firm's in a business context, followed by the client's own.
    /// </summary>
    public IReadOnlyList<JetCard> CardsFor(Guid clientId, Guid? firmId, bool business)
    {
        var own = _byClient.GetValueOrDefault(clientId) ?? [];
        // When business is false or firmId is null, the firm part is empty. For example, two firm
        // cards and one own card give three cards, with the firm's first.
        var firm = business && firmId is { } f ? _byFirm.GetValueOrDefault(f) ?? [] : [];
        return [.. firm, .. own];
    }

    /// <summary>False when no client and no firm holds an active card.</summary>
    public bool Any => _byClient.Count > 0 || _byFirm.Count > 0;
}
