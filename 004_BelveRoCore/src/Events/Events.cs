/*
 * Names event categories and the three kinds of correction an event can take.
 */
namespace BelveRo.Core.Events;

public enum EventCategory
{
    Sports, Motorsport, Music, Theatre, Show, Conference, Summit, Seasonal
}

public enum EventCorrectionKind { Hide, Fix, Add }
