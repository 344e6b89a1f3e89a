/*
 * Window visibility states and three presence levels; unset values default to Foreground and
 * Normal.
 */
namespace BelveRo.App;

public enum WindowPresence { Foreground, Background, Hidden }
public enum PresenceLevel { Normal, Low, Quiet }
