/*
 * Immutable records carry a reset's requested scope in and its outcome, with retired and posted
 * rows, back out.
 */
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;

namespace BelveRo.Data;
/// <summary>
/// Taken and Events default to false when omitted.
/// </summary>
public sealed record BoardResetScope(double FillPercent, bool Taken = false, bool Events = false);
public sealed record BoardResetRow(string Kind, AircraftClass Class, string Size);
public sealed record BoardResetReport(bool Applied, IReadOnlyList<BoardResetRow> Retired, IReadOnlyList<BoardResetRow> Posted, int Kept, string Text);
