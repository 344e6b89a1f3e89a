/*
 * Four glass styles; an unset value reads as None, the zero member.
 */
namespace BelveRo.App.Controls;

public enum GlassKind { None, Card, Lead, Chrome }
