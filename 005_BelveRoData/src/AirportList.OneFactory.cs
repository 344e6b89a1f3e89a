/*
 * A static holder whose only member is a private context factory, usable only inside AirportList.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Airports;

namespace BelveRo.Data;

public static partial class AirportList
{
 /// <summary>
 /// A factory that hands out world contexts over one fixed set of options.
 /// </summary>
 private sealed class OneFactory(DbContextOptions<WorldDbContext> options) : IDbContextFactory<WorldDbContext>
 {
  /// <summary>
  /// Every call returns a new context, which the caller disposes.
  /// </summary>
  public WorldDbContext CreateDbContext() => new(options);
 }
}
