using System.ComponentModel.DataAnnotations;

namespace BelveRo.Core.Operators;

/// <summary>
/// The RELATIONSHIPS section of charter.json: point values per relation-kind, band thresholds, decay and related settings.
/// Enabled off = the consolidated score is inert and every page behaves as before.
/// </summary>
public sealed class RelationOptions
{
    /// <summary>Off: the score is inert and every page behaves as it did.</summary>
    public bool Enabled { get; set; }

    /// <summary>Half-life of accrued points (days).</summary>
    public double HalfLifeDays { get; set; } = 180;

    /// <summary>Score at which an operator becomes a partner.</summary>
    public double PartnerAt { get; set; } = 25;

    /// <summary>Score down to which a partner keeps the band.</summary>
    public double PartnerKeptTo { get; set; } = 15;

    /// <summary>Score at which an operator becomes a rival.</summary>
    public double RivalAt { get; set; } = -25;

    /// <summary>Score up to which a rival keeps the band.</summary>
    public double RivalKeptTo { get; set; } = -15;

    /// <summary>Score for a poached relation.</summary>
    public double PoachedScore { get; set; } = -25;

    /// <summary>Per-kind point values; kinds absent from the map score 0.</summary>
    public Dictionary<string, double> Points { get; set; } = new(StringComparer.Ordinal);

    /// <summary>Kinds that score only while their event count over 30 Charter-days stays at or under the cap.</summary>
    public string[] SmallKinds { get; set; } = [];
    /// <summary>The small-N cap (events per 30 Charter-days) for SmallKinds.</summary>
    public double SmallMaxPer30Days { get; set; } = 6;

    /// <summary>Kinds that score only while their event count stays at or above the floor.</summary>
    public string[] TenderKinds { get; set; } = [];
    /// <summary>The volume floor (events per 30 Charter-days) for TenderKinds.</summary>
    public double TenderMinPer30Days { get; set; } = -4;

    /// <summary>The share past the declared time at which a delivered show counts late.</summary>
    public double LateToldShare { get; set; } = 0.5;

    /// <summary>Per-kind quote percentages.</summary>
    public Dictionary<string, double> QuotePercent { get; set; } = new(StringComparer.Ordinal);
    /// <summary>Multiplier for courting a rival operator.</summary>
    public double RivalCourtingFactor { get; set; } = 2;

    /// <summary>Rows shown in the Relations panel.</summary>
    public int RecordRows { get; set; } = 12;
    /// <summary>How many days back the Relations panel looks.</summary>
    public int RecordDays { get; set; } = 365;
}

/// <summary>
/// The relation kinds the bookkeeping records against an operator; each kind's weight comes from RelationOptions.Points.
/// </summary>
public static class RelationKinds
{
    /// <summary>A sold movement flown.</summary>
    public const string OverflowFlown = "overflow.flown";

    /// <summary>A sold movement flown past its declared time.</summary>
    public const string OverflowLate = "overflow.late";

    /// <summary>A sold movement the buyer's books called a failed load.</summary>
    public const string OverflowFailed = "overflow.failed";

    /// <summary>A sold movement the pilot skipped.</summary>
    public const string OverflowMissed = "overflow.missed";

    /// <summary>A sold movement withdrawn before it flew.</summary>
    public const string OverflowCancelled = "overflow.cancelled";

    /// <summary>A player crew's show flown with the seat filled.</summary>
    public const string CrewMoveFlown = "crewmove.flown";

    /// <summary>A crew's show flown past its declared time.</summary>
    public const string CrewMoveLate = "crewmove.late";

    /// <summary>An accepted crew show the crew let pass unflown.</summary>
    public const string CrewMoveMissed = "crewmove.missed";

    /// <summary>A spot gig the pilot flew.</summary>
    public const string GigFlown = "gig.flown";

    /// <summary>A spot gig flown past its declared time.</summary>
    public const string GigLate = "gig.late";

    /// <summary>A spot gig the pilot skipped.</summary>
    public const string GigMissed = "gig.missed";

    /// <summary>A movement the pilot flew on a bought-out operator's line.</summary>
    public const string SubcharterPaid = "subcharter.paid";

    /// <summary>A bought-out movement pulled back before it flew.</summary>
    public const string SubcharterRecalled = "subcharter.recalled";

    /// <summary>A world operator's leg picked up.</summary>
    public const string LiftPaid = "lift.paid";

    /// <summary>A tenant returned the aircraft at end of term.</summary>
    public const string RentalReturned = "rental.returned";

    /// <summary>A tenant left the aircraft damaged at return.</summary>
    public const string RentalDamaged = "rental.damaged";

    /// <summary>An FBO tenant took a ramp.</summary>
    public const string FboTenant = "fbo.tenant";

    /// <summary>A won public-tender leg.</summary>
    public const string TenderWon = "tender.won";

    /// <summary>A won private-sector undercut.</summary>
    public const string UndercutWon = "undercut.won";

    /// <summary>A regular lost to an undercut.</summary>
    public const string UndercutRegular = "undercut.regular";

    /// <summary>An undercut tried.</summary>
    public const string UndercutTried = "undercut.tried";

    /// <summary>Work an operator abandoned and later took back.</summary>
    public const string TakenBack = "taken-back";

    /// <summary>Whether a kind is a poach: a won undercut or a regular lost to one.</summary>
    public static bool Poaches(string kind) => kind is UndercutWon or UndercutRegular;

    /// <summary>The scoring relation kinds; every key here needs a Points weight.</summary>
    public static IReadOnlyList<string> All { get; } =
    [
        OverflowFlown, OverflowLate, OverflowFailed, OverflowMissed, OverflowCancelled,
        CrewMoveFlown, CrewMoveLate, CrewMoveMissed,
        GigFlown, GigLate, GigMissed,
        SubcharterPaid, SubcharterRecalled, LiftPaid,
        RentalReturned, RentalDamaged, FboTenant,
        TenderWon, UndercutWon, UndercutRegular, UndercutTried
    ];
}

/// <summary>A consolidated player-vs-operator relation for one operator: the score as of ScoreUtc, the standing, and when that standing was entered.</summary>
public sealed record RelationState(double Score, DateTime ScoreUtc, RelationStanding Standing, DateTime? StandingSinceUtc)
{
    /// <summary>Nothing on record: neutral, zero score, no standing time.</summary>
    public static RelationState None(DateTime now) => new(0, now, RelationStanding.Neutral, null);
}

/// <summary>The player's relation row for one operator: standing, score and since when.</summary>
public sealed record RelationView(Guid CompanyId, Guid OperatorId, RelationStanding Standing, double Score, DateTime? SinceUtc)
{
    /// <summary>Nothing on record: neutral, no claim time.</summary>
    public static RelationView Neutral(Guid companyId, Guid operatorId) => new(companyId, operatorId, RelationStanding.Neutral, 0, null);
}
