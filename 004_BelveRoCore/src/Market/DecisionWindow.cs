/*
 * Names forecast demand bands, season phases and the kinds of day within the work week and
 * weekend.
 */
namespace BelveRo.Core.Market;

public enum ForecastBand { Quiet, Usual, Busy, VeryBusy }

public enum SeasonPhase { Off, Opening, InSeason, Ending }

public enum DayKind
{
    FirstWorkDay, MidWorkDay, PenultimateWorkDay, LastWorkDay,
    FirstWeekendDay, LastWeekendDay
}
