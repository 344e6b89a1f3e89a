using BelveRo.Core.Domain;

namespace BelveRo.Core.Crew;

/// <summary>A search of the crew market: where to look, and what fits.</summary>
public sealed record CrewSearch(CrewSearchWhere Where = CrewSearchWhere.Anywhere, string RegionId = null,
    string NearIcao = null, double? WithinNm = null, string TypeName = null, CrewRole? Role = null,
    bool Trainable = false, CrewSearchSort Sort = CrewSearchSort.Nearest, int Page = 0);
