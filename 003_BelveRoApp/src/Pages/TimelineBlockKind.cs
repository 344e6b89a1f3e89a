/*
 * Nine timeline block kinds; an unset value reads as Mine, the zero member.
 */
namespace BelveRo.App.Pages;

public enum TimelineBlockKind { Mine, Crew, Shop, Rented, Rest, Airline, Empty, Travel, Positioning }
