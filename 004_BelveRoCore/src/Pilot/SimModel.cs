/*
 * Lists simulator editions and model sources, keeping Unknown and None as separate members.
 */
namespace BelveRo.Core.Pilot;

public enum SimModel { Standard, Native, Deluxe, PremiumDeluxe, Aviator, AddOn, Unknown, None }
