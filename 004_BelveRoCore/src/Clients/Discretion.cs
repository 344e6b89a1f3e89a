/*
 * Discretion values, with Neutral first and therefore the zero default.
 */
namespace BelveRo.Core.Clients;

public enum Discretion
{
    Neutral,
    Private,
    Attention,
}
