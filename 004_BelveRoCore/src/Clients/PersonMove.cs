/*
 * PersonMove values, None first, so the zero default reads None.
 */
namespace BelveRo.Core.Clients;

public enum PersonMove
{
    None,
    Founds,
    Moves,
}
