/*
 * Holds one rail group: a fixed heading, glyph and ordered page list, a remembered last page, and
 * an open flag that raises change notifications for the view.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using BelveRo.App.Pages;

namespace BelveRo.App.Shell;

/// <summary>One group in the rail and the pages under it.</summary>
public sealed partial class NavGroup : ObservableObject
{
    public NavGroup(string name, string icon, IReadOnlyList<PageViewModel> pages)
    {
        Name = name;
        Icon = icon;
        Pages = pages;
        // The last page starts as the group's first, so the list must hold at least one page;
        // later changes to Last raise no change notification.
        Last = pages[0];
    }

    /// <summary>Group heading in the rail.</summary>
    public string Name { get; }

    /// <summary>The group's Segoe MDL2 glyph.</summary>
    public string Icon { get; }

    /// <summary>The pages of the group, in order.</summary>
    public IReadOnlyList<PageViewModel> Pages { get; }

    /// <summary>The page last entered from this group's button.</summary>
    public PageViewModel Last { get; set; }

    /// <summary>Whether the group's pages are shown under its button.</summary>
    [ObservableProperty]
    private bool _isOpen;
}
