/*
 * Holds one booked flight's display data as preformatted strings and flags that the page binds to,
 * with most flags computed from whether a text or id is empty. Only IsSelected can change after
 * construction, and it raises PropertyChanged so the view updates. Equality and hashing go by
 * reference, replacing the record's value-based members.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using BelveRo.Data.Views;

namespace BelveRo.App.Pages;

/// <summary>
/// One row of the schedule. Rows compare by reference, not by value.
/// </summary>
public sealed record BookingRow : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Setting the same value raises no notice, so re-selecting a row does not fire bound
            // handlers again.
            if (_isSelected == value) return;
            _isSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
        }
    }

    /// <summary>
    /// Replaces the record's member-by-member comparison, which the record's Equals(object) and ==
    /// also go through. Two rows with identical data stay distinct, and toggling IsSelected cannot
    /// change a row's equality.
    /// </summary>
    public bool Equals(BookingRow? other) => ReferenceEquals(this, other);

    /// <summary>
    /// Must agree with Equals. A field-based hash would include _isSelected and shift when
    /// selection changes, losing the row in any hash set or dictionary.
    /// </summary>
    public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);

    public required Guid Id { get; init; }

    public required Chip KindChip { get; init; }
    /// <summary>
    /// The flight broken down by leg, with the times of each.
    /// </summary>
    public IReadOnlyList<LegTimeCell> LegTimes { get; init; }
        = System.Array.Empty<LegTimeCell>();
    /// <summary>
    /// LegTimes is empty by default, so this is false unless legs are supplied.
    /// </summary>
    public bool HasLegTimes => LegTimes.Count > 0;
    public Chip? DueChip { get; init; }

    public required string Departs { get; init; }
    public required string DepartsIn { get; init; }
    public required string DepartsLabel { get; init; }

    public required string Route { get; init; }
    public string RouteShort { get; init; } = "";

    /// <summary>The client on the row, its identity and the name to draw.</summary>
    public Guid? ClientId { get; init; }
    public string ClientName { get; init; } = "";
    public string Aircraft { get; init; } = "";

    public required string Price { get; init; }
    public required string MissCost { get; init; }
    /// <summary>"Nothing." or the no-show fee.</summary>
    public required string MissFee { get; init; }
    public required string MissedAfter { get; init; }

    public required string CancelCost { get; init; }
    public required decimal CancelFee { get; init; }

    public string Clash { get; init; } = "";
    public string NotNow { get; init; } = "";
    public string Reposition { get; init; } = "";
    /// <summary>
    /// An empty NotNow means nothing blocks starting. Any text in it turns the action off.
    /// </summary>
    public bool CanStart => NotNow.Length == 0;

    // The queue position the operator sees, written to the row rather than
    // overlaid in code, so a re-fetch keeps it.
    public string Crew { get; init; } = "";
    public string Queued { get; init; } = "";
    public bool IsQueued => Queued.Length > 0;
    public string QueueWhy { get; init; } = "";
    public string QueueMore { get; init; } = "";
    /// <summary>
    /// Defaults to "Warn" when no tone is given.
    /// </summary>
    public string QueueTone { get; init; } = "Warn";

    public bool CrewLate { get; init; }

    // The crew that can be handed to it, read off the queue rather than off
    // a picker.
    public Guid? SendCrewId { get; init; }
    public string SendCrewTo { get; init; } = "";
    /// <summary>
    /// Sending crew is offered only when the queue gave a crew id. SendCrewTo alone does not enable
    /// it.
    /// </summary>
    public bool CanSendCrew => SendCrewId is not null;
    public bool CanGiveToCrew { get; init; }

    public string OperatedBy { get; init; } = "";
    public bool CanCancel { get; init; } = true;
    public bool CanKeep { get; init; }
    public bool Kept { get; init; }

    /// <summary>
    /// Kept true gives "Let the guarantee have it", and false gives "Keep it".
    /// </summary>
    public string KeepLabel => Kept
        ? "Let the guarantee have it"
        : "Keep it";

    /// <summary>
    /// Any nonempty OperatedBy marks the row as operated.
    /// </summary>
    public bool IsOperated => OperatedBy.Length > 0;
    public bool CanSubcharter { get; init; }
    public bool CanMove { get; init; }

    public AskStrip? Ask { get; init; }
    public bool HasAsk => Ask is not null;

    public Guid? AircraftId { get; init; }
    public string From { get; init; } = "";
    public string To { get; init; } = "";
    public string Pax { get; init; } = "";
    public string Distance { get; init; } = "";
    public string Registration { get; init; } = "";
    public string MissedBy { get; init; } = "";
    public string Bags { get; init; } = "";
    public bool BagsWarn { get; init; }

    // Lateness belongs on the row, so it survives a re-fetch.
    public string Late { get; init; } = "";
    public bool CanTellLate { get; init; }
    public int LateStop { get; init; }
    public DateTime LateTellUtc { get; init; }

    public string Confirm { get; init; } = "";
    public bool CanConfirm { get; init; }
    public string ConfirmLabel { get; init; } = "";
}
