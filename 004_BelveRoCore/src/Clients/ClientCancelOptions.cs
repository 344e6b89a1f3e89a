/*
 * Holds the settings for client cancellation fees, waivers and rebooking, and SectionName gives
 * their configuration section name. Enabled defaults to false. The arrays and lists default to
 * empty, so no notice hours, rebook days, fee bands or no-fee reasons exist until they are set.
 * Each other property is a plain settable number with a default.
 */
namespace BelveRo.Core.Clients;

public sealed class ClientCancelOptions
{
    public const string SectionName = "ClientCancels";

    public bool Enabled { get; set; } = false;

    public double PlansChangedPercent { get; set; } = 4;

    public double WeatherFeePercent { get; set; } = 0;

    public double[] PlansChangedNoticeHours { get; set; } = [];

    public double AfterPoorTripPercent { get; set; } = 15;

    public double PoorComfortAtOrUnder { get; set; } = 2;

    public double OverBudgetPercent { get; set; } = 115;

    public int BudgetFloorDays { get; set; } = 30;

    public List<CancelFeeBand> FeeBands { get; set; } = [];

    public List<string> NoFeeReasons { get; set; } = [];

    public double WaiveHours { get; set; } = 24;

    public double WaiveLoyalty { get; set; } = 4;

    public double RebookPercent { get; set; } = 30;

    public double[] RebookDays { get; set; } = [];

    public double RebookFirstHours { get; set; } = 24;

    public double RebookMinNoticeHours { get; set; } = 72;

    public double ShowOnCardDays { get; set; } = 30;
}
