/*
 * Describes what a contract card holds for display: its title parts, chips, facts, and upcoming
 * and past leg rows. It also holds a set of aircraft choices. The card is immutable except for the
 * selected aircraft. Changing the selection raises change notices for the fit note and the usable
 * flag, so bound views update together.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Data.Views;

namespace BelveRo.App.Pages;

/// <summary>Every contract card becomes a row with the same shape: either place one Use tab flies, or let
/// a deal that will not board here go untouched. The count the tab shows and the rows it builds agree,
/// because both read the same preparation.</summary>
public sealed record ContractLegRow(System.Guid Id, string When, string Route, string Price, Chip StatusChip, string Note,
    bool CanCancel, bool CanStart, System.Guid? TripId);

public sealed partial class ContractCard : ObservableObject
{
    public required System.Guid Id { get; init; }
    public required string Title { get; init; }
    public System.Guid? ClientId { get; init; }    // settles the client from the deal itself
    public string ClientName { get; init; } = "";
    public string TitleRest { get; init; } = "";  // title minus the leading name, so the bolt can be redrawn
    public required IReadOnlyList<Chip> Chips { get; init; }
    public required string Route { get; init; }
    public required IReadOnlyList<Fact> Facts { get; init; }
    public bool IsOffer { get; init; }
    public bool IsActive { get; init; }
    public bool IsAgreement { get; init; }
    public required IReadOnlyList<ContractLegRow> Next { get; init; }
    public required IReadOnlyList<ContractLegRow> Past { get; init; }
    /// <summary>
    /// Derived from the leg lists on every read, so these flags always match the rows shown.
    /// </summary>
    public bool HasNext => Next.Count > 0;
    public bool HasPast => Past.Count > 0;
    public string Clash { get; init; } = "";
    public string Note { get; init; } = "";

    /// <summary>
    /// Defaults to an empty list, so a card built without choices offers none.
    /// </summary>
    public IReadOnlyList<TenderAircraftChoice> Choices { get; init; } = System.Array.Empty<TenderAircraftChoice>();
    [ObservableProperty, NotifyPropertyChangedFor(nameof(FitNote), nameof(CanUseAircraft))]
    private TenderAircraftChoice? _aircraft;
    /// <summary>
    /// With nothing selected, or with a selection that has no blocker, the note is empty.
    /// </summary>
    public string FitNote => Aircraft?.Blocker is { } s ? "This aircraft can't fly it: " + s + "." : "";
    /// <summary>
    /// Stays false until an aircraft is selected, and only becomes true when that aircraft has no
    /// blocker.
    /// </summary>
    public bool CanUseAircraft => Aircraft is { Blocker: null };
}
