/*
 * RivalOfferStatus values Open to Lapsed, numbered zero through four in order.
 */
namespace BelveRo.Core.Clients;

public enum RivalOfferStatus
{
    Open,
    Matched,
    Sweetened,
    LetGo,
    Lapsed,
}
