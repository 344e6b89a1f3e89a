/*
 * The company's look (its mark, initials, colours and font) as the program shows it now. Set
 * replaces it, hands its primary colour to ThemePalette (the "Company" accent) and raises Changed
 * with the new look, from whichever thread set it; the shell's header and the Settings page follow
 * it.
 */
using BelveRo.Core.Companies;

namespace BelveRo.App.Themes;

/// <summary>The company's look, and who is told when it changes.</summary>
public static class CompanyLookFeed
{
    /// <summary>The look shown now; null before one is read or when the company has none.</summary>
    public static CompanyLook? Current { get; private set; }

    public static event Action<CompanyLook?>? Changed;

    public static void Set(CompanyLook? look)
    {
        Current = look;
        var app = System.Windows.Application.Current;
        if (app is not null) app.Dispatcher.Invoke(() => ThemePalette.SetCompany(look?.Primary));
        else ThemePalette.SetCompany(look?.Primary);
        Changed?.Invoke(look);
    }
}
