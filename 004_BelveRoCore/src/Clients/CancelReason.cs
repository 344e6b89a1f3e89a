/*
 * String constants instead of an enum, so each reason is stored and compared as fixed lower-case
 * text.
 */
namespace BelveRo.Core.Clients;

public static class CancelReason
{
    public const string Plans = "plans";
    public const string PoorTrip = "poor-trip";
    public const string Budget = "budget";
    public const string DroppedDate = "dropped-date";
    public const string EventMoved = "event-moved";
    public const string Closure = "closure";
}
