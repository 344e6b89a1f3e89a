/*
 * Names the kinds of trip dossier, from home and business reasons to ferry and memory.
 */
namespace BelveRo.Core.Trips;

public enum DossierKind {
    Home, Business, Leisure, Sports, Event, Medical, Place, Timing, Premium,
    Weather, Return,
    Direct, Aircraft, Request, Reposition, Ferry, Memory
}
