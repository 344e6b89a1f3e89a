/*
 * Lists the spans a chart can cover, from thirty days to all.
 */
namespace BelveRo.Data;

public enum ChartPeriod
{
    Days30 = 0,
    Days90 = 1,
    Months12 = 2,
    All = 3,
}
