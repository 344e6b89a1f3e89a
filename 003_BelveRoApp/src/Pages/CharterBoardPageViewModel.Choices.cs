/*
 * The board's aircraft filter choices and its test hook. AircraftChoices starts with the two fixed
 * ways (any type, then the types native in the simulator) and each load adds the freelance types
 * on offer after them. LoadsForTest counts the loads that ran all the way through.
 */
using System.Collections.ObjectModel;

namespace BelveRo.App.Pages;

public sealed partial class CharterBoardPageViewModel
{
    /// <summary>The Aircraft filter's choices: the two fixed ways, then the freelance types on offer.</summary>
    public ObservableCollection<string> AircraftChoices { get; } = [AnyAircraft, NativeAircraft];

    /// <summary>How many loads ran all the way through, for the tests.</summary>
    internal int LoadsForTest { get; private set; }
}
