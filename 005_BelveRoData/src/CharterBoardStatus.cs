namespace BelveRo.Data;

/// <summary>The save's charter-board health.</summary>
public sealed record CharterBoardStatus(int Open, int Added, int Removed, string Problem);
