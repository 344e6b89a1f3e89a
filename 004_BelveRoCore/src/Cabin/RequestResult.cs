/*
 * RequestResult values Met to Excused, implicitly numbered zero to three.
 */
namespace BelveRo.Core.Cabin;

public enum RequestResult
{
    Met,
    Part,
    Missed,
    Excused,
}
