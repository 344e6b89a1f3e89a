using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using BelveRo.App.Efb;
using BelveRo.Core;
using BelveRo.Core.Tracking;
using BelveRo.Core.Weather;
using BelveRo.Data;
using BelveRo.Sim;

namespace BelveRo.App.Pages;

/// <summary>A flight as one row of the flight list, already formatted for display.</summary>
public sealed record FlightRow(string Route, string Result, string Block, string Touchdown, string When,
    string Tone = "Good", string Aircraft = "", string Outcome = "");

/// <summary>The crew's own flight log for one flight, formatted for display: block times, fuel at each
/// of them, the highest altitude, the touchdown (<see cref="Touchdown"/> the rate, <see cref="TouchdownG"/>
/// its g, <see cref="TouchdownSource"/> where it was read from), and the time paused or interrupted.</summary>
public sealed record FlightLogView(string Out, string Off, string On, string In,
    string FuelOut, string FuelOff, string FuelOn, string FuelIn,
    string MaxAltitude, string Touchdown, string Paused, string Interrupted,
    string TouchdownG = "", string TouchdownSource = "");
