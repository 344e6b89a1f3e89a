/*
 * Shapes cabin and ground-service data into display records: cabin cards grouped per aircraft, and
 * per-leg service rows with an arrival FBO choice. The records derive their flags from their own
 * strings. The leg view is the only observable type, and picking an arrival FBO passes the leg id
 * and facility id to a callback given at construction.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelveRo.App;
using BelveRo.Core;
using BelveRo.Core.Cabin;
using BelveRo.Core.Events;
using BelveRo.Data;
using BelveRo.Data.Views;
using BelveRo.Sim;

namespace BelveRo.App.Pages;

// One cabin card — the aircraft, its condition, and the questions it asks.
public sealed record CabinCardRow(Guid AircraftId, string Registration, CabinItem Item, string Name, string Detail, Chip State, string Action, string Question, string Blocker, bool CanPause, string PauseLabel, bool PlanRunning, string ResumeQuestion)
{
    public bool HasAction => Action.Length > 0;

    /// <summary>
    /// A card is actionable only when it has an action and an empty blocker.
    /// </summary>
    public bool CanAct => HasAction && Blocker.Length == 0;
}

// Everything stocked on board, by aircraft, with the question each one asks and the plan under way.
public sealed record CabinBlock(Guid AircraftId, string Registration, IReadOnlyList<CabinCardRow> Rows, string Note, string CleanLine, bool CleanWhenDue, bool CanClean, string CleanBlocker);

public sealed record ServiceRowView(Guid LegId, CabinRequest Request, string Name, string Why, string Price, Chip Mark, bool CanBook, bool Booked)
{
    /// <summary>
    /// Booked rows offer cancellation and unbooked rows offer booking.
    /// </summary>
    public string Action => Booked ? "Cancel" : "Book";
}

// One leg on the work list — the arrival FBO choice an operator can revisit.
public sealed partial class ServiceLegView : ObservableObject
{
    private bool _loading;

    public ServiceLegView(Guid legId, string route, IReadOnlyList<ServiceRowView> rows, IReadOnlyList<FboChoiceView> fbos, FboChoiceView? chosen, Func<Guid, string, Task> choose)
    {
        LegId = legId;
        Route = route;
        Rows = rows;
        Fbos = fbos;
        // Setting the backing field instead of the property keeps the initial choice from running
        // the change handler and calling the callback.
        _arrivalFbo = chosen;
        _choose = choose;
    }

    public Guid LegId { get; }

    public string Route { get; }

    public IReadOnlyList<ServiceRowView> Rows { get; }

    public IReadOnlyList<FboChoiceView> Fbos { get; }

    /// <summary>
    /// The picker shows only when facilities exist and some row asks the FBO for catering or
    /// customs.
    /// </summary>
    public bool HasFbos => Fbos.Count > 0 && Rows.Any(r => r.Request is CabinRequest.FullCatering or CabinRequest.LightCatering or CabinRequest.CustomsAtFbo);

    private readonly Func<Guid, string, Task> _choose;

    [ObservableProperty] private FboChoiceView? _arrivalFbo;

    async partial void OnArrivalFboChanged(FboChoiceView? value)
    {
        // A cleared selection is ignored. Otherwise the leg id and the chosen facility's Id go to
        // the callback, and other picks are ignored until its work ends.
        if (_loading || value is null) return;
        _loading = true;
        try
        {
            await _choose(LegId, value.Id);
        }
        finally
        {
            _loading = false;
        }
    }
}
