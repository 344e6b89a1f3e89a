/*
 * Settings for positioning plans and client moves, nested under the time-talk settings. Each stays
 * off until Enabled is set, and omitted values keep the defaults shown.
 */
namespace BelveRo.Core.Trips;

/// <summary>Tuning for positioning plans.</summary>
public sealed class PositioningPlanOptions
{
    public bool Enabled { get; set; }
    public double DropAfterHours { get; set; } = 6;

    public double NoticeMinutes { get; set; } = 60;
    public double StartEarlyMinutes { get; set; } = 30;
}

/// <summary>Tuning for client moves.</summary>
public sealed class ClientMoveOptions
{
    public bool Enabled { get; set; }
    public double Percent { get; set; } = 3;

    public double[] NoticeHours { get; set; } = Array.Empty<double>();

    public double[] ShiftHours { get; set; } = Array.Empty<double>();

    public double AcceptLoyalty { get; set; } = 3;
    /// <summary>
    /// By default the loyalty change is positive on accept and negative on decline.
    /// </summary>
    public double DeclineLoyalty { get; set; } = -2;
    public List<ChangeFeeBand> ChangeFeeBands { get; set; } = new();

    public double AnswerHours { get; set; } = 12;
}

/// <summary>One client move fee band: the fee percent at or after this many hours of notice.</summary>
public sealed class ChangeFeeBand
{
    /// <summary>
    /// FeePercent defaults to 0, so a band giving only its notice hours carries a zero fee percent.
    /// </summary>
    public double MinHoursNotice { get; set; }
    public double FeePercent { get; set; }
}
