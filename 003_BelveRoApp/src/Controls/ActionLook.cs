/*
 * Declares two attached properties for a row: State, defaulting to ActionState.Unknown, and Time,
 * defaulting to an empty string. It also declares a one-way converter that renders a DateTime
 * through MidFlightActions.Zulu. That lets a binding show the same time text the actions
 * themselves write.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using BelveRo.Core.Inflight;

namespace BelveRo.App.Controls;

/// <summary>
/// Attached properties an inflight action's row carries: its
/// <see cref="ActionState"/> and its time as text, so templates and the
/// acknowledgement can read both off the row.
/// </summary>
public static class ActionLook
{
    public static readonly DependencyProperty StateProperty =
        DependencyProperty.RegisterAttached("State", typeof(ActionState), typeof(ActionLook),
            new FrameworkPropertyMetadata(ActionState.Inactive));

    public static ActionState GetState(DependencyObject d) => (ActionState)d.GetValue(StateProperty);
    public static void SetState(DependencyObject d, ActionState value) => d.SetValue(StateProperty, value);

    public static readonly DependencyProperty TimeProperty =
        DependencyProperty.RegisterAttached("Time", typeof(string), typeof(ActionLook),
            new FrameworkPropertyMetadata(""));
    /// <summary>
    /// Because Time defaults to an empty string, a row whose time was never set reads as empty text
    /// rather than null.
    /// </summary>
    public static string GetTime(DependencyObject d) => (string)d.GetValue(TimeProperty);
    public static void SetTime(DependencyObject d, string value) => d.SetValue(TimeProperty, value);
}

/// <summary>
/// A DateTime as the UTC clock time the inflight actions write; anything else
/// as an empty string.
/// </summary>
public sealed class ZuluConverter : IValueConverter
{
    /// <summary>A DateTime as its UTC clock time, written the way the inflight actions write it.</summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is DateTime time ? BelveRo.Core.Inflight.MidFlightActions.Zulu(time) : "";

    /// <summary>
    /// Conversion is one-way only; a two-way binding through this converter throws when it writes
    /// back.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
