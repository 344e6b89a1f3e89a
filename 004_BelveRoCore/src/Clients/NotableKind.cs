/*
 * NotableKind values; None at zero makes an unset value mean None.
 */
namespace BelveRo.Core.Clients;

public enum NotableKind
{
    None,
    MissedWellKnown,
    Perfect,
    LongHaul,
    TopClient,
    Departure,
}
