/*
 * Three outcomes of an Efb press, each pinned to a fixed number.
 */
namespace BelveRo.Data.Efb;

public enum EfbPressOutcome
{
 Done = 0,
 Again = 1,
 Old = 2,
}
