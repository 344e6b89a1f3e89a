/*
 * Holds one home-page status check: label, text, tone, mark and optional tooltip.
 */
using System.Windows;
using System.Windows.Controls;

using BelveRo.Sim;
using BelveRo.Data;

namespace BelveRo.App.Pages;

public sealed record DeskCheck(
    string Label,
    string Text,
    string Tone,
    string Mark,
    string ToolTip = "");
