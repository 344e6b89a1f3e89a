/*
 * Holds a completion flag and one text line for the player's answer.
 */
namespace BelveRo.Data;

public sealed record ClientMoveAnswer(bool Done, string Line);
