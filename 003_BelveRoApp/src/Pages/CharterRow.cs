/*
 * Holds one dispatch-board request as a hand-written record: the constructor copies each argument
 * into an init-only property of the same name, and Deconstruct hands the same values back in the
 * same order, so the two lists have to change together. A few extra init-only properties sit
 * outside both lists and are set only through object initializers or with-expressions. The
 * remaining members are computed on every read from the stored values, so they never go stale and
 * never raise a notification. The PropertyChanged event declared here is raised only by the
 * settable view state in the other part of this record.
 */
using System.ComponentModel;

using System.Windows.Input;
using BelveRo.Data.Views;

namespace BelveRo.App.Pages;

/// <summary>One request card on the board: where it departs, when, why, the route, the client and the
/// fee. A record, so rows compare by value.</summary>
public sealed partial record CharterRow : INotifyPropertyChanged
{
    /// <summary>
    /// Parameters from IsFreelance on are optional, so a plain row can be built from the first
    /// sixteen alone. A parameter added here needs a matching out parameter at the same position in
    /// Deconstruct.
    /// </summary>
    public CharterRow(
        Guid Id, string Departs, string DepartsIn, string Route, string Reposition, string Client,
        string Wants, string Price, string PriceDetail, bool IsEligible, string Eligibility,
        string RunwayNote, string Expires, bool IsPremium, string PremiumNote, string ClientNote,
        bool IsFreelance = false, string FreelanceNote = "", string TakenNote = "",
        string RouteShort = "", string Distance = "", string ClientShort = "", string Tag = "",
        string EligibilityShort = "",
        Chip? TypeChip = null, Chip? WhenChip = null, Chip? MotiveChip = null,
        string MotiveLine = "", string FromIcao = "", string ToIcao = "", string FromName = "",
        string ToName = "", int Pax = 0, string ClassShort = "", string WhenShort = "",
        string ToNote = "", string DistanceShort = "", string Aircraft = "", string AircraftNote = "",
        bool AircraftNative = false,
        IReadOnlyList<Fact>? Flags = null, IReadOnlyList<Fact>? ClientFacts = null,
        IReadOnlyList<Fact>? PriceFacts = null, string? EventTier = null, Guid? ClientId = null,
        string StopsNote = "", ICommand? OpenClient = null,
        bool CanBook = false, string BookNote = "")
    {
        // Each parameter shares its property's name, so the this. prefix is what targets the
        // property; without it the parameter would be assigned to itself and the property left at
        // its default.
        this.Id = Id;
        this.Departs = Departs;
        this.DepartsIn = DepartsIn;
        this.Route = Route;
        this.Reposition = Reposition;
        this.Client = Client;
        this.Wants = Wants;
        this.Price = Price;
        this.PriceDetail = PriceDetail;
        this.IsEligible = IsEligible;
        this.Eligibility = Eligibility;
        this.RunwayNote = RunwayNote;
        this.Expires = Expires;
        this.IsPremium = IsPremium;
        this.PremiumNote = PremiumNote;
        this.ClientNote = ClientNote;
        this.IsFreelance = IsFreelance;
        this.FreelanceNote = FreelanceNote;
        this.TakenNote = TakenNote;
        this.RouteShort = RouteShort;
        this.Distance = Distance;
        this.ClientShort = ClientShort;
        this.Tag = Tag;
        this.EligibilityShort = EligibilityShort;
        this.TypeChip = TypeChip;
        this.WhenChip = WhenChip;
        this.MotiveChip = MotiveChip;
        this.MotiveLine = MotiveLine;
        this.FromIcao = FromIcao;
        this.ToIcao = ToIcao;
        this.FromName = FromName;
        this.ToName = ToName;
        this.Pax = Pax;
        this.ClassShort = ClassShort;
        this.WhenShort = WhenShort;
        this.ToNote = ToNote;
        this.DistanceShort = DistanceShort;
        this.Aircraft = Aircraft;
        this.AircraftNote = AircraftNote;
        this.AircraftNative = AircraftNative;
        this.Flags = Flags;
        this.ClientFacts = ClientFacts;
        this.PriceFacts = PriceFacts;
        this.EventTier = EventTier;
        this.ClientId = ClientId;
        this.StopsNote = StopsNote;
        this.OpenClient = OpenClient;
        this.CanBook = CanBook;
        this.BookNote = BookNote;
    }

    /// <summary>
    /// A field-like event keeps its handler list in an instance field. Record equality therefore
    /// takes it into account, and a copy made by a with-expression starts with the original's
    /// subscribers.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// All data properties are init-only, so a row changes only by building a new one, for example
    /// with a with-expression, never in place.
    /// </summary>
    public Guid Id { get; init; }
    public string Departs { get; init; }
    public string DepartsIn { get; init; }
    public string Route { get; init; }
    public string Reposition { get; init; }
    public string Client { get; init; }
    public string Wants { get; init; }
    public string Price { get; init; }
    public string PriceDetail { get; init; }
    public bool IsEligible { get; init; }
    public string Eligibility { get; init; }
    public string RunwayNote { get; init; }
    public string Expires { get; init; }
    public bool IsPremium { get; init; }
    public string PremiumNote { get; init; }
    public string ClientNote { get; init; }
    public bool IsFreelance { get; init; }
    public string FreelanceNote { get; init; }
    public string TakenNote { get; init; }
    public string RouteShort { get; init; }
    public string Distance { get; init; }
    public string ClientShort { get; init; }
    public string Tag { get; init; }
    public string EligibilityShort { get; init; }
    public Chip? TypeChip { get; init; }
    public Chip? WhenChip { get; init; }
    public Chip? MotiveChip { get; init; }
    /// <summary>
    /// Prefers the motive chip and falls back to the type chip; the result is null only when both
    /// are null.
    /// </summary>
    public Chip? LeadChip => MotiveChip ?? TypeChip;

    public string MotiveLine { get; init; }
    public string FromIcao { get; init; }
    public string ToIcao { get; init; }
    public string FromName { get; init; }
    public string ToName { get; init; }
    public int Pax { get; init; }
    public string ClassShort { get; init; }
    public string WhenShort { get; init; }
    public string ToNote { get; init; }
    public string DistanceShort { get; init; }
    public string Aircraft { get; init; }
    public string AircraftNote { get; init; }
    public bool AircraftNative { get; init; }

    public IReadOnlyList<Fact>? Flags { get; init; }
    public IReadOnlyList<Fact>? ClientFacts { get; init; }
    public IReadOnlyList<Fact>? PriceFacts { get; init; }

    /// <summary>The tier of the event this row wants, shown on the event chip; null where there is
    /// none.</summary>
    public string? EventTier { get; init; }

    /// <summary>The client's id and the command that opens the client; the link shows only when both
    /// are set.</summary>
    public Guid? ClientId { get; init; }
    /// <summary>The fuel or quick stops the trip makes, for its chip; empty when it makes none.</summary>
    public string StopsNote { get; init; }
    public ICommand? OpenClient { get; init; }

    public bool CanBook { get; init; }
    public string BookNote { get; init; }

    /// <summary>
    /// GettingThere and the properties below it down to FreelanceAircraft are not constructor
    /// parameters. A row built by the constructor alone keeps their defaults: empty strings, an
    /// empty LegTimes list, a null DepartsChip and a false NetIsLoss.
    /// </summary>
    public string GettingThere { get; init; } = "";

    /// <summary>The card's per-leg times; empty where there are none.</summary>
    public IReadOnlyList<LegTimeCell> LegTimes { get; init; } = [];

    /// <summary>True when the card has any leg times to show.</summary>
    public bool HasLegTimes => LegTimes.Count > 0;

    public Chip? DepartsChip { get; init; }
    public string GettingThereCost { get; init; } = "";
    /// <summary>
    /// Net and NetIsLoss are stored separately and nothing here derives one from the other, so
    /// callers set both.
    /// </summary>
    public string Net { get; init; } = "";
    public bool NetIsLoss { get; init; }
    /// <summary>
    /// Keyed on the cost text, not on GettingThere, so a row that has a GettingThere description
    /// but no cost reports false.
    /// </summary>
    public bool HasGettingThere => GettingThereCost.Length > 0;

    public string FreelanceAircraft { get; init; } = "";
    public bool HasClientLink => ClientId is not null && OpenClient is not null;

    /// <summary>Up to two initials from the client's short name, taken before any comma.</summary>
    public string Initials => new(ClientShort.Split(',')[0].Split(' ', StringSplitOptions.RemoveEmptyEntries)
        .Where(w => char.IsLetter(w[0])).Take(2).Select(w => char.ToUpperInvariant(w[0])).ToArray());
    /// <summary>
    /// Returns what follows the short name inside the full name, compared ordinally. For example,
    /// Client "Alpha Beta, Gamma" with ClientShort "Alpha Beta" gives ", Gamma", with the leading
    /// separator kept. When Client does not begin with exactly the short name, including a
    /// difference only in letter case, the result is empty rather than the whole name.
    /// </summary>
    public string ClientRest => Client.StartsWith(ClientShort, StringComparison.Ordinal)
        ? Client[ClientShort.Length..] : "";

    /// <summary>
    /// Returns the constructor's values in constructor order, so positional patterns and
    /// deconstruction assignments line up with construction. The properties set outside the
    /// constructor, such as GettingThere, LegTimes and Card, are not returned, and neither is the
    /// view state.
    /// </summary>
    public void Deconstruct(
        out Guid Id, out string Departs, out string DepartsIn, out string Route, out string Reposition,
        out string Client, out string Wants, out string Price, out string PriceDetail, out bool IsEligible,
        out string Eligibility, out string RunwayNote, out string Expires, out bool IsPremium,
        out string PremiumNote, out string ClientNote, out bool IsFreelance, out string FreelanceNote,
        out string TakenNote, out string RouteShort, out string Distance, out string ClientShort,
        out string Tag, out string EligibilityShort,
        out Chip? TypeChip, out Chip? WhenChip, out Chip? MotiveChip,
        out string MotiveLine, out string FromIcao, out string ToIcao, out string FromName,
        out string ToName, out int Pax, out string ClassShort, out string WhenShort,
        out string ToNote, out string DistanceShort, out string Aircraft, out string AircraftNote,
        out bool AircraftNative,
        out IReadOnlyList<Fact>? Flags, out IReadOnlyList<Fact>? ClientFacts,
        out IReadOnlyList<Fact>? PriceFacts, out string? EventTier, out Guid? ClientId,
        out string StopsNote, out ICommand? OpenClient,
        out bool CanBook, out string BookNote)
    {
        Id = this.Id;
        Departs = this.Departs;
        DepartsIn = this.DepartsIn;
        Route = this.Route;
        Reposition = this.Reposition;
        Client = this.Client;
        Wants = this.Wants;
        Price = this.Price;
        PriceDetail = this.PriceDetail;
        IsEligible = this.IsEligible;
        Eligibility = this.Eligibility;
        RunwayNote = this.RunwayNote;
        Expires = this.Expires;
        IsPremium = this.IsPremium;
        PremiumNote = this.PremiumNote;
        ClientNote = this.ClientNote;
        IsFreelance = this.IsFreelance;
        FreelanceNote = this.FreelanceNote;
        TakenNote = this.TakenNote;
        RouteShort = this.RouteShort;
        Distance = this.Distance;
        ClientShort = this.ClientShort;
        Tag = this.Tag;
        EligibilityShort = this.EligibilityShort;
        TypeChip = this.TypeChip;
        WhenChip = this.WhenChip;
        MotiveChip = this.MotiveChip;
        MotiveLine = this.MotiveLine;
        FromIcao = this.FromIcao;
        ToIcao = this.ToIcao;
        FromName = this.FromName;
        ToName = this.ToName;
        Pax = this.Pax;
        ClassShort = this.ClassShort;
        WhenShort = this.WhenShort;
        ToNote = this.ToNote;
        DistanceShort = this.DistanceShort;
        Aircraft = this.Aircraft;
        AircraftNote = this.AircraftNote;
        AircraftNative = this.AircraftNative;
        Flags = this.Flags;
        ClientFacts = this.ClientFacts;
        PriceFacts = this.PriceFacts;
        EventTier = this.EventTier;
        ClientId = this.ClientId;
        StopsNote = this.StopsNote;
        OpenClient = this.OpenClient;
        CanBook = this.CanBook;
        BookNote = this.BookNote;
    }
}
