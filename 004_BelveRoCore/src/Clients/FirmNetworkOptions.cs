/*
 * Settings for generating firm networks: an on/off switch (off by default), how many groups to
 * draw, which industries, and office counts with per-office sizes. OfficeRange checks Offices and
 * falls back to 3-8 unless it holds two numbers rising from at least 2. So {1, 5} or an empty
 * array gives 3-8.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BelveRo.Core.Clients;

/// <summary>
/// Knobs for the firm networks: the generated groups, the offices they keep, and their sizes.
/// </summary>
public sealed class FirmNetworkOptions
{
    public bool Enabled { get; set; }

    /// <summary>The office count range; falls back to 3-8 when <see cref="Offices"/> is not a valid
    /// range starting at two or more.</summary>
    public int[] OfficeRange => Offices is { Length: 2 } o && o[1] >= o[0] && o[0] >= 2 ? o : new[] { 3, 8 };

    /// <summary>How many groups the generator draws.</summary>
    public int Count { get; set; } = 40;

    /// <summary>The group's office count range. Two is the smallest a network can be - a group of
    /// one is not a group.</summary>
    public int[] Offices { get; set; } = System.Array.Empty<int>();

    /// <summary>
    /// Defaults to 8, matching the upper end of the fallback range, though nothing here links the
    /// two.
    /// </summary>
    public int MaxOffices { get; set; } = 8;

    /// <summary>The industries to run networks in.</summary>
    public List<string> Industries { get; set; } = new();

    public int TravellersPerOffice { get; set; } = 5;

    public int VisitsPerYear { get; set; } = 12;

    public bool GlobalMeeting { get; set; } = true;

    public double OpeningEveryYears { get; set; } = 1;

    public int GlobalAccountFrom { get; set; } = 2;

    public double GlobalFirstHours { get; set; } = 48;
}
