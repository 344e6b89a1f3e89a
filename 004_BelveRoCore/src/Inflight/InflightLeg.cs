using BelveRo.Core.Cabin;

namespace BelveRo.Core.Inflight;

/// <summary>One leg’s paying passengers, for the guest checklist.</summary>
public sealed record InflightLeg(int Pax, CateringLevel? Catering, bool Galley, bool Attendant);
