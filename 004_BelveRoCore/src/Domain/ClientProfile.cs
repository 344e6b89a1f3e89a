/*
 * Holds who a client is beyond the columns of the client row: role and industry, where they meet,
 * holiday and keep second homes, the teams they follow and the institutions they are tied to, their
 * interests and leisure leans, motives and styles, the party size they travel with, how far ahead
 * they book and how punctual they are, and the states they are in. It is stored as JSON in
 * Client.Profile and copied through JSON (ClientFactory.Copy), so every field here round-trips.
 */
using System.Text.Json.Serialization;
using BelveRo.Core.Clients;

namespace BelveRo.Core.Domain;

/// <summary>The client's profile, kept as JSON on the client row.</summary>
public sealed class ClientProfile
{
    /// <summary>Their job, drawn from the archetype's roles, and the industry they work in ("Retired" once retired).</summary>
    public string Role { get; set; } = "";
    public string Industry { get; set; } = "";

    /// <summary>The head office they answer to; null for a client with no company.</summary>
    public string? HqIcao { get; set; }

    /// <summary>Where they fly for meetings, and where they holiday.</summary>
    public List<string> MeetingIcaos { get; set; } = [];
    public List<string> HolidayIcaos { get; set; } = [];

    /// <summary>Their second homes, with the months spent at each.</summary>
    public List<SeasonalHome> SecondHomes { get; set; } = [];

    /// <summary>The teams they follow, by key.</summary>
    public List<string> Teams { get; set; } = [];

    /// <summary>The institutions they are tied to; TiesChecked once drawn against a named set.</summary>
    public List<InstitutionTie> Ties { get; set; } = [];
    public bool TiesChecked { get; set; }

    /// <summary>Their interests; InterestsChecked once drawn.</summary>
    public List<string> Interests { get; set; } = [];
    public bool InterestsChecked { get; set; }

    /// <summary>The leisure interests drawn for them, null when none; LeisureInterestsChecked once drawn.</summary>
    public List<string>? LeisureInterests { get; set; }
    public bool LeisureInterestsChecked { get; set; }

    /// <summary>How strongly they hold each leisure interest, 0-based (<see cref="Clients.LeisureInterests.Strength"/>).</summary>
    public Dictionary<string, int>? LeisureStrengths { get; set; }

    /// <summary>The leisure interests' keys, empty when none were drawn.</summary>
    [JsonIgnore]
    public IReadOnlyList<string> LeisureKeys => LeisureInterests ?? [];

    /// <summary>Whether their culture zone has rolled for them.</summary>
    public bool CultureChecked { get; set; }

    /// <summary>Why they fly, by trip type, as weights.</summary>
    public Dictionary<string, double> Motives { get; set; } = [];

    /// <summary>Their styles' steps (<see cref="ClientStyles.Draw"/>) and the motive factors those give; null until drawn.</summary>
    public Dictionary<string, int>? Styles { get; set; }
    public Dictionary<string, double>? MotiveFactors { get; set; }

    /// <summary>How many travel with them, at least and at most.</summary>
    public int PartyMin { get; set; } = 1;
    public int PartyMax { get; set; } = 1;

    /// <summary>Whether they book for a group (a team, a firm's party) rather than for themselves.</summary>
    public bool BooksForGroup { get; set; }

    /// <summary>How many days ahead they book, at least and at most.</summary>
    public int LeadTimeDaysMin { get; set; } = 1;
    public int LeadTimeDaysMax { get; set; } = 7;

    /// <summary>How punctual they are, 0 to 1.</summary>
    public double Punctuality { get; set; } = 0.8;

    /// <summary>The states they are in (<see cref="ClientStates"/>); null when none are held.</summary>
    public List<ClientState>? States { get; set; }
}
