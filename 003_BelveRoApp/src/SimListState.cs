/*
 * Enumerates five states, Unreadable through Elsewhere, that a sim listing can take.
 */
namespace BelveRo.App;

internal enum SimListState { Unreadable, Missing, On, Off, Elsewhere }
