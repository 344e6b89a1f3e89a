/*
 * Holds three counts, Faded, Changed and Tenants, from one relationship pass.
 */
namespace BelveRo.Data;

public sealed record RelationPass(int Faded, int Changed, int Tenants);
