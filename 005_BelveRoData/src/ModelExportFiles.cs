/*
 * Bundles an export's five output strings, type and model counts, and optional warnings.
 */
using System.Collections.Generic;

namespace BelveRo.Data;

/// <summary>
/// Warnings stays null unless supplied.
/// </summary>
public sealed record ModelExportFiles(
    string AircraftCsv,
    string RatingsCsv,
    string TypeCostsJson,
    string SimAircraftLines,
    string FillsCsv,
    int Types,
    int Models,
    IReadOnlyList<string>? Warnings = null);
