/*
 * Decides whether ramp traffic and its marshaller and cones switches are offered. It passes four
 * inputs to RampTrafficGate.Offers: the game settings, one facility option flag, the player's
 * developer-tools choice and, only with those tools on, the admin role. Each property loads the
 * player's settings again on every read. On adds the player's own StandsOn switch to Offered.
 */
using BelveRo.Core.Facilities;

namespace BelveRo.App.Ramp;

/// <summary>Where the ramp-traffic switches stand for the player.</summary>
public interface IStandGate
{
    /// <summary>Whether ramp traffic is on.</summary>
    bool On { get; }

    /// <summary>Whether the marshaller switch is shown. Follows <see cref="On"/> by default.</summary>
    bool MarshallerOffered => On;

    /// <summary>Whether the cones switch is shown. Off by default.</summary>
    bool ConesOffered => false;
}

/// <summary>
/// Whether the player is allowed their ramp traffic. The player's settings are read afresh on every
/// look, and the server's role is only asked when developer tools are on.
/// </summary>
public sealed class StandGate : IStandGate
{
    private GameSettings _settings;
    private FacilityOptions _options;
    private RampTrafficGate _ramp;

    public StandGate(GameSettings settings, FacilityOptions options, RampTrafficGate ramp)
    {
        _settings = settings;
        _options = options;
        _ramp = ramp;
    }

    /// <summary>Whether ramp traffic is offered at all.</summary>
    public bool Offered
    {
        get
        {
            // Loaded on each read, so a changed developer-tools choice counts on the next look.
            var player = PlayerSettings.Load();
            // With developer tools off, the role goes in as null and the server is never asked.
            // With them on, a known Admin value is used, and only a null one triggers the blocking
            // AskRole.
            return RampTrafficGate.Offers(_settings.Loaded, _options.Stands.Enabled,
                player.DeveloperTools, player.DeveloperTools ? _ramp.Admin ?? AskRole() : null);
        }
    }

    /// <summary>Offered, and the player's switch on. The switch is read live, so a change takes hold
    /// the next time a view loads.</summary>
    public bool On => Offered && PlayerSettings.Load().StandsOn;

    /// <summary>Whether the marshaller switch is shown.</summary>
    public bool MarshallerOffered
    {
        get
        {
            var player = PlayerSettings.Load();
            // Checks the Marshaller option instead of following On, replacing the interface
            // default.
            return RampTrafficGate.Offers(_settings.Loaded, _options.Stands.Marshaller,
                player.DeveloperTools, player.DeveloperTools ? _ramp.Admin ?? AskRole() : null);
        }
    }

    /// <summary>Whether the cones switch is shown.</summary>
    public bool ConesOffered
    {
        get
        {
            var player = PlayerSettings.Load();
            // Same check, against the Cones option.
            return RampTrafficGate.Offers(_settings.Loaded, _options.Stands.Cones,
                player.DeveloperTools, player.DeveloperTools ? _ramp.Admin ?? AskRole() : null);
        }
    }

    /// <summary>Ask the server for the role (asked only with the developer tools on); null until it answers.</summary>
    private bool? AskRole() => _ramp.AskAdmin(developerTools: true);
}
