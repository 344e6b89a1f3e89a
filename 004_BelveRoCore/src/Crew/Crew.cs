/*
 * Enumerates crew course kinds, crew search sort and location options, and how well a crew member
 * fits an aircraft model.
 */
using BelveRo.Core.Domain;

namespace BelveRo.Core.Crew;

public enum CourseKind { Rating, Handling, Systems, Service }

public enum CrewSearchSort
{
    Nearest, Cheapest, MostHours, BestHandling
}

public enum CrewSearchWhere { Anywhere, Region, Near }

public enum ModelFit { Rated, Trainable, No }
