/*
 * The client list's rows. ListRow turns one client's summary into its row: the group chip, the
 * loyalty and trip history, the standing (loyal, lapsed or lost) with its tone, and the search
 * key the filter matches words against. SawOwnCard says whether the client is loyal now, the
 * loyalty at which they hand the company their card.
 */
using BelveRo.Data;
using BelveRo.Data.Views;

namespace BelveRo.App.Pages;

public sealed partial class ClientsPageViewModel
{
    /// <summary>Whether the client is loyal now: at or over the loyalty where they give their card.</summary>
    private bool SawOwnCard(ClientSummary s) => _reputation.LoyalAt > 0 && s.Loyalty >= _reputation.LoyalAt;

    /// <summary>One client's row in the list.</summary>
    private ClientListRow ListRow(ClientSummary s)
    {
        var (standing, tone) = s.IsDormant ? ("Won't fly with you", "Bad")
            : SawOwnCard(s) ? ("Loyal", "Good")
            : s.CardCollectedUtc is not null ? ("Lapsed loyalty", "Warn")
            : ("", "Muted");
        return new ClientListRow
        {
            Id = s.Id,
            Name = s.Name,
            Company = s.Company,
            GroupChip = Tones.ClientGroup(s.Group),
            Loyalty = $"{s.Loyalty:0}",
            History = s.TripsFlown == 0 ? "No trips with you yet"
                : $"{s.TripsFlown} trip{(s.TripsFlown == 1 ? "" : "s")} with you"
                  + (s.LastTripUtc is { } last ? ", the last on " + last.ToString("d MMM yyyy", Formats.Usd) : ""),
            StatusChip = standing.Length == 0 ? null : new Chip(standing, tone),
            SearchKey = Key(string.Join(' ', s.Name, s.Company, s.Firm ?? "", s.Role, s.Industry, s.HomeIcao, s.Group.ToString())),
            Summary = s,
            IsLost = s.IsDormant,
            LoyaltyValue = s.Loyalty,
            Standing = standing,
            StandingTone = tone,
        };
    }
}
