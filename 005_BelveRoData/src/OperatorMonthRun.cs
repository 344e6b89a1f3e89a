/*
 * An immutable per-region tally whose properties are init-only, so changes come through
 * with-expressions.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

public sealed record OperatorMonthRun(
    string RegionId,
    int Months,
    int Opened,
    int Closed,
    int Merged);
