/*
 * MemoryAskKind values Aircraft to Usual, numbered zero to three implicitly.
 */
namespace BelveRo.Core.Clients;

public enum MemoryAskKind
{
    Aircraft,
    Type,
    Captain,
    Usual,
}
