/*
 * DealBlock values; None is zero, so an unset value reads None.
 */
namespace BelveRo.Core.Clients;

public enum DealBlock
{
    None,
    Gone,
    BuyerStruggling,
    Ceiling,
    Limits,
}
