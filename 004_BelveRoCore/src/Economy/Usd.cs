/*
 * Writes dollar amounts the one way the game shows them: whole dollars, US culture ("$12,400").
 */
using System.Globalization;

namespace BelveRo.Core.Economy;

/// <summary>Dollar amounts as text, shared by every part that shows money.</summary>
public static class Usd
{
    private static readonly CultureInfo Us = CultureInfo.GetCultureInfo("en-US");

    /// <summary>No money: the amount of an entry that books nothing.</summary>
    public const decimal Zero = 0m;

    /// <summary>The amount in whole dollars ("$12,400"; a negative one "-$12,400").</summary>
    public static string Text(decimal amount) => amount.ToString("C0", Us);
}
