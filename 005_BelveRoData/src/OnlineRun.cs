/*
 * Where an Online-marked method runs; NotOnline comes with a reason string.
 */
namespace BelveRo.Data;

public enum OnlineRun
{
 Server = 0,
 Local = 1,
 Skip = 2,
 NotOnline = 3,
}
