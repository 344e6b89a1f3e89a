/*
 * Names the kinds of controller coverage, from Center down to Ground.
 */

namespace BelveRo.Core.Vatsim;

public enum CoverageKind { Center, Approach, Tower, Ground }
