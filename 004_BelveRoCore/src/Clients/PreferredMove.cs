/*
 * PreferredMove values None, Named and Lost, numbered zero, one and two.
 */
namespace BelveRo.Core.Clients;

public enum PreferredMove
{
    None,
    Named,
    Lost,
}
