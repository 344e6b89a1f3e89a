/*
 * Immutable records carry the financial pages' rows, with amounts held as display strings that are
 * already formatted. Only two members compute anything. MonthChoice renders its own label, and
 * StatementRow infers its sign from its amount text.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Hosting;

#pragma warning disable WPF0065

namespace BelveRo.App.Pages;

/// <summary>A month one can open a statement for — the income snapshot for that window.</summary>
public sealed record MonthChoice(int Year, int Month)
{
   /// <summary>
   /// Builds the first day of the chosen month and formats it as full month name and four-digit
   /// year with the Formats.Usd provider. A Month outside 1 to 12 makes the DateTime constructor
   /// throw ArgumentOutOfRangeException.
   /// </summary>
   public override string ToString() => new DateTime(Year, Month, 1).ToString("MMMM yyyy", Formats.Usd);
}

/// <summary>One row of the profit-and-loss sheet.</summary>
public sealed record StatementRow(string Name, string Amount, bool IsTotal = false, string Previous = "")
{
   /// <summary>
   /// Leading whitespace is trimmed first. A hyphen, the Unicode minus sign or an opening
   /// parenthesis (accounting style) marks a negative, so " (1,200)" gives true.
   /// </summary>
   public bool IsNegative => Amount.TrimStart().StartsWith('-') || Amount.TrimStart().StartsWith('−') || Amount.TrimStart().StartsWith('(');
}

/// <summary>One row of the Daily Tail Number report.</summary>
public sealed record TailRow(string Aircraft, string Flights, string Hours, string Fuel, string Maintenance,
                             string Fees, string PerHour, double PerHourPercent = 0);

/// <summary>One row of the t-over-t comparison sheet — where we are now, where we stood then, and the change between.</summary>
public sealed record SheetCompareRow(string Name, string Now, string Then, string Change, bool IsTotal = false, bool IsUp = false);

/// <summary>One step of the sales-to-cash walk: a named flow and the amount it moved.</summary>
public sealed record CashStep(string Name, string Amount, double Percent, string Tone);
