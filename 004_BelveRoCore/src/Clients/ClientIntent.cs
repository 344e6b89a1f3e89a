/*
 * ClientIntent values Home through Away, numbered zero to four as written.
 */
namespace BelveRo.Core.Clients;

public enum ClientIntent
{
    Home,
    Planning,
    Requested,
    Booked,
    Away,
}
