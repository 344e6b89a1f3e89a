/*
 * Holds the clients page's display state as observable fields, from which the toolkit's source
 * generator makes public properties that raise change notifications for the bindings. The fields
 * fall into groups for the firm card, complaints, refund and credit text, the firm list, and the
 * card, managed and regular-client offers. Editing the search text re-runs Filter.
 */
using System.Collections.Generic;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelveRo.App;
using BelveRo.Data;
using BelveRo.Game;

namespace BelveRo.App.Pages;

// Clients, business ledger, credit, complaints.
public sealed partial class ClientsPageViewModel : PageViewModel
{
    [ObservableProperty] private string _cardTone;
    /// <summary>
    /// These start as empty strings, so bound labels have text before their first assignment.
    /// Fields without an initializer start as null, and the flags start as false.
    /// </summary>
    [ObservableProperty] private string _cardWords = "";
    [ObservableProperty] private string _cardWordsNote = "";
    [ObservableProperty] private string _interestsNote = "";
    [ObservableProperty] private bool _hasComplaint;
    [ObservableProperty] private bool _canAnswerComplaint;
    [ObservableProperty] private string _complaintLine;
    [ObservableProperty] private string _complaintNote;
    [ObservableProperty] private string _refundText;
    [ObservableProperty] private string _creditText;
    [ObservableProperty] private string _who;

    [ObservableProperty] private bool _hasFirms;
    [ObservableProperty] private EmptyState _firmsEmptyView;
    [ObservableProperty] private string _firmsCount;
    [ObservableProperty] private string _firmName;
    [ObservableProperty] private string _firmWhat;
    [ObservableProperty] private string _firmWhere;
    [ObservableProperty] private string _firmNextMark;
    [ObservableProperty] private string _firmRisk;
    [ObservableProperty] private string _firmMessage;
    /// <summary>
    /// Setting FirmMark also raises a change notification for HasFirmMark, so views bound to that
    /// flag refresh with it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasFirmMark))]
    private FirmMark _firmMark;
    [ObservableProperty] private bool _hasJetCard;
    [ObservableProperty] private bool _jetCardOffered;
    [ObservableProperty] private string _jetCardText;
    [ObservableProperty] private string _jetCardNote;
    [ObservableProperty] private IReadOnlyList<Fact> _jetCardFacts;
    [ObservableProperty] private bool _hasManaged;
    [ObservableProperty] private bool _managedOffered;
    [ObservableProperty] private bool _managedHeld;
    [ObservableProperty] private bool _managedForSale;
    [ObservableProperty] private string _managedText;
    [ObservableProperty] private string _managedNote;
    [ObservableProperty] private bool _hasRegular;
    [ObservableProperty] private bool _canOfferRegular;
    [ObservableProperty] private string _regularText;
    [ObservableProperty] private string _regularNote;

    /// <summary>
    /// The generator calls this hook after Search changes to a different value, so each edit
    /// refilters the list at once.
    /// </summary>
    partial void OnSearchChanged(string value) => Filter();
}
