namespace BelveRo.Core.Market;

/// <summary>
/// One district's market figures over a span, carried through so the conversion rates that
/// work for the whole world work for it too: taken and lapsed as a share of what it was
/// asked, which is what says whether the market there is reaching the people in it.
/// </summary>
public sealed record RegionFigureRow(
    string RegionId,
    string Name,
    int Posted,
    int Taken,
    int Lapsed,
    double TakenPercent,
    double? DemandPercent
);

/// <summary>
/// The world's market figures over a span: what was posted, who accepted it, and the
/// shares that say whether the market, the demand and the mix of the work are sound.
/// </summary>
public sealed record WorldFiguresReport(
    int Days,
    int FromDay,
    int ToDay,
    WorkShares Work,
    RepeatShares Repeat,
    IReadOnlyList<SourceRow> Sources,
    IReadOnlyList<TakeUpRow> ByPrice,
    IReadOnlyList<TakeUpRow> ByMoney,
    // The districts leading the work posted, and with most of it left untaken.
    IReadOnlyList<RegionFigureRow> Busiest,
    IReadOnlyList<RegionFigureRow> Quietest,
    // The districts where most of the work asked is left unanswered.
    IReadOnlyList<RegionFigureRow> Asked,
    bool Counting
);
