/*
 * Defines three attached bool properties that any element can carry, plus the sentence that says
 * why a control is greyed out. IsOn inherits, so setting it once on a container gives every
 * descendant the same value unless one sets its own. Reads and EnabledWhen don't inherit, so each
 * holds only where it is set, with defaults of false and true.
 */
using System.Windows;

namespace BelveRo.App;

/// <summary>
/// Read-only, as an attached property any element can be set to.
/// </summary>
public static class ReadOnlyMode
{
    /// <summary>Read-only mode is on; inherited by the elements below.</summary>
    public static readonly DependencyProperty IsOnProperty = DependencyProperty.RegisterAttached(
        "IsOn", typeof(bool), typeof(ReadOnlyMode),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

    /// <summary>
    /// Reads is not inherited and defaults to false, so it is true only on elements that set it
    /// themselves.
    /// </summary>
    public static readonly DependencyProperty ReadsProperty = DependencyProperty.RegisterAttached(
        "Reads", typeof(bool), typeof(ReadOnlyMode),
        new FrameworkPropertyMetadata(false));

    /// <summary>
    /// EnabledWhen defaults to true, so an element that never sets it reads true.
    /// </summary>
    public static readonly DependencyProperty EnabledWhenProperty = DependencyProperty.RegisterAttached(
        "EnabledWhen", typeof(bool), typeof(ReadOnlyMode),
        new FrameworkPropertyMetadata(true));

    /// <summary>
    /// This returns the effective value, so an element that never set IsOn gets its nearest
    /// ancestor's value, or false at the root.
    /// </summary>
    public static bool GetIsOn(DependencyObject d) => (bool)d.GetValue(IsOnProperty);
    public static void SetIsOn(DependencyObject d, bool value) => d.SetValue(IsOnProperty, value);

    public static bool GetReads(DependencyObject d) => (bool)d.GetValue(ReadsProperty);
    public static void SetReads(DependencyObject d, bool value) => d.SetValue(ReadsProperty, value);

    public static bool GetEnabledWhen(DependencyObject d) => (bool)d.GetValue(EnabledWhenProperty);
    public static void SetEnabledWhen(DependencyObject d, bool value) => d.SetValue(EnabledWhenProperty, value);

    /// <summary>Why a control is greyed out while read-only mode is on.</summary>
    public const string Why = "Read-only: the server can't be reached. This works again once it answers.";
}
