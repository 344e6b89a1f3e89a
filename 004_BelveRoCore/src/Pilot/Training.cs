/*
 * Names rating standings, pattern goal states, pattern legs, school kinds and powerplant types used in pilot
 * training.
 */
using BelveRo.Core.Reputation;

namespace BelveRo.Core.Pilot;

public enum RatingStanding { Held, Ready, NeedsFirst, Booked }

public enum PatternGoalState { Ahead, Current, Met, Missed }

public enum PatternLeg { UpwindExit, Crosswind, Downwind, Base, Final }

public enum SchoolKind { TrainingCenter, Local }

public enum Powerplant { Piston, Turboprop, Jet }
