/*
 * One row per aircraft type, holding its pressure, an asking-price shift in points, and the UTC
 * time it last drifted.
 */
using System;

namespace BelveRo.Core.Domain
{
    // cue_2026.8 slice 1: the type pressure layer. Each aircraft *type* has
    // a pressure value that drifts each dispatcher day.
    public sealed class TypeMarket : Entity
    {
        public required string TypeName { get; set; }
        public double Pressure { get; set; }
        public double AskingShiftPoints { get; set; }
        public DateTime DriftedUtc { get; set; }
    }
}
