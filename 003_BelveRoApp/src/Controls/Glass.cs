/*
 * Gives Border panels a glass backing through an attached Kind property. A Kind other than None
 * binds the Border's Background to a theme brush, hooks its Loaded and Unloaded events and adds it
 * to a weak, lock-guarded list; None reverses this. Every list update advances a generation
 * counter, so readers can tell when the list may have changed. After each change,
 * GlassFrame.Around for the border, when it returns one, is asked to PlaceSoon. Ground, Glow and
 * OnSheet are plain attached flags; OnSheet inherits down the element tree.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;

namespace BelveRo.App.Controls;

/// <summary>
/// Attached glass backing for Borders. A Kind other than None lists the
/// Border among the glass panels and gives it the theme's solid glass brush
/// (the chrome one for Chrome); None unlists it and clears the backing.
/// </summary>
public static class Glass
{
    /// <summary>Advances whenever the panel list changes.</summary>
    private static int _generation;

    /// <summary>
    /// Changes run OnKind, and the None default means a Border starts unlisted with its own
    /// Background.
    /// </summary>
    public static readonly DependencyProperty KindProperty =
        DependencyProperty.RegisterAttached(
            "Kind", typeof(GlassKind), typeof(Glass),
            new PropertyMetadata(GlassKind.None, OnKind));

    public static readonly DependencyProperty GroundProperty =
        DependencyProperty.RegisterAttached(
            "Ground", typeof(bool), typeof(Glass),
            new PropertyMetadata(true));

    public static readonly DependencyProperty GlowProperty =
        DependencyProperty.RegisterAttached(
            "Glow", typeof(bool), typeof(Glass),
            new PropertyMetadata(false));

    /// <summary>
    /// With Inherits, a value set on an ancestor is seen by every descendant that sets none of its
    /// own.
    /// </summary>
    public static readonly DependencyProperty OnSheetProperty =
        DependencyProperty.RegisterAttached(
            "OnSheet", typeof(bool), typeof(Glass),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

    public static GlassKind GetKind(DependencyObject d) => (GlassKind)d.GetValue(KindProperty);

    public static bool GetGround(DependencyObject d) => (bool)d.GetValue(GroundProperty);

    public static void SetGround(DependencyObject d, bool value) => d.SetValue(GroundProperty, value);

    public static bool GetGlow(DependencyObject d) => (bool)d.GetValue(GlowProperty);

    public static void SetGlow(DependencyObject d, bool value) => d.SetValue(GlowProperty, value);

    public static void SetKind(DependencyObject d, GlassKind value) => d.SetValue(KindProperty, value);

    public static bool GetOnSheet(DependencyObject d) => (bool)d.GetValue(OnSheetProperty);

    public static void SetOnSheet(DependencyObject d, bool value) => d.SetValue(OnSheetProperty, value);

    private static void OnKind(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Elements other than Border keep the value but get no backing and are never listed.
        if (d is not Border border)
        {
            return;
        }

        // Unhooking first stops a change from one non-None kind to another from subscribing the
        // same handlers twice; removing a handler that was never added does nothing.
        border.Loaded -= OnPanelLoaded;
        border.Unloaded -= OnPanelUnloaded;

        if ((GlassKind)e.NewValue == GlassKind.None)
        {
            List(border, false);
            // Background is cleared only when glass had set it, so a Border that never had a Kind
            // keeps its own Background.
            if ((GlassKind)e.OldValue != GlassKind.None)
            {
                border.ClearValue(Border.BackgroundProperty);
            }

            GlassFrame.Around(border)?.PlaceSoon();
            return;
        }

        border.Loaded += OnPanelLoaded;
        border.Unloaded += OnPanelUnloaded;
        List(border, true);

        // A resource reference, not a one-off lookup, so the backing follows theme switches;
        // Chrome takes GlassChromeSolidBrush and every other non-None kind takes GlassSolidBrush.
        border.SetResourceReference(
            Border.BackgroundProperty,
            (GlassKind)e.NewValue == GlassKind.Chrome ? "GlassChromeSolidBrush" : "GlassSolidBrush");

        GlassFrame.Around(border)?.PlaceSoon();
    }

    private static void OnPanelLoaded(object sender, RoutedEventArgs e)
    {
        // Handlers are attached only to Borders in OnKind, so the cast holds.
        var border = (Border)sender;
        // Puts a panel back on the list after an earlier Unloaded removed it.
        List(border, true);

        GlassFrame.Around(border)?.PlaceSoon();
    }

    /// <summary>Unlists a panel only once it has really left the tree; an
    /// Unloaded that arrives while the panel is still loaded is a re-parent.</summary>
    private static void OnPanelUnloaded(object sender, RoutedEventArgs e)
    {
        if (sender is Border { IsLoaded: false } border)
        {
            List(border, false);
        }
    }

    /// <summary>List, and the generation it carries.</summary>
    private static void List(Border border, bool listed)
    {
        lock (Panels)
        {
            // Matches by reference against live targets only, so a collected entry never matches.
            var at = Panels.FindIndex(w => w.TryGetTarget(out var b) && ReferenceEquals(b, border));
            // Adding a listed panel or removing an unlisted one leaves the list as it is, yet the
            // generation below still advances.
            if (listed && at < 0)
            {
                Panels.Add(new WeakReference<Border>(border));
            }
            else if (!listed && at >= 0)
            {
                Panels.RemoveAt(at);
            }

            // Entries whose Border has been collected are pruned on every call.
            Panels.RemoveAll(w => !w.TryGetTarget(out _));
        }

        // Runs outside the lock, and Generation reads it with Volatile.Read.
        Interlocked.Increment(ref _generation);
    }

    /// <summary>The listed glass panels, held weakly.</summary>
    internal static readonly List<WeakReference<Border>> Panels = new();

    internal static int Generation => Volatile.Read(ref _generation);
}
