/*
 * Reacts to changes in the sort, view and who choices: it re-sorts the full list before filtering,
 * resets the view state when switching views, and drops a stale picked choice.
 */
using System.Globalization;
using BelveRo.Data;

namespace BelveRo.App.Pages;

public sealed partial class ClientsPageViewModel : PageViewModel
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    partial void OnSortChanged(string value)
    {
        // Sorts the full list first, so Filter builds the shown list in the new order.
        _all = Sorted(_all);
        Filter();
    }

    partial void OnViewChanged(string value)
    {
        if (value == FirmView) return;
        // Any view other than FirmView bumps _firmSeq and clears Earth. EarthPlace is restored
        // only for "Clients" when _shown has a value.
        _firmSeq++;
        Earth = null;
        EarthPlace = value == "Clients" && _shown.HasValue ? _clientPlace : null;
    }

    partial void OnWhoChanged(string value)
    {
        // If the picked entry is no longer selected, it is cleared and its choice removed before
        // refiltering.
        if (_picked is { } picked && value != picked.Item2)
        {
            _picked = null;
            WhoChoices.Remove(picked.Item2);
        }
        Filter();
    }

    /// <summary>
    /// Whether a client reads as "managed": loyalty at or above
    /// <see cref="BelveRo.Core.Reputation.ReputationOptions.LoyalAt"/>
    /// and not dormant.
    /// </summary>
    private bool IsManagedStanding(ClientSummary s)
        => s.Loyalty >= _reputation.LoyalAt && !s.IsDormant;
}
