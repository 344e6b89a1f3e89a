/*
 * Names what a ranking measures and the period it covers.
 */
namespace BelveRo.Core.Rankings;

public enum RankingMeasure { Revenue, HoursFlown, Reputation, OnTime, SmoothLandings }

public enum RankingPeriod { ThisMonth, LastMonth, AllTime }
