/*
 * The player's own settings for this machine, in settings.json in the data folder: the look, the
 * links and switches, the maps' choices and which server the shared world is on (ServerUrl, which
 * the agent reads from the same file). Load reads the file afresh each time, so a switch saved by
 * one screen counts in the next read anywhere; a file that won't parse is taken back from its last
 * good copy through SafeFile, and a missing one gives the defaults. Save writes the whole instance
 * through SafeFile. Names are written as they stand (PascalCase). No WPF here: the agent compiles
 * this file in too.
 */
using System.IO;
using System.Text.Json;

namespace BelveRo.App;

/// <summary>What the player chose on this machine, kept across runs.</summary>
public sealed class PlayerSettings
{
    /// <summary>The shared world's address; empty means the built-in one.</summary>
    public string ServerUrl { get; set; } = "";

    /// <summary>The interface's look: "Midnight" or "Soft".</summary>
    public string Theme { get; set; } = "Midnight";

    /// <summary>The accent palette's key (ThemePalette).</summary>
    public string AccentPalette { get; set; } = "";

    /// <summary>The release manifest's address; empty means the built-in one.</summary>
    public string UpdateManifestUrl { get; set; } = "";

    /// <summary>SimBrief's flight-plan fetcher's address; empty means the built-in one.</summary>
    public string SimBriefUrl { get; set; } = "";

    public bool DeveloperTools { get; set; }

    // The links to the simulator, the tablet and the agent.
    public bool EfbLinkOff { get; set; }
    /// <summary>The release the player put the tablet app's install off at.</summary>
    public string? EfbLaterAt { get; set; }
    public bool SimAgentOn { get; set; } = true;
    /// <summary>The accounts (keyed by AgentSetup) the agent was linked for on this machine.</summary>
    public List<string> SimAgentLinked { get; set; } = [];

    // Stands, the marshaller and ramp traffic; each turns itself off with a reason when it must.
    public bool StandsOn { get; set; } = true;
    public bool StandMarshallerOn { get; set; } = true;
    public bool RampTrafficOn { get; set; } = true;
    public string? RampTrafficOffReason { get; set; }
    public bool RampTrafficKeepOnTaxi { get; set; }

    // The charter board.
    public bool BoardFiltersOpen { get; set; }
    public bool BoardMapAllRoutes { get; set; }
    /// <summary>The board's chosen markets, by id, in the player's order.</summary>
    public List<string> BoardRegions { get; set; } = [];
    public bool BoardMapTraffic { get; set; }
    public bool BoardMapVatsim { get; set; }
    public bool BoardMapRegions { get; set; }
    public bool BoardMapBusy { get; set; }
    public bool BoardMapFleet { get; set; }
    public bool BoardMapClients { get; set; }
    public bool HomeMapFleet { get; set; } = true;
    public bool HomeMapClients { get; set; } = true;
    /// <summary>Each page's chosen map layers (EarthLayer flags); null until the player picks.</summary>
    public Dictionary<string, int>? EarthLayers { get; set; }

    // The globe.
    public string EarthLook { get; set; } = "";
    public bool EarthOnPainter { get; set; }
    public bool EarthBorders { get; set; } = true;
    public bool EarthCities { get; set; } = true;
    public bool EarthUrban { get; set; }
    public bool EarthRoads { get; set; }
    public double EarthHeading { get; set; }
    public double EarthBank { get; set; }
    public double EarthTilt { get; set; }

    /// <summary>The analytics page's period (a ChartPeriod name).</summary>
    public string AnalyticsPeriod { get; set; } = "";

    // The old shape kept these here; AccountSettings copies them once into the account's own file.
    public string SimBriefIdentity { get; set; } = "";
    public DateTime LastSeenActivityUtc { get; set; }

    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    private static string PathName => Path.Combine(AppPaths.DataDirectory, "settings.json");

    /// <summary>Reads the file as it is now; defaults when there is none.</summary>
    public static PlayerSettings Load()
    {
        var path = PathName;
        // A missing file may still have a temp left by a save cut off before its rename.
        if (!File.Exists(path)) return SafeFile.Recover<PlayerSettings>(path) ?? new();
        return Read(path);
    }

    private static PlayerSettings Read(string path)
    {
        try
        {
            return JsonSerializer.Deserialize<PlayerSettings>(File.ReadAllText(path)) ?? new();
        }
        catch (JsonException problem)
        {
            return SafeFile.Recover<PlayerSettings>(path, problem) ?? new();
        }
    }

    public void Save()
    {
        var path = PathName;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var text = JsonSerializer.Serialize(this, Indented);
        lock (Gate) SafeFile.Write(path, text);
    }
}
