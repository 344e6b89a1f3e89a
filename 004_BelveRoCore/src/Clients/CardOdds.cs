/*
 * CardOdds values: Unlikely is zero, Maybe one, Likely two.
 */
namespace BelveRo.Core.Clients;

public enum CardOdds
{
    Unlikely,
    Maybe,
    Likely,
}
