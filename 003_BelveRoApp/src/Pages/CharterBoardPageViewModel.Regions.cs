/*
 * Keeps the charter board's chosen market regions and the map's airport finder. ChooseRegions is
 * the one path that changes the chosen set; adding, removing, clearing, map taps and the found
 * market all call it. It rebuilds ChosenRegions, puts a combined choice into RegionChoices when
 * two or more regions are chosen, then sends change notices once and saves the ids to player
 * settings. RestoreRegions reloads the saved set without saving it again. The rhythm line is for
 * the market picked by RegionInView and is cached for RhythmKeep. The finder tries the typed text
 * as a code first, then as a name search.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using BelveRo.App.Controls;
using BelveRo.Core.Tracking;
using BelveRo.Data;

namespace BelveRo.App.Pages;

public sealed partial class CharterBoardPageViewModel
{
    // ── One market, or a few markets shown as one ───────────────

    /// Regions are chosen a few at a time; two or more show as one combined view.
    private void ChooseRegions(IReadOnlyList<BoardRegionChoice> regions)
    {
        // Drops entries that are not regions, such as the combined choice, and duplicates by Id:
        // [A, A, combined] becomes [A].
        var wanted = regions.Where(IsRegion).DistinctBy(r => r.Id).ToList();
        // An empty choice stores the current ids in _lastRegions before ChosenRegions is emptied
        // below.
        if (wanted.Count == 0 && ChosenRegions.Count > 0) _lastRegions = [.. ChosenRegions.Select(r => r.Id)];
        if (wanted.Count > 0 && OriginFilter == $"Here") OriginFilter = $"Anywhere";
        if (wanted.Count > 0) RegionsHint = "";
        _choosingRegions = true; // before anything that reloads
        try
        {
            ChosenRegions.Clear();
            foreach (var region in wanted) ChosenRegions.Add(region);
            // The old combined entry is kept so it can be removed after View has moved off it, and
            // so a View still pointing at it is recognised.
            var previous = _several;
        if (wanted.Count >= 2)
        {
            // The label counts the regions: three chosen give "3 regions".
            _several = new BoardRegionChoice(SeveralView, $"{wanted.Count} regions");
            // The combined entry goes in just before the first region entry, after any leading
            // non-region choices.
            RegionChoices.Insert(RegionChoices.TakeWhile(c => !IsRegion(c)).Count(), _several);
            View = _several;
        }
        else
        {
            _several = null;
            // One region becomes the view. With none, View falls back to RegionChoices[0] if it
            // was a region, the old combined entry or null; any other non-region view stays.
            View = wanted.Count == 1 ? wanted[0] : IsRegion(View) || View == previous || View is null
                ? RegionChoices[0] : View;
        }
        if (previous is not null) RegionChoices.Remove(previous);
        }
        finally { _choosingRegions = false; } // then announce what changed, once
        // These notices run after the flag is cleared, once for the whole change.
        OnPropertyChanged(nameof(HasChosenRegions));
        QuickChanged();
        FromChipsChanged();
        FiltersChanged();
        PlayerChanged();
        RememberRegions();
        // During a reset the choice is still saved, but the map and its overlay are left alone.
        if (_resetting) return;
        ViewMoved(View);
        RefreshOverlayAsync();
    }

    /// The markets watched are kept in the player's settings.
    private void RememberRegions()
    {
        if (_eventSearch is not null) return; // a search is not the player's markets
        var saved = ChosenRegions.Select(r => r.Id).ToList();
        var settings = PlayerSettings.Load();
        // Saving happens only when the ordered id list differs, so the same markets in the same
        // order write nothing, while a new order does write.
        if (settings.BoardRegions.SequenceEqual(saved)) return;
        settings.BoardRegions = saved;
        settings.Save();
    }

    /// The watched markets as they were left; with none remembered, all are watched.
    private void RestoreRegions()
    {
        // Saved ids that match no entry in RegionList are dropped here.
        var saved = Remembered(PlayerSettings.Load().BoardRegions, RegionList);
        if (saved.Count == 0 || ChosenRegions.Count > 0) return; // watch it all, then
        _choosingRegions = true;
        try
        {
            foreach (var region in saved) ChosenRegions.Add(region);
            if (saved.Count >= 2)
            {
                _several = new BoardRegionChoice(SeveralView, $"{saved.Count} regions");
                RegionChoices.Insert(RegionChoices.TakeWhile(c => !IsRegion(c)).Count(), _several);
                View = _several;
            }
            else View = saved[0];
        }
        finally { _choosingRegions = false; }
        // Unlike ChooseRegions, this raises no filter or player notices, saves nothing and does
        // not move the map.
        OnPropertyChanged(nameof(HasChosenRegions));
        QuickChanged();
        FromChipsChanged();
    }

    /// The remembered markets as the choices that mean them.
    internal static IReadOnlyList<BoardRegionChoice> Remembered(
        IEnumerable<string> ids, IEnumerable<BoardRegionChoice> regions)
    {
        // Grouping by Id keeps the first choice for each id, so duplicate ids cannot make
        // ToDictionary throw.
        var byId = regions.Where(IsRegion).GroupBy(r => r.Id)
            .ToDictionary(g => g.Key, g => g.First());
        // Keeps the saved order, collapses repeats and drops unknown ids: [B, A, B, X] with only A
        // and B known gives [B, A].
        return ids.Distinct().Select(id => byId.GetValueOrDefault(id)).OfType<BoardRegionChoice>().ToList();
    }

    /// Add a market (from the map's "+", or anywhere a region is wanted added).
    private void AddRegion(BoardRegionChoice region)
    {
        // A market that is already chosen leaves everything as it is.
        if (ChosenRegions.Any(r => r.Id == region.Id)) return;
        ChooseRegions([.. ChosenRegions, region]);
    }

    [RelayCommand]
    private void RemoveRegion(BoardRegionChoice? region)
    {
        // A null argument is ignored. Removing a market that is not chosen still runs
        // ChooseRegions with the same set.
        if (region is not null) ChooseRegions([.. ChosenRegions.Where(r => r.Id != region.Id)]);
    }

    [RelayCommand]
    private void ClearRegions() => ChooseRegions([]);

    internal void ChooseRegionsForTest(IReadOnlyList<BoardRegionChoice> regions) => ChooseRegions(regions);

    internal string? RegionOfForTest(string icao) =>
        _regions?.FirstOrDefault(r => r.Airports.Contains(icao))?.Id;

    /// <summary>
    /// Two names give "in North and East", three give "in North, East and West", and four or more
    /// give "in 4 regions".
    /// </summary>
    internal static string RegionsWhere(IReadOnlyList<string> names) => names.Count switch
    {
        0 => "",
        1 => $"in {names[0]}",
        <= 3 => $"in {string.Join(", ", names.Take(names.Count - 1))} and {names[^1]}",
        _ => $"in {names.Count} regions",
    };

    /// A map marker for the page: a market's "+" adds or removes that market,
    /// a marker the map knows opens its own page, and a market opens that market alone.
    private bool PickOnMap(string id)
    {
        if (id.StartsWith(AddRegionPrefix, StringComparison.Ordinal))
        {
            var addId = id[AddRegionPrefix.Length..];
            // On → off: tapping a lit market's "+" takes it out again.
            if (ChosenRegions.Any(r => r.Id == addId))
                ChooseRegions([.. ChosenRegions.Where(r => r.Id != addId)]);
            // ...otherwise the market is added to those shown.
            else if (RegionList.FirstOrDefault(r => r.Id == addId) is { } spare) AddRegion(spare);
            // The tap counts as handled even when the id after the prefix matches no market.
            return true;
        }

        // Markers that MapPicks can open are tried before markets, so they win over a market with
        // the same id.
        if (MapPicks.Open(_navigator, id)) return true;
        if (RegionList.FirstOrDefault(r => r.Id == id) is { } region)
        {
            // A market tapped from the contracts list shows the own view.
            Mode = Mode == "Contracts" ? "Own" : Mode;
            ChooseRegions([region]);
            return true;
        }
        return false;
    }

    /// The market the board is about: the first chosen one, else the view's own
    /// market, else the one nearest the jet within reach — nothing otherwise.
    internal static string? RegionInView(IReadOnlyList<string> chosen, string? viewId,
        (double Latitude, double Longitude)? jet,
        IReadOnlyList<MapRegionPick> picks, double reachNm)
    {
        if (chosen.Count > 0) return chosen[0];
        // The view's id counts only when it is non-empty, does not start with '@' and is one of
        // the picks.
        if (viewId is { Length: > 0 } id && !id.StartsWith('@') && picks.Any(p => p.Id == id)) return id;
        // The last fallback is the market nearest the jet's position; with no known position the
        // result is null.
        return jet is { } j ? RegionAt(picks, j.Latitude, j.Longitude, reachNm)?.Id : null;
    }

    /// The rhythm line of the market in view, read again once the kept one is old.
    private async Task RefreshRhythmLineAsync(IReadOnlyList<MapRegionPick> picks)
    {
        IReadOnlyList<string> chosen = [.. ChosenRegions.Select(r => r.Id)];
        var regionId = RegionInView(chosen, View.Id, _jetAt is { } at ? (at.Lat, at.Lon) : null,
            picks, _options.NearbyOriginMaxNm);
        if (regionId is null)
        {
            RhythmLine = "";
            return;
        }
        var now = AppClock.UtcNow;
        // The cached line is reused only for the same region and only while it is younger than
        // RhythmKeep.
        if (_rhythm is { } remembered && remembered.Region == regionId
            && now - remembered.ReadAt < RhythmKeep)
        {
            RhythmLine = remembered.Line;
            return;
        }
        try
        {
            var line = await _board.RhythmLineAsync(regionId) ?? "";
            _rhythm = (regionId, now, line);
            RhythmLine = line;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "The rhythm line couldn't be read for the board map");
            // A failed read is cached as an empty line, so it is not retried until RhythmKeep has
            // passed.
            _rhythm = (regionId, now, "");
            RhythmLine = "";
        }
    }

    /// <summary>
    /// The picks are loaded once and then kept in _regionPicks for every later call.
    /// </summary>
    private async Task<IReadOnlyList<MapRegionPick>> RegionPicksAsync() =>
        _regionPicks ??= await MapScenes.RegionPicksAsync(_board, await RegionsAsync());

    /// The region whose airport is nearest, within reachNm, else none.
    internal static MapRegionPick? RegionAt(IEnumerable<MapRegionPick> picks, double lat, double lon, double reachNm)
    {
        // bestNm starts at reachNm, so only airports within reach count. Because the test is <=, a
        // later airport at the same distance replaces an earlier one. airport[0] is the latitude
        // and airport[1] the longitude.
        MapRegionPick? best = null; var bestNm = reachNm;
        foreach (var pick in picks)
            foreach (var airport in pick.Airports)
            {
                var nm = GeoMath.DistanceNm(lat, lon, airport[0], airport[1]);
                if (nm <= bestNm) (best, bestNm) = (pick, nm);
            }
        return best;
    }

    // ── Find an airport ────────

    /// The market of the airport found, when one is within reach — showing it is
    /// one tap away; an airport from no market can still be flown to.
    public bool HasFoundRegion => FoundRegion is not null;

    /// The airports a typed name or city matched, to pick one from.
    public ObservableCollection<FoundAirport> FoundMatches { get; } = [];
    public bool HasFoundMatches => FoundMatches.Count > 0;

    [RelayCommand]
    private async Task FindAirportAsync()
    {
        var typed = FindText.Trim();
        FoundRegion = null;
        SetMatches([]);
        // Text shorter than three characters after trimming only shows the hint, with no lookup.
        if (typed.Length < 3)
        {
            FoundText = $"Type an airport's code, name or city: KTEB, Teterboro, Sao Paulo.";
            return;
        }
        try
        {
            var code = typed.ToUpperInvariant();
            // Up to eight ASCII letters or digits are tried as a code first, so "kteb" is looked
            // up as "KTEB". Text with spaces, such as "Sao Paulo", goes straight to the name
            // search.
            if (code.Length <= 8 && code.All(char.IsAsciiLetterOrDigit) && await GoToAsync(code)) return;
            var matches = _homeBases is null
                ? Array.Empty<HomeBaseMatch>()
                : await _homeBases.SearchAsync(typed, 6);
            // A single match is opened at once. If it has no position, it is shown as a list of
            // one.
            if (matches.Count == 1 && await GoToAsync(matches[0].Icao)) return;
            if (matches.Count == 0) { FoundText = $"No airport matches {typed} in the world's list."; return; }
            SetMatches([.. matches.Select(FoundAirport.Of)]);
            FoundText = $"{matches.Count} airports match {typed}: pick one.";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Finding an airport on the board map failed");
            FoundText = $"Couldn't find {typed}: {ex.Message}";
        }
    }

    /// One of the list, opened where it is; the list clears as it goes.
    [RelayCommand]
    private async Task PickFoundAsync(FoundAirport? airport)
    {
        if (airport is null) return;
        SetMatches([]);
        // The picked airport's code replaces the typed text.
        FindText = airport.Icao;
        try
        {
            if (!await GoToAsync(airport.Icao)) FoundText = $"No position for {airport.Icao} in the world's list.";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Going to a found airport on the board map failed");
            FoundText = $"Couldn't find {airport.Icao}: {ex.Message}";
        }
    }

    private void SetMatches(IReadOnlyList<FoundAirport> matches)
    {
        FoundMatches.Clear();
        foreach (var match in matches) FoundMatches.Add(match);
        OnPropertyChanged(nameof(HasFoundMatches));
    }

    private async Task<bool> GoToAsync(string code)
    {
        // An airport with no position returns false and leaves the found state unchanged.
        if (!(await _board.PositionsAsync([code])).TryGetValue(code, out var spot)) return false;
        var names = await _board.NamesAsync([code]);
        var name = names.GetValueOrDefault(code) ?? "";
        // The market of the airport, when one is within reach.
        var region = RegionAt(await RegionPicksAsync(), spot.Lat, spot.Lon, _options.NearbyOriginMaxNm);
        // FoundRegion is set only when RegionList holds a choice with the pick's id.
        FoundRegion = region is null ? null : RegionList.FirstOrDefault(r => r.Id == region.Id);
        // This gives, for example, "KTEB Teterboro · in the North market". Trim drops the trailing
        // space when the name is empty.
        FoundText = $"{code} {name}".Trim() + (region is null ? " · no market region within reach" : $" · in the {region.Name} market");
        _found = (code, new GeoPoint(spot.Lat, spot.Lon));
        // ShowEarth runs after _found is set, so the map shows the new point.
        ShowEarth();
        return true;
    }

    /// The market of the found airport, in one tap.
    [RelayCommand]
    private void ShowFoundRegion()
    {
        // Only the found market is shown, replacing every chosen region.
        if (FoundRegion is { } region) ChooseRegions([region]);
    }

    [RelayCommand]
    private void ClearFound()
    {
        // Everything the finder set is cleared, and the map is redrawn without the found point.
        FindText = "";
        FoundText = "";
        FoundRegion = null;
        _found = null;
        ShowEarth();
        SetMatches([]);
    }
}
