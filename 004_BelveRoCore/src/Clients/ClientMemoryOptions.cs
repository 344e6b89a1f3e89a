namespace BelveRo.Core.Clients;

/// <summary>
/// Client memory knobs — the appsettings <c>ClientMemory</c> section. Off, nothing changes;
/// on, what a client remembers leans the next booking.
/// </summary>
public sealed class ClientMemoryOptions
{
    /// <summary>The appsettings section name.</summary>
    public const string SectionName = "ClientMemory";

    /// <summary>Master switch: a client remembers how a jurisdiction treated them; their next booking
    /// turns on the honour factors.</summary>
    public bool Enabled { get; set; }

    /// <summary>The fewest completed trips read before a repeat can be found.</summary>
    public int MinTrips { get; set; } = 3;

    /// <summary>The trips a repeat recurs within — pair-defined, so no new state.</summary>
    public int LookBackTrips { get; set; } = 5;

    /// <summary>The same complaint on that many of those establishes a repeat.</summary>
    public int MinRepeats { get; set; } = 2;

    /// <summary>The loyalty per honoured thing.</summary>
    public double HonouredLoyalty { get; set; } = 1;

    /// <summary>The loyalty lost per remembered want going unmet — stock loses nothing here,
    /// so each honoured thing is a pure gain.</summary>
    public double NotHonouredLoyalty { get; set; } = 0;

    /// <summary>Landings a client would rather the seat could show: a firm landing, in feet
    /// per minute.</summary>
    public double FirmLandingFpm { get; set; } = 400;

    /// <summary>Bounce-backs a client remembers the airport for.</summary>
    public int BouncesRemembered { get; set; } = 2;
}
