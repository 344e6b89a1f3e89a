namespace BelveRo.Data;

/// <summary>An aircraft model title seen in logged flights, and whether it was matched.</summary>
public sealed record SeenModelRow(
    string Title,
    int Flights,
    int Companies,
    string LoggedAs,
    DateTime LastUtc,
    bool Matched);
