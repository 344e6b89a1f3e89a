/*
 * Another version's EfbChoice (id and label only), moved here from EfbRelay.cs; EfbDebriefTypes.cs holds this version's fuller one.
 */

namespace BelveRo.Data.Efb;

/// <summary>One choice a command offers — a key, a handle, a face.</summary>
public sealed record EfbChoice(string Id, string Label);
