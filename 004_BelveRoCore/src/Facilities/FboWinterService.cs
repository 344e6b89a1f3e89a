/*
 * Enumerates FBO contract exemptions, de-icing needs, loyalty tiers, hangar kinds and overnight
 * hangar rules. Each enum's first member is its default.
 */
namespace BelveRo.Core.Facilities;

public enum ContractExemption
{
    None, ChainFull, ServiceMissing, Diverted, OwnFbo, BookedBefore
}

public enum DeIceNeed { None, Frost, AntiIce, Full }

public enum FboLoyaltyTier { None, Regular, Valued, Preferred }

public enum HangarKind { Monthly, Nightly }

public enum HangarOvernight { Never, Freezing, Always }
