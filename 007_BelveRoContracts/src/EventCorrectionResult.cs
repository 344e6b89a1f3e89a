namespace BelveRo.Contracts;

/// <summary>What one correction did across the jobs it governed: how many
/// were pulled off the board and how many were left standing.</summary>
public sealed record EventCorrectionResult(
    EventCorrectionResponse Correction,
    int JobsWithdrawn,
    int JobsStanding,
    string Message
);
