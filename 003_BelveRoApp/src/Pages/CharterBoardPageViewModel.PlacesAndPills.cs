/*
 * Handles the place type-ahead, the place chips, the trip-type toggles, the filter pills and the
 * per-filter counts on the charter board. Suggestions turns regions and place matches into tokens.
 * AcceptPlaceAsync and PickPlace turn those into chips on the From side (_fromPlaces) or the To
 * side (ToChips). PlacesChanged may reload and always ends in FiltersChanged, which rebuilds the
 * pills from Active(). Passes tests one trip against every filter and can leave one filter out,
 * which is how Count labels each toggle. Shared state includes the _placesRead cache, the cached
 * _typesOn set and the _resetting and _searched flags; ResetFilters relies on _resetting to hold
 * back reloads until it finishes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;
using BelveRo.Core.Pilot;
using BelveRo.Core.Trips;
using BelveRo.Data;

namespace BelveRo.App.Pages;

public sealed partial class CharterBoardPageViewModel : PageViewModel
{
    /// <summary>Type-ahead for the From and To boxes: up to two matching regions first, then the places read for what
    /// was typed (cities, countries and airports). Tokens already picked on that side are left out, duplicates
    /// dropped, and at most eight are shown.</summary>
    internal static IReadOnlyList<PlaceSuggestion> Suggestions(
        string side,
        string q,
        IEnumerable<BoardRegionChoice> regions,
        IReadOnlyList<PlaceMatch> places,
        IReadOnlySet<string>? picked = null)
    {
        // At most two regions come first, and only the first two that match are taken. Regions
        // whose id starts with '@' are never suggested. Each kept region carries its
        // BoardRegionChoice so PickPlace can choose it as a region instead of adding a chip.
        var found = new List<PlaceSuggestion>(regions
            .Where(r => r.Id is not null && !r.Id.StartsWith('@') && PlaceSearch.RegionMatches(q, r.Id!, r.Name, ""))
            .Take(2)
            .Select(r => new PlaceSuggestion(side, "region", CharterBoardService.RegionToken(r.Id!), r.Name, "", r)));
        foreach (var match in places)
        {
            // Only "city" and "country" get their own token kinds. Every other kind becomes an
            // airport token labelled "CODE Name", and it shows a detail only when the kind is
            // "nearby".
            var placed = match.Kind switch
            {
                "city" => new PlaceSuggestion(side, match.Kind, CityTokenOf(match.Code), match.Name, match.Detail ?? "", null),
                "country" => new PlaceSuggestion(side, match.Kind, CharterBoardService.CountryToken(match.Code), match.Name, match.Detail ?? "", null),
                _ => new PlaceSuggestion(side, match.Kind, CharterBoardService.AirportToken(match.Code), $"{match.Code} {match.Name}",
                    match.Kind == "nearby" ? match.Detail ?? "" : "", null),
            };
            // Nothing is filtered yet. Picked tokens, duplicates and the cap of eight are applied
            // together on the way out.
            found.Add(placed);
        }

        // Order survives the de-dupe and the cut: regions first, then the places in the order they were read.
        return [.. found.Where((PlaceSuggestion s) => picked?.Contains(s.Token) != true).DistinctBy(s => s.Token).Take(8)];
    }

    /// <summary>A city code may carry a second part after its last '|'. Split there into the two parts of the city
    /// token, or pass the code whole with an empty second part.</summary>
    private static string CityTokenOf(string code)
    {
        // For example, "ABC|X" splits at 3 into ("ABC", "X") and "ABC|" gives ("ABC", ""). A '|'
        // at index 0 gives split 0, so "|X" is passed whole with an empty second part.
        var split = code.LastIndexOf('|');
        return split > 0
            ? CharterBoardService.CityToken(code[..split], code[(split + 1)..])
            : CharterBoardService.CityToken(code, "");
    }

    /// <summary>The From and To boxes each show their own suggestion list.</summary>
    private void SuggestionsChanged()
    {
        // Both flags are raised together because ClearTyped calls this for either side.
        OnPropertyChanged(nameof(HasFromSuggestions));
        OnPropertyChanged(nameof(HasToSuggestions));
    }

    /// <summary>Enter in either box: the first match becomes a chip and the box empties for the next place. With no
    /// match at all, a chip says so.</summary>
    [RelayCommand]
    private async Task AcceptPlaceAsync(string? side)
    {
        // Any value other than ToSide, null included, is treated as the From side.
        side = side == ToSide ? ToSide : FromSide;
        var typed = PlaceSearch.Clean(side == FromSide ? FromText : ToText);
        // Text that is empty after cleaning does nothing: no chip is added and the box is left as
        // it is.
        if (typed.Length == 0)
        {
            return;
        }

        CancelSuggesting(side);
        // The places for what was typed are read once and kept for the next time
        if (!_placesRead.TryGetValue(typed, out var places) && typed.Length >= 2)
        {
            try
            {
                // The cache is keyed by the cleaned text and asks for at most eight places. Text
                // of one character is never read, so places stays null and only regions can match.
                // Without a home-base source the empty list is cached, so later tries don't ask
                // again.
                _placesRead[typed] = places = _homeBases is null ? [] : await _homeBases.PlacesAsync(typed, 8);
            }
            catch (Exception e)
            {
                // A failed read is not cached, so the next Enter tries again. If the regions alone
                // match nothing, the method returns with the typed text still in the box and no
                // chip added.
                _logger.LogWarning(e, "Reading the places for {Typed} failed", typed);
                if (Suggestions(side, typed, RegionList, []).Count == 0)
                {
                    return;
                }

                // Falls back to regions only, so a region can still be accepted while places are
                // unreadable.
                places = [];
            }
        }

        // Only the first suggestion is used. Because of the ordering in Suggestions, a matching
        // region beats any place.
        var matches = Suggestions(side, typed, RegionList, places ?? []);
        if (matches.Count > 0)
        {
            // A place already picked on this side only empties the box.
            if (PickedOn(side).Contains(matches[0].Token))
            {
                // Matches include tokens already picked here because picked isn't passed in, so a
                // repeat is caught at this point and only empties the box.
                ClearTyped(side);
            }
            else
            {
                PickPlace(matches[0]);
            }
            return;
        }

        // Nothing matched: a chip that filters nothing says so, and the box empties.
        var chips = side == FromSide ? _fromPlaces : null;
        // The chip has an empty token and kind and Accepted false. Active() skips it, so it makes
        // no pill. PlacesChanged is not called, so nothing reloads.
        var no = new PlaceChip(side, "", "", $"{typed}: no match", false, null);
        if (chips is not null)
        {
            chips.Add(no);
            FromChipsChanged();
        }
        else
        {
            ToChips.Add(no);
        }
        ClearTyped(side);
    }

    /// <summary>A list pick becomes a chip, not a copy of what was typed. A region picked in From is chosen as a
    /// region; anything else is added once to its side, up to twenty places a side.</summary>
    [RelayCommand]
    private void PickPlace(PlaceSuggestion? s)
    {
        if (s is null)
        {
            return;
        }
        // The box is emptied first, even when the pick is then dropped by the limit or as a
        // duplicate.
        ClearTyped(s.Side);

        // Only the From side turns a region into a chosen region. A region picked in To becomes an
        // ordinary chip.
        if (s.Side == FromSide && s.Region is { } r)
        {
            AddRegion(r);
            return;
        }

        // Past the limit the pick is dropped silently; the box has already been emptied.
        if (PickedOn(s.Side).Count >= 20)
        {
            return;
        }

        var chip = new PlaceChip(s.Side, s.Kind, s.Token, s.Label, true, s.Region);
        if (s.Side == FromSide)
        {
            // Chips are compared by token, so the same place reached through another label is
            // still added only once.
            if (_fromPlaces.Any(c => c.Token == chip.Token))
            {
                return;
            }

            _fromPlaces.Add(chip);
            FromChipsChanged();
        }
        else
        {
            if (ToChips.Any(c => c.Token == chip.Token))
            {
                return;
            }

            ToChips.Add(chip);
            OnPropertyChanged(nameof(ToAnywhere));
        }
        // This is reached only when a chip was really added, so duplicates and over-limit picks
        // never reload the page.
        PlacesChanged();
    }

    /// <summary>Click the × on a chip.</summary>
    [RelayCommand]
    private void RemovePlace(PlaceChip? chip)
    {
        if (chip is null)
        {
            return;
        }

        // A region chip on the From side stands for a chosen region, so removing it goes through
        // RemoveRegion and not through the chip lists.
        if (chip.Side == FromSide && chip.Region is { } r && chip.Kind == "region")
        {
            RemoveRegion(r);
            return;
        }

        if (chip.Side == FromSide)
        {
            _fromPlaces.Remove(chip);
            FromChipsChanged();
        }
        else
        {
            ToChips.Remove(chip);
            OnPropertyChanged(nameof(ToAnywhere));
        }
        // Accepted chips change what is searched and may reload. A "no match" chip never filtered
        // anything, so only the pills are refreshed.
        if (chip.Accepted)
        {
            PlacesChanged();
        }
        else
        {
            FiltersChanged();
        }
    }

    /// <summary>Everything back to nowhere-in-particular.</summary>
    [RelayCommand]
    private void ClearPlaces()
    {
        // The search state is read before the chips are cleared, so the choice between a reload
        // and a pill refresh follows how things stood before the clear. Chosen regions are not
        // touched here.
        var searching = IsSearching;
        _fromPlaces.Clear();
        ToChips.Clear();
        // Both boxes empty too
        FromText = "";
        ToText = "";
        FromChipsChanged();
        OnPropertyChanged(nameof(ToAnywhere));
        if (searching)
        {
            PlacesChanged();
        }
        else
        {
            FiltersChanged();
        }
    }

    /// <summary>Empty one box and its suggestions.</summary>
    private void ClearTyped(string side)
    {
        // A pending type-ahead for this side is stopped before the box and its list are emptied.
        CancelSuggesting(side);
        if (side == FromSide)
        {
            FromText = "";
            FromSuggestions.Clear();
        }
        else
        {
            ToText = "";
            ToSuggestions.Clear();
        }
        SuggestionsChanged();
    }

    /// <summary>Changed From or To. The page reloads if a search is running or has run, so it keeps pace with the
    /// picks.</summary>
    private void PlacesChanged()
    {
        // The state is re-announced before the reload check reads IsSearching.
        PlayerChanged();
        OnPropertyChanged(nameof(IsSearching));
        OnPropertyChanged(nameof(WhereApplies));
        OnPropertyChanged(nameof(WhereTip));
        // Before the first search there is nothing to go again, and a reset reloads once at its end.
        if (!_resetting && (IsSearching || _searched))
        {
            // _searched follows IsSearching. When the last pick goes and IsSearching turns false,
            // one more reload runs to show the idle list, and later changes stop reloading until a
            // search runs again. LoadAsync is not awaited.
            _searched = IsSearching;
            LoadAsync();
        }
        FiltersChanged();
    }

    /// <summary>The quick toggle for regions. Switching it on with nothing chosen brings back the regions chosen last
    /// time, or asks for one to be picked.</summary>
    public bool QuickRegions
    {
        // The toggle reads as on whenever at least one region is chosen.
        get => ChosenRegions.Count > 0;
        set
        {
            // Switching off does nothing here, and switching on while regions are already chosen
            // does nothing either.
            if (!value || ChosenRegions.Count > 0)
            {
                return;
            }

            // Nothing chosen, so put back whatever the pilot chose last
            var last = Remembered(_lastRegions, RegionList);
            if (last is { Count: > 0 })
            {
                ChooseRegions(last);
                return;
            }

            // No remembered regions: the pilot gets a hint instead.
            RegionsHint = "Click a region on the map, or type one in From";
            // QuickChanged is queued on the UI dispatcher, so it runs after this setter returns;
            // at that point the getter still reads false because nothing was chosen. With no
            // Application the call is skipped.
            Application.Current?.Dispatcher.BeginInvoke(new Action(QuickChanged));
        }
    }

    /// <summary>"Regions" bare, "Regions · N" once something is chosen.</summary>
    public string RegionsLabel => ChosenRegions.Count > 0 ? $"Regions · {ChosenRegions.Count}" : "Regions";

    /// <summary>A trip tied to an event, by its event id or by being dated by one.</summary>
    internal static bool IsEvent(Trip j) =>
        j.EventId is not null || j.DatedBy == DateTie.Event;

    /// <summary>One toggle per trip type.</summary>
    public ObservableCollection<TypeChoice> TypeChoices { get; } = [.. Enum.GetValues<TripType>().Select(t => new TypeChoice(t))];

    /// <summary>The types switched on, or empty for all of them. Kept until a toggle changes.</summary>
    private IReadOnlySet<TripType> TypesOn => _typesOn ?? (_typesOn =
        TypeChoices.Where(c => c.IsOn).Select(c => c.Type).ToHashSet());

    /// <summary>Switch a type on or off, then re-run the filter once. Several can be on at the same time.</summary>
    [RelayCommand]
    private void ToggleType(TypeChoice? choice)
    {
        if (choice is null)
        {
            return;
        }

        // The cache is cleared right after the flip. Any other change to IsOn that leaves _typesOn
        // set would keep serving the old set.
        choice.IsOn = !choice.IsOn;
        _typesOn = null;
        // With exactly one type on, TypeFilter names it; otherwise it says All
        var same = TypesOn.Count <= 1 ? (TypesOn.Count == 0 ? "All" : TypesOn.First().ToString()) : "All";
        // Only when the label stays the same, for example going from two types on to three, is
        // Show called here to refilter.
        if (same != TypeFilter)
        {
            TypeFilter = same;
        }
        else
        {
            Show();
        }
    }

    /// <summary>The ways of lining the trips up, one label per sort key.</summary>
    public static IReadOnlyList<string> SortChoices { get; } = ["Soonest first", "Best paid", "Best per hour", "Nearest first"];

    /// <summary>The list's title for the chosen sort.</summary>
    public string SortTitle => SortChoice;

    /// <summary>The chosen sort as its label; SortChoices and SortKeys line up by index.</summary>
    public string SortChoice
    {
        // If SortBy is not among SortKeys, IndexOf gives -1 and Math.Max falls back to the first
        // label.
        get => SortChoices[Math.Max(0, Array.IndexOf(SortKeys, SortBy))];
        set
        {
            // A label not in SortChoices is ignored and SortBy keeps its value.
            var i = SortChoices.ToList().IndexOf(value);
            if (i >= 0)
            {
                SortBy = SortKeys[i];
            }
        }
    }

    /// <summary>Open or close the filter bar.</summary>
    [RelayCommand]
    private void ToggleBar() =>
        BarOpen = !BarOpen;

    /// <summary>One entry per pill, for the row of × buttons. Built only when something changed.</summary>
    public ObservableCollection<ActiveFilter> ActiveFilters { get; } = [];

    /// <summary>Only trips that need a reposition leg: the same switch as OriginFilter's "Reposition".</summary>
    public bool RepositionOnly
    {
        get => OriginFilter == "Reposition";
        // Turning this off always sets "Anywhere", even if OriginFilter was "Here".
        set => OriginFilter = value ? "Reposition" : "Anywhere";
    }

    /// <summary>The default eligibility and "when" for the mode: the past shows everything at any time, otherwise
    /// eligible trips ready soon.</summary>
    private (bool Eligible, string When) Defaults =>
        Mode == "Past" ? (false, WhenAny) : (true, WhenSoon);

    /// <summary>Whether "where" is at its default for the mode. With regions chosen it always counts as such.</summary>
    private bool AtDefaultWhere => ChosenRegions.Count > 0 || (Mode == "Past" ? QuickAnywhere : QuickLocation);

    /// <summary>
    /// Sets the quick "where" toggle that AtDefaultWhere treats as the default for the current
    /// mode.
    /// </summary>
    private void DefaultWhere()
    {
        if (Mode == "Past")
        {
            QuickAnywhere = true;
        }
        else
        {
            QuickLocation = true;
        }
    }

    /// <summary>The pills, the count on the button and its label.</summary>
    private void FiltersChanged()
    {
        // Active() is run once into a list, because it is lazy and its result is used several
        // times below. ActiveFilters is rebuilt in full on every call.
        var actives = Active().ToList();
        ActiveFilters.Clear();
        foreach (var a in actives)
        {
            ActiveFilters.Add(a);
        }
        // For example, three pills give "Filters · 3", and none gives the bare "Filters".
        FiltersLabel = actives.Count > 0 ? $"Filters · {actives.Count}" : "Filters";

        // The extras behind "More filters" get a count of their own
        var extras = actives.Count(a => a.Key.StartsWith("more:", StringComparison.Ordinal));
        MoreLabel = extras > 0 ? $"More filters · {extras}" : "More filters";
        HasFilters = actives.Count > 0;
        // Chosen regions feed both of these, and region changes reach this method.
        OnPropertyChanged(nameof(RegionsLabel));
        OnPropertyChanged(nameof(QuickRegions));
    }

    /// <summary>One pill per filter that differs from the mode's defaults.</summary>
    private IEnumerable<ActiveFilter> Active()
    {
        // Only accepted chips make pills, so "no match" chips never show one.
        foreach (var c in FromChips.Where(c => c.Accepted))
        {
            yield return new ActiveFilter("from:" + c.Token, "From " + c.Label);
        }

        foreach (var c in ToChips.Where(c => c.Accepted))
        {
            yield return new ActiveFilter("to:" + c.Token, "To " + c.Label);
        }

        // When "where" is off its default, the pill names the quick toggle that is on, checked in
        // this order. When it is at the default but OriginFilter is "Here", a "My airport" pill is
        // shown under the same key.
        if (!AtDefaultWhere)
        {
            yield return new ActiveFilter("where", QuickAirport ? "My airport" : QuickNextStop ? "Next stop"
                : QuickLocation ? "Near my aircraft" : "Anywhere");
        }
        else if (OriginFilter == "Here")
        {
            yield return new ActiveFilter("where", "My airport");
        }
        var (eligible, when) = Defaults;

        // The default "when" changes with the mode, so the same WhenFilter can make a pill in one
        // mode and none in another.
        if (WhenFilter != when)
        {
            yield return new ActiveFilter("when", WhenFilter switch
            {
                WhenNow => "Ready now",
                WhenDay => "Ready within 24 h",
                WhenSoon => "Ready within 3 days",
                WhenLater => "Ready later",
                WhenWaits => "Waits for the client",
                _ => "Ready any time"
            });
        }

        if (OnlyEligible != eligible)
        {
            yield return new ActiveFilter("eligible", OnlyEligible ? "For my aircraft" : "Any aircraft's jobs");
        }

        if (OnlyEvents)
        {
            yield return new ActiveFilter("events", "Events");
        }

        if (OnlyPremium)
        {
            yield return new ActiveFilter("premium", "Premium");
        }

        if (OnlyFuelStops)
        {
            yield return new ActiveFilter("fuel", "Fuel stops");
        }

        if (OnlyQuickStops)
        {
            yield return new ActiveFilter("quick", "Quick-stop days");
        }

        foreach (var t in TypesOn)
        {
            yield return new ActiveFilter($"type:{t}", t.ToString());
        }

        // One pill covers both size ends
        if (MinSize != AnySize || MaxSize != AnySize)
        {
            // Equal ends are shown once. Otherwise the label reads "low to high", with "any" for
            // an open top end.
            yield return new ActiveFilter($"more:sizes", MinSize == MaxSize ? MinSize :
                (MinSize == AnySize ? WhenAny : MinSize) + " to " + (MaxSize == AnySize ? "any" : MaxSize));
        }

        if (HasReadyDates)
        {
            // At least one end is set here: a missing start reads "Ready by", a missing end reads
            // "Ready from", and both set give a range.
            yield return new ActiveFilter("more:days",
                ReadyFrom == AnyDay ? "Ready by " + ReadyTo
                : ReadyTo == AnyDay ? "Ready from " + ReadyFrom
                : "Ready " + ReadyFrom + " to " + ReadyTo);
        }

        // The "more:" prefix counts this pill toward the More filters label, while "Here" is shown
        // under "where".
        if (OriginFilter == "Reposition")
        {
            yield return new ActiveFilter("more:reposition", "Reposition only");
        }

        if (AircraftFilter != AnyAircraft)
        {
            yield return new ActiveFilter("more:aircraft", AircraftFilter);
        }

        if (AirportFilter is { } airport)
        {
            yield return new ActiveFilter("airport", "At " + airport);
        }
    }

    /// <summary>Click the × on one of the pills.</summary>
    [RelayCommand]
    private void RemoveActive(ActiveFilter? filter)
    {
        if (filter is null)
        {
            return;
        }

        var key = filter.Key;
        // Chips are found by rebuilding the same key from their tokens, and removal then goes
        // through RemovePlace, so regions and reloads are handled the same way as the chip ×.
        if (key.StartsWith("from:", StringComparison.Ordinal))
        {
            if (FromChips.FirstOrDefault(c => "from:" + c.Token == key) is { } chip)
            {
                RemovePlace(chip);
            }
            return;
        }
        if (key.StartsWith("to:", StringComparison.Ordinal))
        {
            if (ToChips.FirstOrDefault(c => "to:" + c.Token == key) is { } chip)
            {
                RemovePlace(chip);
            }
            return;
        }
        if (key.StartsWith("type:", StringComparison.Ordinal))
        {
            // ToggleType flips the matching type off again and clears the cached set.
            if (TypeChoices.FirstOrDefault(c => $"type:{c.Type}" == key) is { } choice)
            {
                ToggleType(choice);
            }
            return;
        }

        switch (key)
        {
            case "where":
                // At the default, the pill can only have come from OriginFilter "Here", so that is
                // what gets cleared. Otherwise the mode's default quick toggle is put back.
                if (AtDefaultWhere)
                {
                    OriginFilter = "Anywhere";
                }
                else
                {
                    DefaultWhere();
                }
                break;
            case "when":
                WhenFilter = Defaults.When;
                break;
            case "eligible":
                OnlyEligible = Defaults.Eligible;
                break;
            case "events":
                OnlyEvents = false;
                break;
            case "premium":
                OnlyPremium = false;
                break;
            case "fuel":
                OnlyFuelStops = false;
                break;
            case "quick":
                OnlyQuickStops = false;
                break;
            case "more:sizes":
                MinSize = AnySize;
                MaxSize = AnySize;
                break;
            case "more:days":
                ClearReadyDays();
                break;
            case "more:reposition":
                OriginFilter = "Anywhere";
                break;
            case "more:aircraft":
                AircraftFilter = AnyAircraft;
                break;
            case "airport":
                AirportFilter = null;
                break;
        }
    }

    /// <summary>Every filter back to its default, with one refilter instead of one per property.</summary>
    [RelayCommand]
    private void ResetFilters()
    {
        // _resetting makes PlacesChanged skip its reload while the many setters below run. The
        // finally block turns it off even if a setter throws.
        _eventSearch = null;
        _eventNames = null;
        _resetting = true;
        try
        {
            _fromPlaces.Clear();
            ToChips.Clear();
            FromText = "";
            ToText = "";
            // Chosen regions go too
            if (ChosenRegions.Count > 0)
            {
                // ChooseRegions is only called when something is chosen, so an empty reset does no
                // region work.
                ChooseRegions([]);
            }
            // "Where" goes back to the mode's default
            if (!AtDefaultWhere)
            {
                // This check is made after the regions are cleared, so AtDefaultWhere now depends
                // only on the quick toggles.
                DefaultWhere();
            }
            var (eligible, when) = Defaults;
            OnlyEligible = eligible;
            WhenFilter = when;
            OnlyEvents = false;
            OnlyPremium = false;
            OnlyFuelStops = false;
            OnlyQuickStops = false;
            foreach (var c in TypeChoices)
            {
                c.IsOn = false;
            }
            // The cache is cleared after every IsOn is set, so TypesOn is rebuilt from the new
            // state.
            _typesOn = null;
            TypeFilter = "All";
            MinSize = AnySize;
            MaxSize = AnySize;
            ClearReadyDays();
            OriginFilter = "Anywhere";
            AircraftFilter = AnyAircraft;
            SortBy = "Soonest";
            // The airport filter goes too
            AirportFilter = null;
            FromChipsChanged();
            OnPropertyChanged(nameof(ToAnywhere));
            OnPropertyChanged(nameof(IsSearching));
            OnPropertyChanged(nameof(WhereApplies));
            OnPropertyChanged(nameof(WhereTip));
        }
        finally
        {
            _resetting = false;
        }

        // Back to the idle list, then reload once
        _searched = false;
        Show();

        LoadAsync();
        _ = RefreshOverlayAsync();
    }

    /// <summary>Whether a trip passes every filter. <paramref name="except"/> names one filter to leave out, for
    /// counting what that filter would bring.</summary>
    private bool Passes(
        ValueTuple<Trip, CharterFit?> x,
        DateTime now,
        string? except = null) =>
        InMode(x.Item1)
        && (except == "when" || InWhen(x.Item1, now))
        && (except == "eligible" || !OnlyEligible || (x.Item2?.IsEligible ?? true))
        && (except == "premium" || !OnlyPremium || x.Item1.IsPremium)
        && (except == "fuel" || !OnlyFuelStops || x.Item1.PlannedFuelStopCount > 0)
        && (except == "quick" || !OnlyQuickStops || x.Item1.QuickStops)
        && (except == "events" || !OnlyEvents || IsEvent(x.Item1))
        && (except == "type" || InTypes(x.Item1, TypesOn, TypeFilter))
        && Matches(x.Item1)
        // The airport filter matches a trip that touches it on any leg
        && (AirportFilter is not { } airport
            || Itinerary.Of(x.Item1).Any(l => l.FromIcao == airport || l.ToIcao == airport))
        && InSizes(CategoryOf(x.Item1, _types), MinSize, MaxSize)
        && InReadyDays(x.Item1, now, ReadyFrom, ReadyTo)
        && (!x.Item1.IsFreelance || AircraftFilter == AnyAircraft
            || (AircraftFilter == NativeAircraft
                ? SimOf(x.Item1) is { } sim && SimModels.IsNative(sim)
                : AircraftLabels.Name(x.Item1.OperatorAircraftType) == AircraftFilter))
        && OriginFilter switch
        {
            "Here" => x.Item1.IsFreelance ? x.Item1.OriginIcao == _pilotAt : x.Item1.RepositionFromIcao == null,
            "Reposition" => x.Item1.IsFreelance ? x.Item1.OriginIcao != _pilotAt : x.Item1.RepositionFromIcao != null,
            _ => true,
        };

    /// <summary>
    /// A non-empty set wins. When the set is empty, the single name is compared with the enum's
    /// text, and "All" passes every trip.
    /// </summary>
    internal static bool InTypes(Trip j, IReadOnlySet<TripType> on, string single = "All") =>
        on.Count > 0 ? on.Contains(j.Type) : single == "All" || j.Type.ToString() == single;

    private void Count(DateTime now)
    {
        // "except" can skip only when, eligible, premium, fuel, quick, events and type. Place
        // chips, airport, sizes, ready days, aircraft and origin always apply. A trip with no fit
        // counts as eligible.
        string L(string words, int n) => $"{words} · {n}";
        var list = _all;
        // Each "when" label uses the two-argument Count overload, one call per choice.
        var nowCount = Count(now, WhenNow);
        var dayCount = Count(now, WhenDay);
        var soonCount = Count(now, WhenSoon);
        var laterCount = Count(now, WhenLater);
        var anyCount = Count(now, WhenAny);
        NowLabel = L(WhenNow, nowCount);
        DayLabel = L("24 h", dayCount);
        SoonLabel = L("3 days", soonCount);
        LaterLabel = L(WhenLater, laterCount);
        AnyLabel = L(WhenAny, anyCount);
        // The null fit case counts as eligible here too, matching Passes.
        EligibleLabel = L("For my aircraft", c("eligible", (x) => x.Item2?.IsEligible ?? true));
        EventsLabel = L("Events", c("events", (x) => IsEvent(x.Item1)));
        PremiumLabel = L("Premium", c("premium", (x) => x.Item1.IsPremium));
        FuelStopsLabel = L("Fuel stops", c("fuel", (x) => x.Item1.PlannedFuelStopCount > 0));
        QuickStopsLabel = L("Quick-stop days", c("quick", (x) => x.Item1.QuickStops));
        foreach (var t in TypeChoices)
        {
            // Each type's count ignores the current type selection, so it shows what that type
            // alone would bring.
            t.Count = c("type", (x) => x.Item1.Type == t.Type);
        }
        var on = TypesOn;
        // For example, no types gives "Type", one gives "Type: Cargo", and three gives "Type · 3
        // kinds".
        TypeLabel = on.Count == 0 ? "Type" : on.Count == 1 ? $"Type: {on.First()}" : $"Type · {on.Count} kinds";

        // Runs last, so the pills are rebuilt after every label has its new count.
        FiltersChanged();

        // What would pass with one filter left out and this one's own test in its place.
        int c(string leaving, Func<ValueTuple<Trip, CharterFit?>, bool> p) => list.Count(x => Passes(x, now, leaving) && p(x));
    }

    private void ForgetBookedFraming()
    {
        // Clearing _bookedFramed is all this does; the next booked view starts without the old
        // framing.
        _bookedFramed = null;
    }

    private void OnBookedRoom()
    {
        // Outside booked mode nothing is redrawn.
        if (IsBookedMode)
        {
            ShowBookedEarth();
        }
    }

    private void OnBookingsChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only changes to Views, Picked or View redraw, and only in booked mode. The redraw is
        // started and not awaited.
        if (IsBookedMode && e.PropertyName is "Views" or "Picked" or "View")
        {
            ShowBookedEarthAsync();
        }
    }
}
