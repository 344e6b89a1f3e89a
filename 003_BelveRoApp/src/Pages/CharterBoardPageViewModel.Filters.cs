/*
 * The board's mode and search filters and the small pieces its list and dialogs read. A mode keeps
 * the own-fleet charters, the freelance work, or the charters from clients flown before; the search
 * keeps the jobs whose client, company, operator and route hold every word typed. CategoryOf is
 * the aircraft class a job is sized by. Count is how many jobs one "when" choice would show with
 * every other filter as it stands. OpenPendingRegion opens the region a view asked for once the
 * regions are read, and LegLines sets a multi-leg job's times under its booking question.
 */
using Microsoft.Extensions.Logging;
using BelveRo.App.Controls;
using BelveRo.Core.Domain;
using BelveRo.Core.Trips;
using BelveRo.Data.Views;

namespace BelveRo.App.Pages;

public sealed partial class CharterBoardPageViewModel
{
    public bool IsFreelanceMode => Mode == "Freelance";

    public bool IsPastMode => Mode == "Past";

    /// <summary>Whether a job is picked.</summary>
    public bool HasSelection => SelectedJobId is not null;

    /// <summary>The airport filter's words, empty without one.</summary>
    public string AirportFilterText => AirportFilter is { } airport ? "At " + airport : "";

    /// <summary>Whether a job belongs to the board's current mode.</summary>
    private bool InMode(Trip j) => Mode switch
    {
        "Own" => !j.IsFreelance,
        "Freelance" => j.IsFreelance,
        "Past" => !j.IsFreelance && _relations.ContainsKey(j.Id),
        _ => true,
    };

    /// <summary>Whether a job holds every word of the search.</summary>
    private bool Matches(Trip j)
    {
        if (string.IsNullOrWhiteSpace(SearchText)) return true;
        var text = string.Join(' ', j.ClientName, j.ClientCompany ?? "", j.OperatorName ?? "", Itinerary.Route(j, " "));
        return SearchText.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .All(w => text.Contains(w, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The class a job is sized by: the operator's aircraft on freelance work, else the class the client wants.</summary>
    private static AircraftClass CategoryOf(Trip j, IReadOnlyDictionary<string, AircraftType>? types) =>
        j.IsFreelance && j.OperatorAircraftType is { } name && types?.GetValueOrDefault(name) is { } type ? type.Class : j.MinClass;

    /// <summary>How many jobs the "when" choice would show, every other filter as it stands.</summary>
    private int Count(DateTime now, string when) =>
        _all.Count(x => Passes(x, now, "when") && InWhenOf(when, x.Job, now));

    /// <summary>Opens the region a view named, alone or added to those shown, once it is among the regions read.</summary>
    private void OpenPendingRegion()
    {
        if (_openRegion is not { } id || RegionList.FirstOrDefault(r => r.Id == id) is not { } region) return;
        _openRegion = null;
        if (!_openRegionAdded) ChooseRegions([region]);
        else if (!ChosenRegions.Any(r => r.Id == id)) AddRegion(region);
    }

    /// <summary>The page's rules change with the mode (the Contracts tab has its own): the help panel reads them again.</summary>
    private void Ruled()
    {
        OnPropertyChanged(nameof(HowItWorks));
        OnPropertyChanged(nameof(HasHowItWorks));
    }

    /// <summary>Redraws the board's map: the regions to pick from, the chosen ones lit, and the rhythm line of the
    /// market in view. A newer refresh wins.</summary>
    private async Task RefreshOverlayAsync()
    {
        var seq = ++_overlaySeq;
        try
        {
            var picks = await MapScenes.RegionPicksAsync(_board, await RegionsAsync());
            if (seq != _overlaySeq) return;
            EarthLayer(new MapOverlay([], [], picks, [.. ChosenRegions.Select(r => r.Id)], _options.NearbyOriginMaxNm));
            OverlayStatus = "";
            await RefreshRhythmLineAsync(picks);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "The board's map couldn't be read");
            if (seq == _overlaySeq) OverlayStatus = "The map's regions couldn't be read: " + ex.Message;
        }
    }

    /// <summary>The From and To picks changed: the list's view (search, regions or near me) reads them again.</summary>
    private void PlayerChanged() => OnPropertyChanged(nameof(ListView));

    /// <summary>
    /// The picked job's cabin requests, marked against the jet (freelance work against none), read
    /// once per job and aircraft and kept; a failed read leaves the row without marks.
    /// </summary>
    private async Task LoadRequestMarksAsync(CharterRow row)
    {
        var aircraft = _all.FirstOrDefault(x => x.Job.Id == row.Id).Job is { IsFreelance: false } ? _jetId : null;
        if (!_requestMarks.TryGetValue((row.Id, aircraft), out var marks))
        {
            try
            {
                marks = [.. (await _cabin.JobRequestsAsync(row.Id, aircraft)).Select(RequestMark.Of)];
                _requestMarks[(row.Id, aircraft)] = marks;
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "The job's cabin requests couldn't be read");
                return;
            }
        }
        row.RequestMarks = marks;
    }

    /// <summary>The client's business card on their job, when the company holds it; else null.</summary>
    private BusinessCard? CardOf(Trip j)
    {
        if (j.ClientId is not { } client || !_relations.TryGetValue(j.Id, out var r) || r.CardCollectedUtc is not { } got)
            return null;
        return new BusinessCard(client, CardDesigns.For(client, j.ClientCompany ?? "", j.ClientName), j.ClientName,
            j.ClientCompany ?? "", j.OriginIcao, Tones.ClientGroup(j.ClientGroup),
            r.IsDormant ? new Chip("Won't fly with you", "Bad", "IconClose") : new Chip($"Loyal · {r.Loyalty:0}", "Good", "IconHeart"),
            "“" + (r.CardWords ?? Core.Reputation.LoyalWords.Say(null, client, j.ClientGroup)) + "”",
            "Card received " + got.ToString("d MMM yyyy", Formats.Usd));
    }

    /// <summary>What the client remembers of flying with the company, from the job's dossier; none on a failed read.</summary>
    private async Task<IReadOnlyList<DossierReason>> RememberedAsync(Guid jobId)
    {
        try
        {
            return (await _dossier.DossierForAsync(jobId))?.Why.Where(r => r.Kind == DossierKind.Memory).ToList() ?? [];
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "The client's memories couldn't be read for the booking question");
            return [];
        }
    }

    /// <summary>The client's memories under the booking question, one line each; empty when there are none.</summary>
    private static string Remembered(string client, IReadOnlyList<DossierReason> rows) =>
        rows.Count == 0 ? "" : $"\n\n{client} remembers:\n" + string.Join("\n", rows.Select(r => $"{r.Label}: {r.Text}"));

    /// <summary>A multi-leg job's times, one line a leg, under the booking question; empty for one leg.</summary>
    private static string LegLines(IReadOnlyList<LegTimeCell> lines) =>
        lines.Count == 0 ? "" : "\n\n" + string.Join("\n", lines.Select(l => $"{l.Number}. {l.Route}: {l.Departs}, {l.ArriveBy}"));
}
