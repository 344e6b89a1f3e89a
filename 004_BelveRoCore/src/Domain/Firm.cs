/*
 * Describes one client firm: region, name, base airport, client group, size, offices, health and
 * debt, its links to a parent, a network, a split source and a buyer, and its preferred company
 * and introduction timing. OfficeList splits the comma-joined Offices string, trimming each code
 * and dropping empty pieces, so "EGLL, LFPG," gives two codes. An empty Offices gives an empty
 * list without calling Split. Trades is true exactly while FoldedUtc is null, so setting FoldedUtc
 * is what takes a firm out of trade.
 */
namespace BelveRo.Core.Domain;

/// <summary>A named client firm (<c>docs/client-sources.md</c>, <c>docs/companies.md</c>).</summary>
public sealed class Firm : Entity
{
    /// <summary>
    /// Empty rather than null by default, like HqIcao, Industry and Offices.
    /// </summary>
    public string RegionId { get; set; } = "";
    /// <summary>
    /// Required, so every construction site must name the firm.
    /// </summary>
    public required string Name { get; set; }

    /// <summary>The airport the firm works from (<c>docs/gd-ad.md</c> → "The two paths").</summary>
    public string HqIcao { get; set; } = "";

    /// <summary>
    /// The client group, the same enum that Contract uses for its fare model.
    /// </summary>
    public ClientGroup Group { get; set; }

    /// <summary>
    /// The most travellers the firm sends (<c>docs/contracts.md</c> → "What a firm is").
    /// </summary>
    public int MaxTravellers { get; set; }

    /// <summary>The firm's assistant, if named (<c>docs/contracts.md</c> → "What a firm is").</summary>
    public string? AssistantName { get; set; }

    /// <summary>Display industry label shown on cards and rows (<c>docs/contracts.md</c>).</summary>
    public string Industry { get; set; } = "";

    /// <summary>
    /// The firm's offices as comma-joined codes (<c>docs/contracts.md</c> → "What a firm is").
    /// </summary>
    public string Offices { get; set; } = "";

    /// <summary><see cref="Offices"/> split into its codes.</summary>
    public IReadOnlyList<string> OfficeList =>
        Offices.Length != 0
            ? Offices.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            : Array.Empty<string>();

    // Company state (docs/companies.md). Null attributes are "not applicable" or "not known",
    // never zero.

    /// <summary>The firm's health (<c>docs/companies.md</c> → "Company health").</summary>
    public string Health { get; set; } = "Steady";

    /// <summary>
    /// The firm's debt (<c>docs/companies.md</c> → "Health, debt, and the parent").
    /// </summary>
    public double Debt { get; set; }
    /// <summary>When the debt last moved.</summary>
    public DateTime? DebtUtc { get; set; }

    /// <summary>The firm's staff count.</summary>
    public int People { get; set; }

    /// <summary>
    /// The firm this one split from.
    /// </summary>
    public Guid? SplitFromFirmId { get; set; }
    /// <summary>
    /// Until when the preferred company is held (<c>docs/companies.md</c> → "The firm and
    /// preferred business").
    /// </summary>
    public DateTime? PreferredHeldUntilUtc { get; set; }
    /// <summary>
    /// A buyer firm's open deal for this firm (<c>docs/companies.md</c> → "The acquisition
    /// outcome").
    /// </summary>
    public Guid? DealBuyerFirmId { get; set; }
    /// <summary>
    /// DealOpenedUtc and DealSignsUtc time the deal opened by DealBuyerFirmId; the three fields
    /// together describe one pending acquisition.
    /// </summary>
    public DateTime? DealOpenedUtc { get; set; }
    /// <summary>
    /// When the deal signs.
    /// </summary>
    public DateTime? DealSignsUtc { get; set; }
    /// <summary>
    /// NetworkId groups related firms, and IsHeadOffice flags the head office among them.
    /// </summary>
    public Guid? NetworkId { get; set; }
    public bool IsHeadOffice { get; set; }
    /// <summary>
    /// The airport the firm's shuttle runs to and from.
    /// </summary>
    public string? ShuttleOfficeIcao { get; set; }
    /// <summary>
    /// ParentFirmId links to the parent by id, while TakeoverParent holds the parent that took the
    /// firm over as text, and TakeoverUtc dates that takeover.
    /// </summary>
    public Guid? ParentFirmId { get; set; }
    /// <summary>The parent that took the firm over, if any.</summary>
    public string? TakeoverParent { get; set; }
    public DateTime? TakeoverUtc { get; set; }
    /// <summary>When the firm was founded into the world (<c>docs/companies.md</c> → "World-created companies").</summary>
    public DateTime? FoundedUtc { get; set; }
    /// <summary>When the firm left the world (<c>docs/companies.md</c> → "Disbanding").</summary>
    public DateTime? FoldedUtc { get; set; }
    /// <summary>Whether the firm still trades — it has not folded.</summary>
    public bool Trades => !FoldedUtc.HasValue;
    /// <summary>Since when the firm has had its current health (<c>docs/companies.md</c> → "Company health").</summary>
    public DateTime? HealthSinceUtc { get; set; }
    /// <summary>When the firm was drawn.</summary>
    public DateTime? DrawnUtc { get; set; }

    /// <summary>Since when the firm has preferred its preferred company.</summary>
    public DateTime? PreferredSinceUtc { get; set; }

    /// <summary>When the firm last introduced, and when its next introduction is due
    /// (<c>docs/allocation.md</c> → "Who a firm introduces to").</summary>
    public DateTime? LastIntroducedUtc { get; set; }
    /// <summary>
    /// Together with LastIntroducedUtc, this times the firm's introductions; IntroducerClientId and
    /// IntroductionCompanyId name who introduces and to which company.
    /// </summary>
    public DateTime? IntroductionDueUtc { get; set; }

    /// <summary>The client and the company of the firm's introduction.</summary>
    public Guid? IntroducerClientId { get; set; }
    public Guid? IntroductionCompanyId { get; set; }

    /// <summary>The firm's preferred company; null where there is none.</summary>
    public Guid? PreferredCompanyId { get; set; }
}
