/*
 * RivalAnswer values; Match is zero and therefore the default value.
 */
namespace BelveRo.Core.Clients;

public enum RivalAnswer
{
    Match,
    Sweeten,
    LetGo,
}
