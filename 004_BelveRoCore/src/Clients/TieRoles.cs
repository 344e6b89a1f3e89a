namespace BelveRo.Core.Clients;

/// <summary>
/// The small, local rule for turning a tie's machine role into plain words.
/// Reads patient/board/donor/graduate/trustee/lecturer/research/listed/member/regulator/exhibitor/
/// patron/subscriber/producer/surgeon/faculty/delegate/performer/speaker, falling back to a generic
/// "tied to". A pure function of the role; no I/O.
/// </summary>
public static class TieRoles
{
    /// <summary>How a tying connection reads in plain English. See the class for the roles handled.</summary>
    public static string Phrase(string role) => role switch
    {
        "patient" => "patient at",
        "board" => "on the board of",
        "donor" => "donor to",
        "graduate" => "graduate of",
        "trustee" => "trustee of",
        "lecturer" => "guest lecturer at",
        "research" => "research partner of",
        "listed" => "company listed on",
        "member" => "member of",
        "regulator" => "meets officials at",
        "exhibitor" => "exhibits at",
        "patron" => "patron of",
        "subscriber" => "season subscriber at",
        "producer" => "produces at",
        "surgeon" => "operates at",
        "faculty" => "on the faculty of",
        "delegate" => "delegate to",
        "performer" => "performs at",
        "speaker" => "speaks at",
        _ => "tied to",
    };
}
