using System;

namespace BelveRo.Core.Inflight;

/// <summary>Where one of the pilot's deliberate actions stands: its state and note, when it was taken,
/// whether it can be pressed, and how it is shown.</summary>
public sealed record ActionStatus(string Id, string Label, ActionState State, string Note, DateTime? AtUtc = null,
    bool CanPress = false, string Tone = "", string? More = null, string? Words = null);
