using BelveRo.Core;

namespace BelveRo.Data;

/// <summary>
/// A tuning knob: its key, display group/label, live value, default, whether it is
/// overridden, and its valid range.
/// </summary>
public sealed record TuningValue(
    string Key, string Group, string Label, decimal Value, decimal Default,
    bool Overridden, decimal Min, decimal Max);
