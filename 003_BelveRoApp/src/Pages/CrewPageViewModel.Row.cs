/*
 * The columns the roster and the hire list share for one pilot: the name and ratings, the hours,
 * where they are, the role with both pay offers, and a note the caller supplies (the contract on
 * the roster, the availability on the hire list). Each list adds its own fields with a
 * with-expression.
 */
using BelveRo.Core.Domain;
using BelveRo.Data;

namespace BelveRo.App.Pages;

public sealed partial class CrewPageViewModel
{
    /// <summary>One pilot's shared columns.</summary>
    private static CrewRow Row(CrewView v, string note, double? distanceNm)
    {
        var c = v.Pilot;
        var role = (v.Role ?? c.Role) switch { CrewRole.Captain => "Captain", CrewRole.FirstOfficer => "First officer", _ => "" };
        var captainPay = v.AsCaptain is { } asCaptain ? PayChoice(asCaptain) : "";
        var foPay = v.AsFirstOfficer is { } asFo ? PayChoice(asFo) : "";
        return new CrewRow(c.Id, c.Name, c.Ratings, $"{c.TotalHours:N0} h", c.LocationIcao,
            captainPay.Length > 0 ? captainPay : foPay,
            string.Join(", ", v.CanFly.Take(3)) + (v.CanFly.Count > 3 ? $" and {v.CanFly.Count - 3} more" : ""),
            c.Status == CrewStatus.Hired, c.Service, c.Discipline, string.Join(Environment.NewLine, v.CanFly),
            c.LocationIcao, distanceNm, c.Handling,
            Role: role, FoPay: foPay, CaptainPay: captainPay, Note: note, CameWith: v.CameWith ?? "",
            PayShort: (v.AsCaptain ?? v.AsFirstOfficer) is { } offer ? $"{offer.Monthly.ToString("C0", Formats.Usd)}/mo" : "");
    }
}
