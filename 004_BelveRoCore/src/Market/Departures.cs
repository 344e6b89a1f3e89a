/*
 * Names departure kinds and the lower-case outcome strings for jobs. String equality is
 * case-sensitive, so "Posted" would not match JobOutcomes.Posted.
 */
namespace BelveRo.Core.Market;

public enum DepartureKind { Executive, LeisureOut, LeisureBack, Sports, Medical }

public static class JobOutcomes
{
    public const string Posted = "posted";
    public const string Claimed = "claimed";
    public const string Flown = "flown";
    public const string Npc = "npc";
    public const string Lapsed = "lapsed";
    public const string Cancelled = "cancelled";
    public const string Taken = "taken";
}
