namespace BelveRo.Core.Facilities;

/// <summary>Settings for how an airport's line crew takes movements.</summary>
public sealed class FboOperationsOptions
{
    /// <summary>Whether movements open at all; off and nothing here changes a movement's outcome.</summary>
    public bool Enabled { get; set; } = true;
    /// <summary>Days off a line a filled hire adds.</summary>
    public double HireDays { get; set; }
    /// <summary>The line point weight that saturates an airport: its total points, at or past this, draw a full overload
    /// instead of a share of one.</summary>
    public double LinePointsPerFullOverload { get; set; }
}
