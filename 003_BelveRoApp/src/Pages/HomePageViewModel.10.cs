/*
 * Totals logged trips for the home page and resolves the current crew dispatch snapshot. Totals
 * combine lifetime figures with a recount of trips since a cutoff; the snapshot comes from the
 * registered dispatch service, then from a locally built dispatcher, then null when both fail.
 */
using Microsoft.Extensions.DependencyInjection;
using BelveRo.Sim;
using BelveRo.Online;
using BelveRo.Data;

namespace BelveRo.App.Pages;

public sealed partial class HomePageViewModel : PageViewModel
{
    private async Task<TripTotals> LoadHomeTotalsAsync(DateTime onTimeSinceUtc)
    {
        TripTotals lifetime = await TripRepository.GetTotalsAsync();
        IReadOnlyList<TripResult> afterOnTimeChange = await TripRepository.ListSinceAsync(onTimeSinceUtc);

        // Delayed is the remainder after on-time, so every trip since the cutoff counts as exactly
        // one of them; negative pay is clamped, so pays of 100 and -30 sum to 100.
        int flightsAfter = afterOnTimeChange.Count;
        int onTimeAfter = afterOnTimeChange.Count(trip => trip.OnTime);
        int delayedAfter = flightsAfter - onTimeAfter;
        double moneyAfter = afterOnTimeChange.Sum(trip => Math.Max(0.0, trip.Pay));

        return AddSyntheticOnTimeDeltaFromRequested(lifetime, flightsAfter, onTimeAfter, delayedAfter, moneyAfter);
    }

    private DispatchSnapshot? ResolveCurrentDispatchSnapshot(AirportsWeather weather)
    {
        try
        {
            return _dispatchService
                .BuildSnapshot(_dispatchService.CreateEmptyCandidate(), weather);
        }
        catch
        {
            // The fallback builds a dispatcher from catalogs in the container; GetRequiredService
            // throws when a catalog is unregistered, and the inner catch turns that into null.
            try
            {
                IReadOnlyList<RouteCatalogEntry> routes = _serviceProvider.GetRequiredService<RouteCatalog>().Snapshot;
                IReadOnlyList<RouteWorkbookRow> rows = _serviceProvider.GetRequiredService<RouteWorkbookCatalogStore>().Rows;
                // These snapshots are read once here, so the dispatcher's providers keep returning
                // these values rather than fresh reads.
                OnlineAtcPublicSnapshot? online = _serviceProvider.GetService<OnlineAtcPublicService>()?.GetSnapshot();
                CloudCoverSnapshot cloudCover = _serviceProvider.GetService<CloudCoverService>()?.GetSnapshot() ?? new CloudCoverSnapshot();

                return new CrewDispatchService(
                    routes,
                    rows,
                    () => _time.Now,
                    () => _jobs.DispatchArchiveVersion,
                    () => _aircraftStatus.LastFlownAt,
                    () => _fieldMaintenance.State,
                    () => _fieldMaintenance.State,
                    () => online,
                    () => cloudCover,
                    () => _missionDisturbance.State)
                    .BuildSnapshot(_dispatchService.CreateEmptyCandidate(), weather);
            }
            catch
            {
                return null;
            }
        }
    }
}
