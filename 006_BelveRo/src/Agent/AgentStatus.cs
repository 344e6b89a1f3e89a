/*
 * Bundles an AgentState and a text line into one immutable value.
 */
namespace BelveRo.Agent;

/// <summary>
/// Record syntax supplies equality, ToString and deconstruction.
/// </summary>
internal sealed record AgentStatus(AgentState State, string Line);
