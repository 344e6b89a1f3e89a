/*
 * Loads the home page's guide. Until the player hides it or settles FirstDay.DoneAfterTrips
 * trips, it is the first day's path, read from the active trip, the bookings, the SimBrief
 * identity and whether the first report was read; after that it is the milestones. A read that
 * fails counts as not done, so the guide never stops the page loading.
 */
using Microsoft.Extensions.Logging;
using BelveRo.Core.Domain;

namespace BelveRo.App.Pages;

public sealed partial class HomePageViewModel
{
    /// <summary>Rebuilds the guide: the first day's steps while they run, the milestones after.</summary>
    private async Task LoadGuideAsync()
    {
        try
        {
            var account = AccountSettings.Load();
            var firstDay = !account.FirstDayHidden && _settled < FirstDay.DoneAfterTrips;
            IReadOnlyList<FirstDayStep> steps;
            if (firstDay)
            {
                var active = _activeTrip ?? await TryReadAsync(() => trips.GetActiveTripAsync());
                var bookings = await TryReadAsync(() => trips.BookingsAsync());
                var legs = active?.Legs ?? [];
                steps = FirstDay.Steps(new FirstDayFacts(
                    account.SimBriefIdentity.Length > 0,
                    active is not null,
                    bookings is { Count: > 0 },
                    legs.Any(l => l.Status == LegStatus.Dispatched),
                    legs.Any(l => l.Status == LegStatus.Flown),
                    _settled,
                    account.FirstReportReadUtc.HasValue));
            }
            else steps = FirstDay.Milestones(await MilestoneFactsAsync());
            Refill(Guide, steps);
            GuideIsFirstDay = firstDay;
            var done = steps.Count(s => s.Done);
            HasGuide = steps.Count > done;
            GuideTitle = firstDay ? "Your first day" : $"{done} of {steps.Count} done";
            GuideCount = $"{done} of {steps.Count}";
            GuideNext = steps.FirstOrDefault(s => s.IsNext)!;
            GuideShare = steps.Count == 0 ? 1 : (double)done / steps.Count;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "The guide couldn't be read");
        }
    }
}
