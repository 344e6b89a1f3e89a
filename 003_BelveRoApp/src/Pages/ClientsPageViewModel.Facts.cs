/*
 * Builds the client page's text: labelled facts about the client's firm, a line on any management
 * agreement for the client's aircraft, and a rival operator's regular client who can be won over.
 * Facts yields its lines lazily, and each unknown line reads NotLearned and is flagged. Both
 * loaders clear their properties before awaiting, and drop a result if the show number changed
 * meanwhile, so a slow read never overwrites a newer client. A failed read is logged as a warning
 * and leaves that section hidden.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Management;
using BelveRo.Data;
using BelveRo.Data.Views;

namespace BelveRo.App.Pages;

public sealed partial class ClientsPageViewModel : PageViewModel
{
    private static IEnumerable<KnownLine> Facts(FirmView firm, IReadOnlyList<string> offices, Func<string, string> place, bool holder)
    {
        FirmSummary summary = firm.Summary;
        // When Industry is empty, the trailing ", " after the kind is trimmed away, so only the
        // kind is left.
        string does = (Capital(summary.Kind) + ", " + summary.Industry).TrimEnd(',', ' ');
        yield return new KnownLine("What it does", does);
        IReadOnlyList<FirmNetworkOffice>? network = firm.Network;
        // With more than one network office, HqIcao is treated as the office being dealt with, and
        // the flagged head office may be another one.
        if (network is { Count: > 1 })
        {
            HashSet<string> theirs = network.Select(o => o.Icao).ToHashSet(StringComparer.OrdinalIgnoreCase);
            FirmNetworkOffice? head = network.FirstOrDefault(o => o.HeadOffice);
            // With no flagged head, or a head that is HqIcao itself, one combined line is shown
            // instead of two.
            if (head is null || string.Equals(head.Icao, summary.HqIcao, StringComparison.OrdinalIgnoreCase))
                yield return new KnownLine("Head office", place(summary.HqIcao) + ", this office");
            else
            {
                yield return new KnownLine("This office", place(summary.HqIcao));
                yield return new KnownLine("Head office", place(head.Icao));
            }
            // Only offices outside the firm's network are listed, and ICAO codes are compared
            // ignoring case.
            foreach (string icao in offices.Where(o => !theirs.Contains(o)))
                yield return new KnownLine("Office", place(icao));
        }
        else
        {
            // With zero or one network office, HqIcao is shown as the head office.
            yield return new KnownLine("Head office", place(summary.HqIcao));
            if (offices.Count == 0)
                yield return new KnownLine("Offices", "None besides its head office");
            else
                foreach (string icao in offices)
                    yield return new KnownLine("Office", place(icao));
        }
        string booksThrough = firm.Assistant is { Length: > 0 } assistant ? assistant + ", its assistant" : NotLearned;
        yield return new KnownLine("Books through", booksThrough, Unknown: booksThrough == NotLearned);
        // The checks run in order: a GroupName from the summary, then owning a non-empty group,
        // then a takeover parent. Independence is claimed only for a holder or a Short firm; every
        // other case stays NotLearned.
        string ownedBy = summary.GroupName is { Length: > 0 } takenUp ? takenUp + ", since a takeover"
            : firm.Group is { Count: > 0 } ? "Itself: the head of its group"
            : firm.TakeoverParent is { Length: > 0 } swallowed ? swallowed + ", since a takeover"
            : holder || firm.Short ? "Itself: independent, as far as its people tell you"
            : NotLearned;
        // The hint appears only while ownership is still NotLearned.
        yield return new KnownLine("Owned by", ownedBy, Unknown: ownedBy == NotLearned, How: ownedBy == NotLearned ? "A card holder hears at once; others learn on their next trip." : "");
        foreach (KnownLine line in LifeFacts(firm)) yield return line;
        // Any Discretion besides the two exact strings, null included, counts as not learned.
        string press = firm.Discretion switch
        {
            "Private" => "Kept out: no public line names it",
            "Public" => "Named when it names its operator or opens an office",
            _ => NotLearned,
        };
        yield return new KnownLine("In the news", press, Unknown: press == NotLearned);
    }

    private async Task LoadManagedAsync(Guid clientId, int show)
    {
        // The reset runs before any await, so the previous client's aircraft never stays on screen
        // during the read, or when _managedAircraft is null.
        HasManaged = false; ManagedOffered = false; ManagedHeld = false; ManagedForSale = false;
        ManagedText = ""; ManagedNote = ""; _managedId = null;
        if (_managedAircraft is null) return;
        try
        {
            IReadOnlyList<ManagementRow> agreements = (await _managedAircraft.ListAsync(default)).Agreements;
            // A newer load has replaced this one, so its result is dropped.
            if (show != _showing) return;
            // An open offer wins; otherwise any agreement not yet Ended is shown, Held or Ending
            // included.
            ManagementRow? row = agreements.FirstOrDefault(a => a.ClientId == clientId && a.Status == ManagementStatus.Offered)
                ?? agreements.FirstOrDefault(a => a.ClientId == clientId && a.Status != ManagementStatus.Ended);
            if (row is null) return;
            _managedId = row.Id;
            string type = AircraftLabels.Name(row.TypeName), fee = Usd.Text(row.FeePerMonth);
            if (row.Status == ManagementStatus.Offered)
            {
                // Invariant culture fixes the number forms; a share of 12.5 prints "12.5%" and 20
                // prints "20%".
                ManagedText = string.Create(CultureInfo.InvariantCulture, $"They'd place their {type} {row.Registration} with you: {fee} a month, {row.SharePercent:0.#}% of its charters yours.");
                ManagedNote = string.Create(CultureInfo.InvariantCulture, $"Based at {row.BaseIcao}, built {row.YearBuilt}, {row.AirframeHours:N0} h, {row.ConditionPercent:0}%. You crew and keep it, flying them when they call, every cost billed to them at cost. "
                    + $"When it's idle you charter it out, up to {row.AllowanceHours:0} h a year and {row.MaxDaysAway:0} days away{(row.NoPets ? ", no pets" : "")}. "
                    + $"Open until {row.OfferExpiresUtc:ddd dd MMM HH:mm}Z; you fly it yourself, or name a rated pilot on the Fleet page after.");
                ManagedOffered = true;
            }
            else
            {
                ManagedText = string.Create(CultureInfo.InvariantCulture, $"You manage their {type} {row.Registration}: {fee} a month, {row.SharePercent:0.#}% of its charters.");
                // Hours left are clamped at zero: an allowance of 120 with 130 used shows "0 of
                // 120".
                ManagedNote = string.Create(CultureInfo.InvariantCulture, $"{Math.Max(0, row.AllowanceHours - row.AllowanceUsedHours):0.#} of {row.AllowanceHours:0} charter hours left this year.")
                    + (row.Status == ManagementStatus.Notice && row.EndsUtc is { } end ? $" Notice is given: it leaves the fleet {end:dd MMM yyyy}." : "")
                    + (row.End == ManagementEnd.OwnerSells && row.Status == ManagementStatus.Notice ? " They're selling it, and it's yours to buy first at its value." : "");
                ManagedHeld = row.Status == ManagementStatus.Active;
                // The same condition as the sale sentence above, so the buy option appears only
                // when that sentence does.
                ManagedForSale = row.Status == ManagementStatus.Notice && row.End == ManagementEnd.OwnerSells;
            }
            HasManaged = true;
        }
        catch (Exception e) { _logger.LogWarning(e, "Reading the client's managed aircraft failed"); }
    }

    private async Task LoadRegularAsync(Guid clientId, int show)
    {
        HasRegular = false; CanOfferRegular = false; RegularText = ""; RegularNote = "";
        if (_undercut is null) return;
        try
        {
            UndercutRegularInfo? info = await _undercut.RegularAsync(clientId, default);
            // A null info means the client has no rival regular, and the section stays hidden.
            if (info is null || show != _showing) return;
            // The discount is stored as well as shown, and ManagedText is not touched here.
            _regularDiscount = info.Discount;
            RegularText = $"Their usual operator is {info.OperatorName}.";
            // A Problem replaces the offer text and blocks the offer, but the section is still
            // shown.
            RegularNote = info.Problem ?? string.Create(CultureInfo.InvariantCulture, $"Offer them {info.Discount:0.#}% off their next trip, held for two weeks. Odds: {info.OddsBand}.");
            CanOfferRegular = info.Problem is null;
            HasRegular = true;
        }
        catch (Exception e) { _logger.LogWarning(e, "Reading the standing offer failed"); }
    }
}

public sealed partial class ClientListRow : ObservableObject
{
    public required Guid Id { get; init; }
    public required string Name { get; init; }
    public required string Company { get; init; }
    public required Chip GroupChip { get; init; }
    public required string Loyalty { get; init; }
    public required string History { get; init; }
    public Chip? StatusChip { get; init; }
    public required string SearchKey { get; init; }
    /// <summary>
    /// The only observable member of the row, so a selection change notifies the view; every other
    /// value is fixed at creation.
    /// </summary>
    [ObservableProperty] private bool _isSelected;
    public required ClientSummary Summary { get; init; }
    /// <summary>The client's card, or null.</summary>
    public BusinessCard? Card { get; init; }
    /// <summary>Whether the row carries a card.</summary>
    public bool HasCard => Card is not null;
    public bool IsLost { get; init; }
    /// <summary>Their loyalty, numeric.</summary>
    public double LoyaltyValue { get; init; }
    /// <summary>The card, when they are lost.</summary>
    public BusinessCard? LostCard => IsLost ? Card : null;
    public string Standing { get; init; } = "";
    public string StandingTone { get; init; } = "Muted";
}
