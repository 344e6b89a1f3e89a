/*
 * The board's aircraft filter choices and its test hook. AircraftChoices starts with the two fixed
 * ways (any type, then the types native in the simulator) and each load adds the freelance types
 * on offer after them. LoadsForTest counts the loads that ran all the way through. The fit
 * check's scope holds what one load read, for EvaluateFit, FirstBlocker and IsLasting.
 */
using System.Collections.ObjectModel;
using BelveRo.Core.Cabin;
using BelveRo.Core.Charters;
using BelveRo.Core.Trips;
using BelveRo.Core.Domain;
using BelveRo.Data;

namespace BelveRo.App.Pages;

public sealed partial class CharterBoardPageViewModel
{
    /// <summary>The Aircraft filter's choices: the two fixed ways, then the freelance types on offer.</summary>
    public ObservableCollection<string> AircraftChoices { get; } = [AnyAircraft, NativeAircraft];

    /// <summary>How many loads ran all the way through, for the tests.</summary>
    internal int LoadsForTest { get; private set; }

    /// <summary>What one load read, for judging each job against the player's aircraft and standing.</summary>
    private sealed partial class oq
    {
        internal CharterBoardPageViewModel owner = null!;
        internal IReadOnlyDictionary<Guid, double?> away = new Dictionary<Guid, double?>();
        internal double reach;
        internal Aircraft? jet;
        internal double? pilotFromJet;
        internal TailCabin? tail;
        internal IReadOnlyDictionary<Guid, LuggageVerdict> bags = new Dictionary<Guid, LuggageVerdict>();
        internal IReadOnlyDictionary<string, AircraftType> types = new Dictionary<string, AircraftType>();
        internal PilotState pilot = null!;
        internal ReputationState rep = null!;
        internal HashSet<string> nowOnly = new(StringComparer.Ordinal);
        internal DateTime at;
    }
}
