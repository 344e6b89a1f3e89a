using System.Collections.Generic;

namespace BelveRo.Data.Efb;

/// <summary>Comfort -- the ride quality. See EFB_2_5.md section 4.4. A score and a reason for it.</summary>
public sealed record EfbComfort(string Score, string Words, string Tone, int Percent, IReadOnlyList<EfbReason> Reasons,
    IReadOnlyList<EfbGauge> Gauges, string Note = "", IReadOnlyList<EfbAlert> Alerts = null, string Announced = "");

/// <summary>An event -- a match, a graduation, a recital. See section 4.6.</summary>
public sealed record EfbEvent(string Name, string Tier, string Place, string Starts, string Note, string Tone);

/// <summary>A checkride goal -- one thing the examiner needs to see. See section 4.7.</summary>
public sealed record EfbGoal(string Name, string Note, string Tone, bool Current);

/// <summary>The checkride plan -- a pattern and the goals. Section 4.7.</summary>
public sealed record EfbCheckride(string Plan, string Instruction, string Count, IReadOnlyList<EfbGoal> Goals, EfbPatternSketch Sketch = null);

/// <summary>A traffic pattern for the checkride.</summary>
public sealed record EfbPatternSketch(string Runway, double LengthNm, IReadOnlyList<double> Pattern, IReadOnlyList<string> Legs, int Current,
    IReadOnlyList<double> Track, IReadOnlyList<double> Aircraft);
