using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Extensions.Configuration.UserSecrets;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using BelveRo.Online;
using BelveRo.Sim;

namespace BelveRo.App.Pages;

/// <summary>
/// A hangar gauge's choice — the aircraft's id with its registration.
/// </summary>
public sealed record HangarAircraftChoice(Guid Id, string Registration);
