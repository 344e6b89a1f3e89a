using CommunityToolkit.Mvvm.ComponentModel;
using BelveRo.Contracts;

namespace BelveRo.App.Pages;

/// <summary>The Trip page's presented state: readiness, the first officer's read, and the trip itself.</summary>
public sealed partial class TripPageViewModel : PageViewModel
{
    /// <summary>True while the readiness check holds the next step back.</summary>
    [ObservableProperty] public partial bool ReadinessBlocked { get; set; }

    /// <summary>The readiness card's title.</summary>
    [ObservableProperty] public partial string ReadinessTitle { get; set; } = "";

    /// <summary>The readiness card's simulator and aircraft model line.</summary>
    [ObservableProperty] public partial string ReadinessSimModel { get; set; } = "";

    /// <summary>The readiness verdict sentence.</summary>
    [ObservableProperty] public partial string ReadinessLine { get; set; } = "";

    /// <summary>The First Officer read as one block of text.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowFirstOfficerWays))]
    public partial string FirstOfficerBlock { get; set; } = "";

    /// <summary>The quick-hire offer line; empty when there is none.</summary>
    [ObservableProperty] public partial string QuickHireOffer { get; set; } = "A pilot rated on it, at the departure, for a day";

    /// <summary>The proposal card's assistant row.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasAssistant))]
    public partial AssistantCardViewModel? Assistant { get; set; }

    /// <summary>True while there is something to confirm.</summary>
    [ObservableProperty] public partial bool HasConfirmation { get; set; }

    /// <summary>True while the Confirm button can act.</summary>
    [ObservableProperty] public partial bool CanConfirm { get; set; }

    /// <summary>The Confirm button's label.</summary>
    [ObservableProperty] public partial string ConfirmLabel { get; set; } = "";

    /// <summary>The proposal line's own words.</summary>
    [ObservableProperty] public partial string ConfirmText { get; set; } = "";

    /// <summary>True while the offers can be handed to the crew.</summary>
    [ObservableProperty] public partial bool CanGiveToCrew { get; set; }

    /// <summary>True while the trip needs a fuel stop.</summary>
    [ObservableProperty] public partial bool NeedsFuelStop { get; set; }

    /// <summary>The fuel-stop line.</summary>
    [ObservableProperty] public partial string FuelStopText { get; set; } = "";

    /// <summary>True while there are services to book.</summary>
    [ObservableProperty] public partial bool HasServices { get; set; }

    /// <summary>True while all services can be booked at once.</summary>
    [ObservableProperty] public partial bool CanBookAllServices { get; set; }

    /// <summary>The empty leg's destination.</summary>
    [ObservableProperty] public partial string EmptyLegTo { get; set; } = "";

    /// <summary>The ferry flight's destination name.</summary>
    [ObservableProperty] public partial string FerryTo { get; set; } = "";

    /// <summary>The ferry button's text.</summary>
    [ObservableProperty] public partial string FerryText { get; set; } = "";

    /// <summary>True while the aircraft can be left standing.</summary>
    [ObservableProperty] public partial bool CanStrand { get; set; } = true;

    /// <summary>True while the send-back option is shown.</summary>
    [ObservableProperty] public partial bool ShowSendBack { get; set; }

    /// <summary>True while sending back is possible.</summary>
    [ObservableProperty] public partial bool CanSendBack { get; set; }

    /// <summary>The pilot's note for the send-back.</summary>
    [ObservableProperty] public partial string SendBackNote { get; set; } = "";

    /// <summary>When the empty leg departs.</summary>
    [ObservableProperty] public partial string EmptyLegDeparts { get; set; } = "";

    /// <summary>The empty leg's discount line.</summary>
    [ObservableProperty] public partial string EmptyLegDiscount { get; set; } = "50";

    /// <summary>The empty leg's quote.</summary>
    [ObservableProperty] public partial string EmptyLegQuote { get; set; } = "";

    /// <summary>The empty leg's origin.</summary>
    [ObservableProperty] public partial string EmptyLegFrom { get; set; } = "";

    /// <summary>True while a trip is loaded.</summary>
    [ObservableProperty] public partial bool HasTrip { get; set; }

    /// <summary>The trip's header.</summary>
    [ObservableProperty] public partial string Header { get; set; } = "";

    /// <summary>The pay card's amount, labeled.</summary>
    [ObservableProperty] public partial string Money { get; set; } = "";

    /// <summary>The briefing text; empty while nothing is planned.</summary>
    [ObservableProperty] public partial string Briefing { get; set; } = "";

    /// <summary>True while <see cref="ClientName" /> holds a client's name.</summary>
    [ObservableProperty] public partial bool HasClient { get; set; }

    /// <summary>True while the client line carries a link.</summary>
    [ObservableProperty] public partial bool HasClientLink { get; set; }

    /// <summary>The client's name; empty when there is none.</summary>
    [ObservableProperty] public partial string ClientName { get; set; } = "";

    /// <summary>The checklist's next step.</summary>
    [ObservableProperty] public partial string NextStep { get; set; } = "";
}
