/*
 * Outcomes of reading the simulator list, including an unreadable one.
 */
namespace BelveRo.App;

internal enum SimListState
{
    Unreadable,
    Missing,
    On,
    Off,
    Elsewhere
}
