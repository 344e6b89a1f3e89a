using BelveRo.Core.Domain;

namespace BelveRo.Core.Market;

/// <summary>
/// The world's figures page, built from the store's daily totals.
/// </summary>
public sealed record WorldFiguresReport(
    int Days, int FromDay, int ToDay,
    WorkShares Work, RepeatShares Repeat,
    IReadOnlyList<SourceRow> Sources,
    IReadOnlyList<TakeUpRow> ByPrice, IReadOnlyList<TakeUpRow> ByMoney,
    IReadOnlyList<RegionFigureRow> Busiest, IReadOnlyList<RegionFigureRow> Quietest, IReadOnlyList<RegionFigureRow> Asked,
    bool Counting);
