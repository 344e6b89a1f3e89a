/*
 * Holds one FBO the company owns at an airport: its identity and name stored on the row, the
 * purchase price and adjustment, the monthly cost, the income and visits its money sweeps have
 * banked, and the services it offers. SettledThroughUtc marks how far the sweeps have got, and
 * their results collect in AccruedIncome and AccruedVisits. NextPayUtc times the monthly cost on a
 * clock of its own. Line crew and scoring changes keep their before-values in LineCrewFrom and
 * ScoresFrom, with LineCrewReadyUtc and ScoresChangedUtc stamping each change. Selling sets
 * SoldUtc and keeps the row, so a sold FBO is one with a non-null SoldUtc.
 */
namespace BelveRo.Core.Domain;

/// <summary>
/// The company's owned FBO at an airport (<c>docs/fbo-and-standing.md</c> → "Owning an
/// FBO"): what was paid, what it costs and earns, and what it offers
/// (<c>docs/logistics.md</c> → "What an owned FBO can offer").
/// </summary>
public sealed class OwnedFbo : Entity
{
    /// <summary>
    /// The owning company. FboId names the FBO, and AirportIcao and Name are copies stored on the
    /// row rather than looked up.
    /// </summary>
    public Guid CompanyId { get; set; }

    /// <summary>The FBO's id (<c>docs/bootstrap.md</c> → "FBO ghost names and ids").</summary>
    public required string FboId { get; set; }

    /// <summary>The airport's code, denormalized onto the row.</summary>
    public required string AirportIcao { get; set; }

    /// <summary>The FBO's display name, denormalized.</summary>
    public required string Name { get; set; }

    /// <summary>
    /// Whether the FBO was newly opened by the company.
    /// </summary>
    public bool OpenedNew { get; set; }

    /// <summary>
    /// AcquiredUtc dates the purchase or opening, and OpenedNew says which of the two it was.
    /// PurchasePrice and PriceAdjust are stored values, so later price changes elsewhere do not
    /// alter them. AccruedVisits is a double, so partial visits can bank between sweeps, while
    /// income stays decimal.
    /// </summary>
    public DateTime AcquiredUtc { get; set; }

    /// <summary>Agreed purchase price; decimal money.</summary>
    public decimal PurchasePrice { get; set; }

    /// <summary>
    /// Price adjustment factor cached at acquisition.
    /// </summary>
    public decimal PriceAdjust { get; set; }

    /// <summary>
    /// The monthly operating cost (<c>docs/fbo-and-standing.md</c> → "Owning an FBO").
    /// </summary>
    public decimal MonthlyCost { get; set; }

    /// <summary>UTC minute the next monthly cost comes due.</summary>
    public DateTime NextPayUtc { get; set; }

    /// <summary>
    /// The UTC minute the FBO's money sweep has worked through.
    /// </summary>
    public DateTime SettledThroughUtc { get; set; }

    /// <summary>
    /// The income the sweeps have earned (<c>docs/logistics.md</c> → "The owner-paid FBO").
    /// </summary>
    public decimal AccruedIncome { get; set; }

    /// <summary>
    /// The visits the FBO has banked (<c>docs/logistics.md</c> → "The owner-paid FBO").
    /// </summary>
    public double AccruedVisits { get; set; }
    /// <summary>When the FBO was sold — the row stays; null while owned.</summary>
    public DateTime? SoldUtc { get; set; }

    /// <summary>
    /// Whether the operator has set the offerings (<c>docs/logistics.md</c> → "What an owned
    /// FBO can offer").
    /// </summary>
    public bool OfferingsSet { get; set; }
    /// <summary>
    /// The lounge level (<c>docs/logistics.md</c> → "The tradeoff").
    /// </summary>
    public int Lounge { get; set; }
    /// <summary>Whether the FBO offers a conference room.</summary>
    public bool ConferenceRoom { get; set; }
    /// <summary>Whether the FBO offers a concierge (<c>docs/logistics.md</c> → "What an
    /// owned FBO can offer").</summary>
    public bool Concierge { get; set; }

    /// <summary>
    /// Whether the FBO offers a crew lounge (<c>docs/logistics.md</c> → "What an owned FBO
    /// can offer").
    /// </summary>
    public bool CrewLounge { get; set; }

    /// <summary>
    /// Number of crew cars (<c>docs/logistics.md</c> → "What an owned FBO can offer").
    /// </summary>
    public int CrewCars { get; set; }

    /// <summary>
    /// How many line crew the FBO staffs (<c>docs/logistics.md</c> → "What an owned FBO can
    /// offer").
    /// </summary>
    public int LineCrew { get; set; }

    /// <summary>
    /// Customer service hours (<c>docs/logistics.md</c> → "The tradeoff").
    /// </summary>
    public int CsrHours { get; set; }

    /// <summary>
    /// The upkeep level (<c>docs/logistics.md</c> → "Upkeep levels and who pays").
    /// </summary>
    public int Upkeep { get; set; }

    /// <summary>
    /// Whether customs is offered (<c>docs/logistics.md</c> → "What an owned FBO can offer").
    /// </summary>
    public bool Customs { get; set; }

    /// <summary>
    /// The line crew count before the last change (<c>docs/logistics.md</c> → "What an owned
    /// FBO can offer").
    /// </summary>
    public int LineCrewFrom { get; set; }
    /// <summary>
    /// When the changed line crew is ready (<c>docs/logistics.md</c> → "What an owned FBO can
    /// offer").
    /// </summary>
    public DateTime? LineCrewReadyUtc { get; set; }
    /// <summary>
    /// The line the scores rode before the last change (<c>docs/logistics.md</c> → "The
    /// tradeoff"); cleared once the change is current.
    /// </summary>
    public string? ScoresFrom { get; set; }
    /// <summary>
    /// When the scoring line changed; cleared with <see cref="ScoresFrom"/>.
    /// </summary>
    public DateTime? ScoresChangedUtc { get; set; }
}
