using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Extensions.Configuration.UserSecrets;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using BelveRo.Core.Models;
using BelveRo.Data.Imports;
using BelveRo.Online;
using BelveRo.Sim;
using BelveRo.Sim.Crew;
using BelveRo.Sim.Events;
using BelveRo.Sim.Finance;
using BelveRo.Sim.Fleet;
using BelveRo.Sim.Marketing;
using BelveRo.Sim.Ops;
using BelveRo.Sim.World;

namespace BelveRo.App.Pages;

/// <summary>
/// A hangar gauge's choice — the aircraft's id with its registration.
/// </summary>
public sealed record HangarAircraftChoice(Guid Id, string Registration);
