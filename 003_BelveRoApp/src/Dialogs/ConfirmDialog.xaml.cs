/*
 * Shows a borderless question window. Its constructor splits the text into heading and detail,
 * shows or hides the buttons and moves the Escape key to match. Every button, and CloseForLink,
 * ends in Close, which stores Answer and sets DialogResult.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using BelveRo.App.Controls;

namespace BelveRo.App.Dialogs;

/// <summary>
/// A yes or no question to the pilot. The text is a question, optionally followed by a blank line
/// and a detail line set smaller; up to three buttons answer it. The window has no title bar of
/// its own and is dragged by its body.
/// </summary>
public partial class ConfirmDialog
{
    /// <summary><c>true</c> for <c>primary</c>, <c>false</c> for <c>secondary</c>, <c>null</c> for <c>third</c> or the titlebar's close.</summary>
    public bool? Answer { get; private set; }

    public ConfirmDialog(string text, string primary, string secondary, string? third, bool warning)
    {
        InitializeComponent();

        // Owned by the main window where it is loaded, so the dialog is not a separate Alt-Tab
        // peer; otherwise centred on the screen.
        var appWindow = Application.Current?.Dispatcher.CheckAccess() == true
            ? Application.Current.MainWindow
            : null;
        // Only a loaded main window reached on the UI thread becomes the owner; without one, the
        // XAML's CenterOwner gives way to CenterScreen.
        Owner = appWindow is { IsLoaded: true } ? appWindow : null;
        if (Owner is null) WindowStartupLocation = WindowStartupLocation.CenterScreen;

        // Example: "Discard the flight?\n\nIt is lost." shows "Discard the flight?" as the heading
        // and "It is lost." as the detail.
        var caption = text.IndexOf("\n\n", StringComparison.Ordinal);
        // The text up to the first blank line is the heading, the rest the detail.
        Linked.SetText(Headline, caption < 0 ? text : text[..caption]);
        Linked.SetText(Detail, caption < 0 ? "" : text[(caption + 2)..]);
        // An empty detail, including text that ends in the blank line, is collapsed so it leaves
        // no gap.
        Detail.Visibility = Detail.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;

        Primary.Content = primary;
        Secondary.Content = secondary;
        // One option is not a question but a notice, and Escape accepts it too.
        if (secondary.Length == 0)
        {
            Secondary.Visibility = Visibility.Collapsed;
            Primary.IsCancel = true;
        }
        if (third is not null)
        {
            // A third option answers neither way; Escape takes it.
            Third.Content = third;
            Third.Visibility = Visibility.Visible;
            Secondary.IsCancel = false;
            Third.IsCancel = true;
        }

        if (warning)
        {
            Glyph.Data = (Geometry)FindResource("IconAlertCircleOutline");
            Glyph.Fill = (Brush)FindResource("WarnBrush");
        }

        MouseLeftButtonDown += (_, e) =>
        {
            // DragMove works only while the left button is down.
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        };
    }

    void Primary_Click(object sender, RoutedEventArgs e) => Close(true);

    void Secondary_Click(object sender, RoutedEventArgs e) => Close(false);

    void Third_Click(object sender, RoutedEventArgs e) => Close(null);

    /// <summary>
    /// Closes the dialog without the pilot's answer: as the third option where there is one,
    /// otherwise as the secondary.
    /// </summary>
    internal void CloseForLink() => Close((Third.Visibility == Visibility.Visible) ? null : false);

    void Close(bool? answer)
    {
        Answer = answer;
        // DialogResult takes only true or false here, so the third option and the secondary both
        // close as false; Answer tells them apart.
        DialogResult = answer is not null;
    }
}
