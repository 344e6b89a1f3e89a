namespace BelveRo.Core.Clients;

/// <summary>
/// Client memory knobs (§11.39.1) — the appsettings <c>ClientMemory</c> section. Off, nothing changes
/// (§6.50); on, what a client remembers leans the next booking.
/// </summary>
public sealed class ClientMemoryOptions
{
    /// <summary>The appsettings section name.</summary>
    public const string SectionName = "ClientMemory";

    /// <summary>Master switch: a client remembers how a jurisdiction treated them; their next booking
    /// turns on the honour factors (§11.39).</summary>
    public bool Enabled { get; set; }

    /// <summary>The fewest completed trips read before a repeat can be found (§11.39.1).</summary>
    public int MinTrips { get; set; } = 3;

    /// <summary>The trips a repeat recurs within (§11.39.1) — pair-defined, so no new state.</summary>
    public int LookBackTrips { get; set; } = 5;

    /// <summary>The same complaint on that many of those establishes a repeat (§11.39.1).</summary>
    public int MinRepeats { get; set; } = 2;

    /// <summary>The loyalty per honoured thing (§11.39.1).</summary>
    public double HonouredLoyalty { get; set; } = 1;

    /// <summary>The loyalty lost per remembered want going unmet (§11.39.1) — stock loses nothing here,
    /// so each honoured thing is a pure gain.</summary>
    public double NotHonouredLoyalty { get; set; } = 0;

    /// <summary>Landings a client would rather the seat could show (§11.39.1): a firm landing, in feet
    /// per minute (§13.77).</summary>
    public double FirmLandingFpm { get; set; } = 400;

    /// <summary>Bounce-backs a client remembers the airport for (§11.39.1).</summary>
    public int BouncesRemembered { get; set; } = 2;
}
