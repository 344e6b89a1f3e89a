namespace BelveRo.Contracts;

// One row of the standings — `Value` (and its display form `ValueText`) means whatever the board's `metric` is (cash, mastery, %).
public sealed record RankingRowResponse(
    int Rank,
    string Name,
    string Code,
    bool Npc,
    double Value,
    string ValueText,
    string Detail,
    string RegionId,
    string RegionName,
    CompanyLookResponse? Look = null
);

// A company's look, for the monogram placard beside its name.
public sealed record CompanyLookResponse(string Mark, string MarkPath, string Initials, string Primary, string Secondary, string Font, string? Image = null);
