/*
 * Holds the settings for weighing where to pull in: named weight profiles, maps from archetype and
 * from group to profile names, a fallback profile, and drive limits. PullProfile.Worth values an
 * FBO by how far each of its five scores sits from a neutral 3, so an FBO scoring 3 everywhere is
 * worth 0 under any profile.
 */
using BelveRo.Core.Domain;

namespace BelveRo.Core.Facilities;

/// <summary>Settings for weighing which FBO to pull in at.</summary>
public sealed class PullOptions
{
    public bool Enabled { get; set; } = true;

    public int[] NightHours { get; set; } = [];

    /// <summary>Weight profiles by name.</summary>
    public Dictionary<string, PullProfile> Profiles { get; set; } = [];

    /// <summary>Archetype to profile.</summary>
    public Dictionary<string, string> ProfileByArchetype { get; set; } = [];

    /// <summary>Group to profile.</summary>
    public Dictionary<string, string> ProfileByGroup { get; set; } = [];

    /// <summary>Used when nothing above applies.</summary>
    public string DefaultProfile { get; set; } = "";

    public string SitesAnywhereProfile { get; set; } = "";

    /// <summary>Driving time, in minutes per mile.</summary>
    public double DriveMinutesPerMile { get; set; }

    /// <summary>Longest drive considered, in minutes.</summary>
    public double MaxDriveMinutes { get; set; }

    public double MaxPointsAboveDistance { get; set; }
}

/// <summary>How much each FBO score counts when weighing where to pull in.</summary>
public sealed class PullProfile
{
    /// <summary>
    /// Weights multiply each score's distance from 3. With only a line service weight of 2, a line
    /// service of 4.5 is worth 3 and one of 2 is worth -2.
    /// </summary>
    public double LineService { get; set; }
    public double PassengerAmenities { get; set; }
    public double PilotAmenities { get; set; }
    public double Facilities { get; set; }
    public double Csrs { get; set; }

    public double HurryPerMinute { get; set; }

    /// <summary>What an FBO is worth under this profile: each score's distance from 3, weighted.</summary>
    public double Worth(FboScores s) =>
        LineService * (s.LineService - 3)
        + PassengerAmenities * (s.PassengerAmenities - 3)
        + PilotAmenities * (s.PilotAmenities - 3)
        + Facilities * (s.Facilities - 3)
        + Csrs * (s.Csrs - 3);
}
