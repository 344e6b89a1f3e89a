using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Fuel;
using BelveRo.Core.Names;

namespace BelveRo.Data;

/// <summary>
/// What a rename of existing operators and pilots covers: operators, pilots, or both, optionally narrowed to one operator.
/// </summary>
public sealed record RenameScope(
    bool Operators = true,
    bool Pilots = true,
    Guid? OnlyOperator = null);

/// <summary>
/// One rename: the kind of record, the culture drawn from, and the name before and after.
/// </summary>
public sealed record RenameRow(string Kind, string Culture, string Before, string After);

/// <summary>
/// The result of a rename run: the counts (plus what was kept), a sample for the console, and the report text.
/// </summary>
public sealed record RenameReport(
    bool Applied,
    int OperatorsRenamed,
    int OperatorsKept,
    int PilotsRenamed,
    int HiredRenamed,
    int PilotsKept,
    IReadOnlyList<RenameRow> Sample,
    string Text);
