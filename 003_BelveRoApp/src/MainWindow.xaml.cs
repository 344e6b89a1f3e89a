/*
 * The main window: built by the host over the shell, which becomes its DataContext. When the window
 * has loaded, it starts the shell's opening (ShellViewModel.InitializeAsync: the kept sign-in, else
 * the login screen), once; a failure there is logged and leaves the login screen up.
 */
using System.Windows;
using Serilog;
using BelveRo.App.Shell;

namespace BelveRo.App;

/// <summary>The program's one window, over <see cref="ShellViewModel"/>.</summary>
public partial class MainWindow : Window
{
    private readonly ShellViewModel _shell;

    public MainWindow(ShellViewModel shell)
    {
        _shell = shell;
        InitializeComponent();
        DataContext = shell;
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        Loaded -= OnLoaded;
        try
        {
            await _shell.InitializeAsync();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "The shell's opening failed");
        }
    }
}
