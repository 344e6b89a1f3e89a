/*
 * Seven FirmEventKind values, implicitly numbered zero through six in order.
 */
namespace BelveRo.Core.Clients;

public enum FirmEventKind
{
    Health,
    Fold,
    Talks,
    Blocked,
    Split,
    Division,
    Refill,
}
