namespace BelveRo.Contracts;

/// <summary>Harbor → Sim acknowledgement of a position report.</summary>
public sealed record ReportAck(long LastSequence, string Status);
