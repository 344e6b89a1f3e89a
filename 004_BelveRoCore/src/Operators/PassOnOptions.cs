/*
 * Holds the pass-on settings that PassOnRules reads for the notice window, reason weights, reach
 * and timing, offer caps, loyalty scaling and the soliciting hold.
 */
namespace BelveRo.Core.Operators;

/// <summary>The settings for operators passing their booked trips on (p.162).</summary>
public sealed class PassOnOptions
{
    public const string SectionName = "PassOn";

    public bool Enabled { get; set; }

    /// <summary>The nearest notice a pass-on can come at, in hours before departure.</summary>
    public double NearHours => NoticeHours is { Length: 2 } ? NoticeHours[0] : 4;

    /// <summary>The farthest notice a pass-on can come at, in hours before departure.</summary>
    public double FarHours => NoticeHours is { Length: 2 } ? NoticeHours[1] : 36;

    /// <summary>
    /// Only an array of exactly two values is used, with near first and far second. The default
    /// empty array, or any other length, falls back to 4 and 36 hours.
    /// </summary>
    public double[] NoticeHours { get; set; } = [];

    /// <summary>
    /// Keyed by PassOnReason names; a missing or negative entry counts as zero when a reason is
    /// drawn.
    /// </summary>
    public Dictionary<string, double> ReasonWeights { get; set; } = new();

    public double SearchNm { get; set; } = 1500;

    public double ThereBeforeHours { get; set; } = 1;

    public double PartnerFirstHours { get; set; } = 1;

    public double AnswerHours { get; set; } = 3;

    public int MaxOpenPerCompany { get; set; } = 1;

    public int MaxPerCompanyPerWeek { get; set; } = 3;

    public double LoyaltyGainFactor { get; set; } = 0.5;

    public double LoyaltyLossFactor { get; set; } = 1;

    public int NoSolicitDays { get; set; } = 90;
}
