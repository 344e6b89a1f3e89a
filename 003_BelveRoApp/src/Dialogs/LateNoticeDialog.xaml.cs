/*
 * Shows a LateNoticeChoice in a modal window and reports whether the operator chose to send. Ask
 * builds and shows it, and treats anything but true as not sending, including closing the window.
 */
using System.Windows;
using System.Windows.Input;
using BelveRo.App.Pages;

namespace BelveRo.App.Dialogs;

/// <summary>
/// The late-notice confirmation: send the notice now, or not.
/// </summary>
public partial class LateNoticeDialog : Window
{
    public LateNoticeDialog(LateNoticeChoice choice)
    {
        InitializeComponent();
        DataContext = choice;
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

        // DragMove only works while the left button is held, which is why the button state is
        // checked first.
        MouseLeftButtonDown += (_, e) =>
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        };
    }

    /// <summary>
    /// Setting DialogResult closes the window, and the value becomes ShowDialog's result.
    /// </summary>
    private void Send_Click(object sender, RoutedEventArgs e) => DialogResult = true;
    private void NotNow_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    public static bool Ask(LateNoticeChoice choice) => new LateNoticeDialog(choice).ShowDialog() == true;
}
