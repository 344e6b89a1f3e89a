/*
 * Short notices over the shell: a title, an optional line, and an optional action that opens a page
 * (through the Navigator) or just closes the notice. Any thread may show one: the notice is added
 * on the UI thread, newest last, at most MaxShown at once (the oldest goes), and each closes itself
 * after its time, or when its action or close is pressed.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Input;

namespace BelveRo.App;

/// <summary>The notices the shell shows, and how pages raise them.</summary>
public sealed class ToastService(Navigator navigator)
{
    /// <summary>More than this and the oldest shown goes.</summary>
    public const int MaxShown = 4;

    /// <summary>How long a notice stays when its caller names no time.</summary>
    public static readonly TimeSpan DefaultTime = TimeSpan.FromSeconds(8);

    /// <summary>What is on screen now, oldest first; the shell's toast area binds to it.</summary>
    public ObservableCollection<Toast> Shown { get; } = [];

    /// <summary>
    /// Shows a notice. With a page, its action opens that page (on view, or tab, when given) under
    /// actionLabel (or action); without one, a label still closes it.
    /// </summary>
    public void Show(string title, string? detail = null, Type? page = null, string? actionLabel = null,
        string? view = null, string? action = null, string? tab = null) =>
        Add(title, detail, page, actionLabel ?? action ?? (page is null ? null : "Open"), view ?? tab, DefaultTime);

    private void Add(string title, string? detail, Type? page, string? label, string? view, TimeSpan time)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null) return;          // no window to show it in
        if (!dispatcher.CheckAccess()) { dispatcher.BeginInvoke(() => Add(title, detail, page, label, view, time)); return; }

        Toast toast = null!;
        var timer = new DispatcherTimer(DispatcherPriority.Normal, dispatcher) { Interval = time };
        void Close() { timer.Stop(); Shown.Remove(toast); }
        toast = new Toast(title, string.IsNullOrWhiteSpace(detail) ? null : detail, label,
            new RelayCommand(() => { Close(); if (page is not null) navigator.To(page, view); }),
            new RelayCommand(Close));
        timer.Tick += (_, _) => Close();
        Shown.Add(toast);
        while (Shown.Count > MaxShown) Shown.RemoveAt(0);
        timer.Start();
    }
}

/// <summary>One notice: what it says, its action's label (null: none) and what its buttons do.</summary>
public sealed record Toast(string Title, string? Detail, string? ActionLabel, ICommand Act, ICommand Close);
