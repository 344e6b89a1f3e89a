/*
 * ClientDateKind values; TeamGame is zero and the default, Appointment five.
 */
namespace BelveRo.Core.Clients;

public enum ClientDateKind
{
    TeamGame,
    Event,
    SeasonMove,
    Business,
    Family,
    Appointment,
}
