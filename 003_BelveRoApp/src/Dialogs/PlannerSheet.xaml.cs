/*
 * Hosts the density planner chart in a modal window and wires it to PlannerSheetViewModel in both
 * directions. Drops on the chart go to the model's async handlers, and the model's events push
 * snapped starts, zones and kept starts back onto the chart. The model's Done event closes the
 * sheet with true and Close closes it with false, while height changes keep the window inside the
 * screen's work area.
 */
using System.Windows;
using System.Windows.Input;
using BelveRo.App.Controls.Charts;
using BelveRo.App.Pages;

namespace BelveRo.App.Dialogs;

/// <summary>
/// The density planner as a sheet: the same <see cref="PlannerGrid"/>, on its
/// own surface, so more than one place can open it.
/// </summary>
public partial class PlannerSheet : Window
{
    public PlannerSheet(PlannerSheetViewModel model)
    {
        InitializeComponent();
        DataContext = model;
        // The main window owns the dialog only once it is loaded and reachable
        // from this thread; otherwise the dialog centers on the screen.
        var app = Application.Current;
        Owner = app is not null && app.CheckAccess() && app.MainWindow is { IsLoaded: true } main
            ? main
            : null;
        if (Owner is null)
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        // The sheet caps itself to the work area: a window taller than the
        // screen would put its title and actions off-screen, so the limit holds
        // the height and leaves the chart block to scroll.
        MaxHeight = SystemParameters.WorkArea.Height;
        // MaxHeight caps the size but does not move the window, so a sheet that grows can still
        // run past the bottom; each height change re-fits it.
        SizeChanged += (_, e) =>
        {
            if (e.HeightChanged)
            {
                KeepInWorkArea();
            }
        };

        // The handlers are async lambdas, so the chart does not wait for the model to finish
        // handling a drop before going on.
        Planner.Dropped += async (starts, stop) => await model.DroppedAsync(starts, stop);
        model.SnappedBack += (stop, at) => Planner.SetStart(stop, at);
        model.ZonesRead += zones => Planner.ShowZones(zones);
        model.StartsKept += starts => Planner.SetStarts(starts);
        Planner.PositioningDropped += async (planId, at) =>
            await model.PositioningMovedAsync(planId, at);
        // Setting DialogResult only works on a window shown with ShowDialog, so Done must only be
        // raised while the sheet is open modally.
        model.Done += () => DialogResult = true;

        MouseLeftButtonDown += (_, e) =>
        {
            // Presses that start on the chart are left to it, so dragging starts on the planner
            // does not move the window.
            if (e.ButtonState == MouseButtonState.Pressed &&
                e.OriginalSource is not PlannerGrid)
            {
                DragMove();
            }
        };
    }

    /// <summary>
    /// Keeps the sheet on the screen after its height changes. Only a sheet
    /// whose center lies in the work area is moved: its bottom is pulled up
    /// into the work area where it fits, and its top never goes above the work
    /// area's top, so the title and the actions stay reachable.
    /// </summary>
    private void KeepInWorkArea()
    {
        var work = SystemParameters.WorkArea;
        // A NaN Top means the window has no set position yet, so there is nothing to adjust.
        if (double.IsNaN(Top) || !work.Contains(new Point(Left + ActualWidth / 2, Top + ActualHeight / 2)))
        {
            return;
        }

        if (Top + ActualHeight > work.Bottom)
        {
            // For example, with a work area from 0 to 1040 and a 700-high sheet at Top 500, Top
            // becomes max(0, 340) = 340; a 1200-high sheet gives -160, which is clamped to 0.
            Top = System.Math.Max(work.Top, work.Bottom - ActualHeight);
        }

        // This catches a sheet whose top is already above the work area even when its bottom fits.
        if (Top < work.Top)
        {
            Top = work.Top;
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
