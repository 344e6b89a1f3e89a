namespace BelveRo.App.Pages;

// Shape data for the Finance page's drawn infographics. Pre-styled values the
// view binds straight in.

/// <summary>One bar in a horizontal breakdown - a label, its share of the whole,
/// and what it amounts to.</summary>
public sealed record BarRow(
    string Name, string Amount, string Share, double Percent,
    string Tone, string Note = "");

/// <summary>One aircraft in the fleet chart - what it brought in against what
/// it cost, and what is left.</summary>
public sealed record AircraftChartRow(
    string Registration, string Model, string SimModel, string Gone,
    double InPercent, double OutPercent,
    string In, string Out, string Net, bool IsProfit,
    string Flying, string PerHour, string Split,
    // Marks the company plane, whose bar is labelled differently.
    bool IsCompany = false);

/// <summary>One loan - what it is, what is owed of what was borrowed, and how
/// much of it is paid off.</summary>
public sealed record LoanChartRow(
    string What, string Owed, string Of,
    double RepaidPercent, string RepaidText,
    string Payment, string Next, bool IsLate);

/// <summary>One slice of a sheet's subtotal - a value and its label.</summary>
public sealed record SheetPart(
    string Name, string Amount, string Tone, bool IsTotal = false);
