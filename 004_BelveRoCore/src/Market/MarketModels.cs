namespace BelveRo.Core.Market;

/// <summary>How the board's posted work was taken up: flown by companies, booked by NPCs, lapsed or cancelled.</summary>
public sealed record WorkShares(
    int Posted,
    int Claimed,
    int FlownByCompanies,
    int BookedByNpcs,
    int Lapsed,
    int Cancelled,
    double CompaniesPercent,
    double NpcsPercent,
    double LapsedPercent);

/// <summary>Repeat-business share of revenue, for companies, NPCs and overall.</summary>
public sealed record RepeatShares(
    long CompanyRevenueUsd,
    long CompanyRepeatUsd,
    double CompanyPercent,
    long NpcRevenueUsd,
    long NpcRepeatUsd,
    double NpcPercent,
    double AllPercent);

/// <summary>One row of the "who ferried your work" table.</summary>
public sealed record SourceRow(
    string Source,
    string Label,
    int Jobs,
    long RevenueUsd,
    double JobsPercent,
    double RevenuePercent);

/// <summary>Take-up for one deadline band.</summary>
public sealed record TakeUpRow(
    string Band,
    int Posted,
    int Taken,
    int Lapsed,
    double TakenPercent);
