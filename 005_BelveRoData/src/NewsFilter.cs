/*
 * Three named news filters with fixed numeric values: All, NearYou, Yours.
 */
namespace BelveRo.Data;

public enum NewsFilter
{
 All = 0,
 NearYou = 1,
 Yours = 2,
}
