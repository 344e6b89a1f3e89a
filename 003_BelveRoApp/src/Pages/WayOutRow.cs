/*
 * Displays one way out of a disrupted trip and decides whether its button can act.
 */
using CommunityToolkit.Mvvm.Input;
using BelveRo.Core.Trips;

namespace BelveRo.App.Pages;

/// <summary>One way out, as the flight prompt shows it.</summary>
public sealed record WayOutRow(
    int Number,
    string Title,
    string Cost,
    string Detail,
    string Button,
    WayOut Way,
    bool IsLead)
{
    public bool CanAct => Way.Possible && Button.Length > 0;

    /// <summary>
    /// Quiet rows are ones that can act but are not the lead.
    /// </summary>
    public bool IsQuiet => CanAct && !IsLead;
}
