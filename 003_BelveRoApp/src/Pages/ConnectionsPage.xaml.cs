/*
 * Holds one connection row's name, status chip and detail as a positional record with member-wise
 * value equality.
 */
using BelveRo.Data.Views;

namespace BelveRo.App.Pages;

public sealed record ConnectionRow(string Name, Chip State, string Detail);
