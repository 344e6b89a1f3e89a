/*
 * Immutable row of preformatted display text for one event's work item.
 */
using System;
using BelveRo.Data.Views;

namespace BelveRo.App.Pages;

public sealed record EventWorkRow(
    string Route, Guid? ClientId, string ClientName, string ClientRest, string When, string Price, Chip Chip)
{
    /// <summary>
    /// True exactly when ClientId holds a value.
    /// </summary>
    public bool HasClientLink => ClientId is not null;
}
