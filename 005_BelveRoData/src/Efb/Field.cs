using System.Collections.Generic;

namespace BelveRo.Data.Efb;

// What is moving around a directory field. "Around" so the name does not collide with the procedures
// kind, which is the cockpit's own sense of "approach". The movement for one period already rode in
// through EfbFids; this is the standing read of what has gone around, and the two do not agree. The
// cockpit records a departure it read off the airport ahead of the bus, the field keeps the line the
// permits gave it, and a flight is sometimes filed ahead of schedule with no movement at all. WHAT,
// WHERE and WHO are measured: the cockpit's kind and phase and track, or the dispatcher's movement line
// cited back. WHY, the company's side and why a disruption is a disruption, is never made up.

/// <summary>The whole board at a directory field: every move, cited back to where it came from, or why
/// there is none.</summary>
public sealed record EfbAroundField(string Icao, IReadOnlyList<EfbAroundMove> Moves, string Note)
{
    // Note: authored profile judgement or a lead. Placeholder: why the board is empty, or what is ahead.
}

/// <summary>One movement in that board: a flight's own data, plus why it belongs on this board.</summary>
/// <param name="At">The valid time, from the communication.</param>
/// <param name="Registration">The transponder identity the cockpit saw.</param>
/// <param name="Operator">The declared operator, which may not be the registration's owner.</param>
/// <param name="What">One cited line: the disruption column when it names these flights, otherwise the
/// cockpit's own kind and phase. When the dispatcher cited the same event, the source's movement line is
/// appended, so the same event reaching the cockpit from a service that lags it cannot read as two.</param>
public sealed record EfbAroundMove(string At, string Registration, string Operator, string What);
