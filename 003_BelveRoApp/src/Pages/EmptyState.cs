/*
 * Describes an empty list's icon and message, with an action that shows only when both a command
 * and a label are given.
 */
using System.Windows.Input;

namespace BelveRo.App.Pages;

/// <summary>What a list says when it has nothing, and the one thing to do about it.</summary>
public sealed record EmptyState(string Icon, string Text, string ActionLabel = "", ICommand? Action = null)
{
    public bool HasAction => Action is not null && ActionLabel.Length > 0;
}
