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

namespace BelveRo.App.Pages;

// Clients, business ledger, credit, complaints.
public sealed partial class ClientsPageViewModel : PageViewModel
{
    /// <summary>
    /// These start as empty strings, so bound labels have text before their first assignment.
    /// Fields without an initializer start as null, and the flags start as false.
    /// </summary>

    /// <summary>
    /// Setting FirmMark also raises a change notification for HasFirmMark, so views bound to that
    /// flag refresh with it.
    /// </summary>

    /// <summary>
    /// The generator calls this hook after Search changes to a different value, so each edit
    /// refilters the list at once.
    /// </summary>
    partial void OnSearchChanged(string value) => Filter();
}
