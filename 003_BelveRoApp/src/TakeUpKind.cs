/*
 * Three choices; an unset value reads as Track, the zero member.
 */
namespace BelveRo.App;

internal enum TakeUpKind { Track, Send, Discard }
