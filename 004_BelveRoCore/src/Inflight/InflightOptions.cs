/*
 * Settings for the cabin service as plain settable properties. Only AttendantClasses has an
 * initial value, an empty list, so every other setting is zero or false until it is set.
 * CabinController reads Enabled, SignChangeMinSeconds, SignChangesPerFlight and
 * DescentCallBeforeMinutes directly, and passes the whole object to InflightRules.RequiredMinutes
 * for service durations. While Enabled is false, the sign, serving and descent calls are refused.
 */
namespace BelveRo.Core.Inflight;

/// <summary>
/// The Inflight section: whether the cabin service exists at all, the service's
/// durations, credits and penalties, the sign's limits, and per class
/// (<see cref="AttendantClasses"/>) who staffs the galley.
/// </summary>
public sealed class InflightOptions
{
    /// <summary>
    /// A compile-time constant naming the section these settings belong to.
    /// </summary>
    public const string SectionName = "Inflight";

    /// Off, there is no cabin: the sign, the service and the descent call are refused.
    public bool Enabled { get; set; }

    public double ChopRmsG { get; set; }

    public double RoughNoticedSeconds { get; set; }

    public double SignOffRoughPerMinute { get; set; }

    public double SignOffRoughMax { get; set; }

    public double SignOffTakeoffLanding { get; set; }

    public double DrinksMinutes { get; set; }

    public double LightMealMinutes { get; set; }

    public double HotMealMinutes { get; set; }

    public double FullMealMinutes { get; set; }

    public int MealPassengersIncluded { get; set; }

    public double PerExtraPassengerMinutes { get; set; }

    public double DrinksCredit { get; set; }

    public double MealCredit { get; set; }

    public double DescentCallCredit { get; set; }

    public double MaxCredit { get; set; }

    public double SelfServeShare { get; set; }

    public double SpillPenalty { get; set; }

    public double CutShortPenalty { get; set; }

    /// The descent call counts if the descent begins within this many minutes.
    public double DescentCallBeforeMinutes { get; set; }

    public double DescentCallAfterMinutes { get; set; }

    /// The sign may change no more often than this.
    public double SignChangeMinSeconds { get; set; }

    /// Changes per flight; 0 = no limit. Once they are used up the sign is simply
    /// not changed again — the controller refuses it.
    public int SignChangesPerFlight { get; set; }

    public double ServedToleranceMinutes { get; set; }

    /// <summary>
    /// Who staffs the galley, per class: the classes in this list have an attendant;
    /// on any class not on it the passengers help themselves.
    /// </summary>
    public List<string> AttendantClasses { get; set; } = [];
}
