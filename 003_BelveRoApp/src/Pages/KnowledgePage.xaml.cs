using System.Windows;
using System.Windows.Controls;
using BelveRo.Core.Companies;

namespace BelveRo.App.Pages;

/// <summary>One fact card's data: the label, the value, the note, the tone, and whether it is a total.</summary>
public sealed record Fact(
    string Label,
    string Value,
    string Note = "",
    string Tone = "",
    bool IsTotal = false);
