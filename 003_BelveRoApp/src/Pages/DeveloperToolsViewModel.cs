/*
 * Drives a hidden admin page. Each command checks its typed input, sends one request through the
 * developer service, shows the reply text as status and toast, then reloads the page. LoadAsync
 * rebuilds the overview facts and the tuning rows from the server, so any successful command
 * discards unsaved edits in other rows. Failures, including input that doesn't parse, end as
 * Status text and a log warning rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using BelveRo.Data;

namespace BelveRo.App.Pages;

/// <summary>
/// The developer's own tools, behind the one hidden page. They're in the client: they go
/// through <see cref="IDeveloperService"/>, which calls the server as this account. Resetting the
/// world is the one that can't run there, because it removes the database under the server: its
/// steps are listed, to type once on the host.
/// </summary>
public sealed partial class DeveloperToolsViewModel : ObservableObject
{
    private readonly IDeveloperService tools;
    private readonly ToastService toasts;
    private readonly ILogger<DeveloperToolsViewModel> logger;
    /// <summary>
    /// Optional; when it is null, Where falls back to the words The world.
    /// </summary>
    private readonly SharedWorld? shared;

    public DeveloperToolsViewModel(IDeveloperService tools, ToastService toasts,
        ILogger<DeveloperToolsViewModel> logger, SharedWorld? shared = null)
    {
        this.tools = tools;
        this.toasts = toasts;
        this.logger = logger;
        this.shared = shared;
        this.Tuning = new ObservableCollection<TuningRow>();
        // The backup runs first, and the server is stopped before the reset and started after it;
        // CopyStep hands the steps out one at a time.
        this.ResetSteps = ["./backup.sh", "docker compose stop server",
            "docker compose run --rm server --reset-world RESET", "docker compose start server"];
    }

    public ObservableCollection<TuningRow> Tuning { get; }

    /// <summary>The figures the server reports for the world.</summary>
    [ObservableProperty]
    private IReadOnlyList<Fact> _overview = Array.Empty<Fact>();

    [ObservableProperty]
    private string _status = "";

    [ObservableProperty]
    private string _cashAmount = "1000000";

    [ObservableProperty]
    private string _registration = "";

    [ObservableProperty]
    private string _aircraftTo = "";

    [ObservableProperty]
    private string _condition = "100";

    [ObservableProperty]
    private string _pilotTo = "";

    [ObservableProperty]
    private string _rating = "";

    /// <summary>Who can open this page: the server's admins.</summary>
    public string Where => $"{this.shared?.ServerName ?? "The world"}'s admins, made with: " +
                           "docker compose run --rm server --admin <e-mail>";

    /// <summary>The reset, in the order it's done: copied one at a time to a terminal.</summary>
    public IReadOnlyList<string> ResetSteps { get; }

    /// <summary>Opens the page: the world card and the tuning's current values.</summary>
    public async Task LoadAsync()
    {
        // Where is computed and has no change notification of its own, so it is raised on each
        // load to pick up the current server name.
        this.OnPropertyChanged(nameof(Where));
        try
        {
            IReadOnlyList<DeveloperFigure> figures =
                await this.tools.OverviewAsync(default);
            // Only label and value carry over; the other Fact fields are left blank or false.
            this.Overview = figures.Select(f => new Fact(f.Label, f.Value, "", "", false)).ToList();
            // The rows are cleared before the tuning call, so if that call fails the list stays
            // empty while the overview is already updated.
            this.Tuning.Clear();
            foreach (TuningValue value in
                     await this.tools.TuningAsync(default))
            {
                this.Tuning.Add(new TuningRow(value));
            }
        }
        catch (Exception ex)
        {
            this.logger.LogWarning(ex, "The developer tools couldn't load");
            this.Status = ex.Message;
        }
    }

    [RelayCommand]
    private Task AddCashAsync() => this.RunAsync("Cash", () =>
    {
        // With invariant culture and Number style, a sign, a decimal point and comma group
        // separators are accepted, so 1,000,000 reads as 1000000 and -250000 takes cash away.
        if (!decimal.TryParse(this.CashAmount, NumberStyles.Number, CultureInfo.InvariantCulture,
                out decimal amount))
        {
            // This is thrown inside the delegate, so RunAsync catches it and shows the text as
            // Status without calling the server.
            throw new FormatException("Type an amount in dollars: 250000, or -250000 to take it.");
        }

        return this.tools.AddCashAsync(amount, default);
    });

    /// <summary>
    /// Both strings are sent as typed, even when empty; the service's reply or error decides the
    /// outcome.
    /// </summary>
    [RelayCommand]
    private Task MoveAircraftAsync() => this.RunAsync("Aircraft", () =>
        this.tools.SetAircraftAtAsync(this.Registration, this.AircraftTo,
            default));

    [RelayCommand]
    private Task SetConditionAsync() => this.RunAsync("Condition", () =>
    {
        // Float style has no group separators, so 1,000 fails here; the 0 to 100 range is not
        // checked in this method.
        if (!double.TryParse(this.Condition, NumberStyles.Float, CultureInfo.InvariantCulture,
                out double value))
        {
            throw new FormatException("Type the condition as a number from 0 to 100.");
        }

        return this.tools.SetConditionAsync(this.Registration, value,
            default);
    });

    [RelayCommand]
    private Task MovePilotAsync() => this.RunAsync("Pilot", () =>
        this.tools.SetPilotAtAsync(this.PilotTo, default));

    [RelayCommand]
    private Task AddRatingAsync() => this.RunAsync("Rating", () =>
        this.tools.AddRatingAsync(this.Rating, default));

    /// <summary>A day now, not the next midnight.</summary>
    [RelayCommand]
    private Task RunWorldAsync() => this.RunAsync("World", () =>
        this.tools.RunWorldAsync(default));

    [RelayCommand]
    private Task SaveTuningAsync(TuningRow? row)
    {
        // A null row does nothing.
        return row is null
            ? Task.CompletedTask
            : this.RunAsync("Tuning", () =>
            {
                // This parses the row's edited text, not the loaded value.
                if (!decimal.TryParse(row.Value, NumberStyles.Number,
                        CultureInfo.InvariantCulture, out decimal value))
                {
                    throw new FormatException($"Type {row.Label} as a number.");
                }

                return this.tools.SetTuningAsync(row.Key, value,
                    default);
            });
    }

    /// <summary>
    /// Passing null instead of a number is the request that restores the stock value.
    /// </summary>
    [RelayCommand]
    private Task DefaultTuningAsync(TuningRow? row) => row is null
        ? Task.CompletedTask
        : this.RunAsync("Tuning", () =>
            this.tools.SetTuningAsync(row.Key, null, default));

    /// <summary>Copies a step to the clipboard: to a terminal, at the host.</summary>
    [RelayCommand]
    private void CopyStep(string? step)
    {
        // Null or empty steps are ignored, so nothing blank reaches the clipboard.
        if (string.IsNullOrEmpty(step))
        {
            return;
        }

        try
        {
            System.Windows.Clipboard.SetText(step);
            this.toasts.Show("Copied", step);
        }
        catch (COMException ex)
        {
            // The clipboard can be held by another app for a moment.
            this.logger.LogWarning(ex, "Copying a reset step failed");
            // Only COMException is caught; the step stays on screen to copy by hand.
            this.Status = "The clipboard is busy: select the step and copy it yourself.";
        }
    }

    private async Task RunAsync(string what, Func<Task<string>> call)
    {
        try
        {
            // The status is set before the reload, so a failed load can still overwrite it with
            // its own message.
            this.Status = await call();
            this.toasts.Show(what, this.Status);
            // Reloading after every success makes the figures and tuning rows show the change;
            // LoadAsync handles its own errors.
            await this.LoadAsync();
        }
        catch (Exception ex)
        {
            // On failure there is no toast and no reload.
            this.logger.LogWarning(ex, "Developer tools: {What} failed", what);
            this.Status = ex.Message;
        }
    }
}

/// <summary>One tuning number, with the stock value it keeps without the override.</summary>
public sealed partial class TuningRow : ObservableObject
{
    private readonly TuningValue tuning;

    public TuningRow(TuningValue tuning)
    {
        this.tuning = tuning;
        // The value is stored as text for editing, with at most two decimals and no trailing
        // zeros: 12.5 shows as 12.5 and 3 as 3.
        this._value = tuning.Value.ToString("0.##", CultureInfo.InvariantCulture);
    }

    public string Key => this.tuning.Key;

    public string Group => this.tuning.Group;

    public string Label => this.tuning.Label;

    /// <summary>What the number is without the override.</summary>
    public string Default => $"economy.json {this.tuning.Default:N0}";

    public bool Overridden => this.tuning.Overridden;

    /// <summary>
    /// This is the edited text; it is parsed only when the row is saved.
    /// </summary>
    [ObservableProperty]
    private string _value;
}
