using BelveRo.App.Ramp;
using BelveRo.Core.Facilities;

namespace BelveRo.App;

/// <summary>
/// The ramp agents' view of the stand systems: the base's switches and the
/// player's own setting for stands.
/// </summary>
internal sealed class AgentStandGate : IStandGate
{
    private readonly GameSettings _settings;
    private readonly FacilityOptions _options;

    public AgentStandGate(GameSettings settings, FacilityOptions options)
    {
        _settings = settings;
        _options = options;
    }

    public bool On =>
        RampTrafficGate.Offers(_settings.Loaded, _options.Stands.Enabled) && PlayerSettings.Load().StandsOn;

    public bool MarshallerOffered => RampTrafficGate.Offers(_settings.Loaded, _options.Stands.Marshaller);

    public bool ConesOffered => RampTrafficGate.Offers(_settings.Loaded, _options.Stands.Cones);
}
