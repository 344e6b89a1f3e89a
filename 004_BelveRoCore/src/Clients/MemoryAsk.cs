using BelveRo.Core.Domain;

namespace BelveRo.Core.Clients;

/// <summary>
/// A question for the memory agent, optionally tied to an aircraft, a type,
/// a captain or a service.
/// </summary>
public sealed record MemoryAsk(
    MemoryAskKind Kind,
    string Text,
    string Subject,
    Guid? AircraftId = null,
    string? TypeName = null,
    Guid? CaptainId = null,
    LegServiceKind? Service = null);
