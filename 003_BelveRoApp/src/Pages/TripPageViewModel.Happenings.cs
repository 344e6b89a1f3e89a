/*
 * Runs the passenger-message, ride-along and weather parts of the trip page, refreshing its bound
 * properties from the trip service and the dossier. A tablet answer is checked against the open
 * card, sent through DecideAsync, and followed by a full page reload. When the result leaves open
 * whether the answer was taken, GoneAsync reads the happening again. The rider and weather loaders
 * each pick the trip's next leg and rebuild their lists from scratch, so stale rows never survive
 * a reload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Domain;
using BelveRo.Core.Happenings;
using BelveRo.Core.Trips;
using BelveRo.Core.Weather;
using BelveRo.Data;

namespace BelveRo.App.Pages;

public sealed partial class TripPageViewModel : PageViewModel
{
    /// <summary>An answer sent from the tablet: the open card it names, the option it picked, and what came of it.</summary>
    public async Task<(bool Taken, string Note)> AnswerFromTabletAsync(string target, string choice)
    {
        // Refuses while the page's own answer command is running, so two answers are never sent at
        // once.
        if (((IAsyncRelayCommand)AnswerHappeningCommand).IsRunning)
            return (false, "The Trip page is answering it now.");
        if (!Guid.TryParse(target, out var id))
            return (false, "That message has changed: look at it again.");

        var open = _clientMessages?.Open;
        // The cached card is reused only when its id matches and its answer deadline is no more
        // than AnswerUnreadWithin away; otherwise the happening is read fresh.
        HappeningCard? card = open is not null && open.Id == id && open.AnswerByUtc - AppClock.UtcNow <= AnswerUnreadWithin ? open : null;
        if (card is null)
        {
            try
            {
                card = await _trips.HappeningAsync(default);
                _clientMessages?.Seen(card, AppClock.UtcNow);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Reading the client's message for the tablet failed");
                return (false, "Couldn't read the message: " + ex.Message);
            }
            // Runs even when the read returned null, so the page shows the closed state before the
            // refusal is returned.
            ShowHappening(card);
            ReadClientMessage();
            if (card is null)
                return (false, "That message is closed: answered, or its time ran out.");
            if (id != card.Id)
                return (false, "That message has changed: look at it again.");
        }

        // The tablet sends the choice's enum name, compared ignoring case; an option not on this
        // card is refused.
        var option = card.Options.FirstOrDefault(o => string.Equals(o.Choice.ToString(), choice, StringComparison.OrdinalIgnoreCase));
        if (option is null)
            return (false, "That answer isn't offered now.");

        var (taken, note) = await DecideAsync(card, option.Choice);
        _toasts.Show(taken ? "Answered from the tablet" : "The tablet's answer wasn't taken", option.Label + ": " + note, typeof(TripPageViewModel), "Trip page", null);
        // Reloads the page whether or not the answer was taken, so both views show the trip's new
        // state.
        await LoadAsync(false);
        return (taken, note);
    }

    /// <summary>Sends the answer; when the result doesn't say whether it was taken, the card being gone says it was.</summary>
    async Task<(bool Taken, string Note)> DecideAsync(HappeningCard card, HappeningChoice c)
    {
        HappeningResult result;
        try
        {
            result = await _trips.DecideHappeningAsync(card.Id, c, default);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Answering the happening failed");
            Message = "Couldn't send the answer: " + ex.Message;
            // Message is set first, so the page and the tablet get the same error text.
            return (false, Message);
        }

        // A settlement note takes precedence over the result's own note.
        Message = result.Settlement?.Note ?? result.Note;
        // GoneAsync is awaited only when Taken is null.
        bool taken = result.Taken ?? await GoneAsync(card.Id);
        if (taken)
            _clientMessages?.Answered(card,
                result.Note is { Length: > 0 } note ? note : "answered: " + card.Options.First(o => o.Choice == c).Label,
                AppClock.UtcNow);
        ReadClientMessage();
        return (taken, Message);
    }

    /// <summary>Whether the card is no longer the trip's open happening; a failed read counts as gone.</summary>
    async Task<bool> GoneAsync(Guid id)
    {
        try
        {
            var card = await _trips.HappeningAsync(default);
            return card is null || card.Id != id;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Reading the happening after its answer failed");
            // Treating a failed read as gone means the answer is then reported as taken.
            return true;
        }
    }

    async Task LoadHappeningAsync()
    {
        // On a failed read, card stays null and the page shows no open happening.
        HappeningCard? card = null;
        try
        {
            card = await _trips.HappeningAsync(default);
            _clientMessages?.Seen(card, AppClock.UtcNow);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Reading the trip's happening failed");
        }
        ShowHappening(card);
        ReadClientMessage();
    }

    /// <summary>The pilots who can ride along on the next leg.</summary>
    async Task LoadRidersAsync()
    {
        IReadOnlyList<LegRiders> riders;
        try
        {
            riders = await _trips.RidersAsync(default);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "The legs' riders couldn't be read");
            // An empty list means no leg matches below, so the rider list is cleared and the note
            // is empty.
            riders = Array.Empty<LegRiders>();
        }

        var next = _trip is null ? null : TripRules.NextLeg(_trip);
        // Riders are matched to the next leg by id; with no trip or no next leg, nothing is shown.
        var leg = next is null ? null : riders.FirstOrDefault(r => r.LegId == next.Id);
        _riderLeg = leg?.LegId;
        RiderChoices.Clear();
        foreach (var pilot in leg?.Pilots ?? Array.Empty<RiderRow>())
            RiderChoices.Add(new RiderChoice(pilot.CrewId, pilot.Name, pilot.AtIcao, pilot.There, pilot.Riding));
        // Only pilots already marked as riding are kept, and they are set before ShowManifest
        // runs.
        _riderNames = leg?.Pilots.Where(p => p.Riding).Select(p => p.Name).ToList() ?? new List<string>();
        HasRiderLeg = leg is not null;
        RidersNote = leg is null ? ""
            : leg.Pilots.Count == 0 ? $"None of your pilots is at {leg.FromIcao} to take along."
            : $"{leg.Seats} seats; they ride free and land with you.";
        ShowManifest();
    }

    /// <summary>METARs and TAFs for the next leg's airports, with warnings read against departure and arrival windows.</summary>
    async Task LoadWeatherAsync(Core.Domain.Trip t)
    {
        var leg = TripRules.NextLeg(t);
        if (leg is null)
        {
            // With no next leg left, both texts are cleared.
            WeatherReport = WeatherWarnings = "";
            HasWeatherWarnings = false;
            return;
        }

        var airports = WeatherAirports(leg, _ofp?.AlternateIcao);
        var (metars, tafs, notes) = await _dossier.WeatherAsync(airports, default);

        // Departure is the leg's ready time if it is still ahead, otherwise now.
        DateTime departure = TripRules.ReadyFromUtc(t, leg) is { } ready && ready > AppClock.UtcNow ? ready : AppClock.UtcNow;
        // The OFP's planned block comes first (95 minutes gives 1.583 h). Next is the itinerary
        // entry at Stop − 1, with a null Stop taken as the first entry. The trip estimate is the
        // last resort.
        double blockHours = leg.OfpPlannedBlockMinutes is { } minutes
            ? minutes / 60d
            : Itinerary.Of(t).ElementAtOrDefault((leg.Stop ?? 1) - 1) is { } itineraryLeg ? itineraryLeg.BlockHours : t.EstimatedBlockHours;
        DateTime arrival = departure.AddHours(blockHours);

        var report = new List<string>();
        var warnings = new List<string>();
        foreach (var icao in airports)
        {
            if (metars.TryGetValue(icao, out var metar))
                report.Add($"{(notes.TryGetValue(icao, out var note) ? $"{icao}: no METAR; {note}: " : "")}{metar.Raw}  [{metar.Category.ToString().ToUpperInvariant()}]");
            else
                report.Add($"{icao}: no METAR");
            // metar stays null when TryGetValue fails, so a missing METAR adds no warnings.
            if (metar is not null)
                warnings.AddRange(WeatherRules.Warnings(metar, AppClock.UtcNow, _weatherOptions));

            if (tafs.TryGetValue(icao, out var taf))
            {
                report.Add(taf.Raw);
                // The departure airport is checked from one hour before to one hour after
                // departure. Every other airport, including the alternate, is checked from one
                // hour before to two hours after arrival. Departing 14:00 with 1.5 h block gives
                // 14:30 to 17:30.
                var (from, to) = icao == leg.FromIcao
                    ? (departure.AddHours(-1d), departure.AddHours(1d))
                    : (arrival.AddHours(-1d), arrival.AddHours(2d));
                warnings.AddRange(WeatherRules.Warnings(taf, from, to, _weatherOptions));
            }
        }

        ShowWeatherCards(leg, airports, metars, tafs, notes);
        WeatherReport = string.Join(Environment.NewLine, report);
        HasWeatherWarnings = warnings.Count > 0;
        // Repeated warnings are collapsed, and each remaining one is put on its own line with a ⚠
        // prefix.
        WeatherWarnings = warnings.Count != 0
            ? "⚠ " + string.Join(Environment.NewLine + "⚠ ", warnings.Distinct())
            : "No weather warnings for this leg.";
    }
}
