namespace BelveRo.Core.Cabin;

/// <summary>
/// The whole-leg observable facts a charter is judged against. Built once by
/// the simulation; the scorer only reads it.
/// </summary>
/// <param name="Wifi">Null when the aircraft has no Wi-Fi at all.</param>
/// <param name="CoveredPercent">Share of the leg in coverage, 0..100.</param>
/// <param name="Galley">Whether the jet has a galley.</param>
/// <param name="ExecutiveCabin">Null when the aircraft has no such cabin; else
/// whether one is fitted.</param>
/// <param name="StandUpCabin">Null when the aircraft has none; else whether
/// there is room to stand.</param>
/// <param name="Catering">The level the charter offered, if any.</param>
/// <param name="Champagne">Whether bubbles were part of the deal.</param>
/// <param name="Car">Whether a car would meet the jet.</param>
/// <param name="Customs">Whether customs clears at the arrival field.</param>
/// <param name="CarOffered">Whether the charter provides a car.</param>
/// <param name="CustomsOffered">Whether the FBO offers customs at all.</param>
/// <param name="CrossesBorder">Whether the leg ends at a border crossing.</param>
/// <param name="Diverted">Whether the leg did not finish where it was booked.</param>
public sealed record LegFacts(
    CabinItem? Wifi = null,
    double CoveredPercent = 0,
    bool Galley = false,
    bool? ExecutiveCabin = null,
    bool? StandUpCabin = null,
    CateringLevel? Catering = null,
    bool Champagne = false,
    bool Car = false,
    bool Customs = false,
    bool CarOffered = true,
    bool CustomsOffered = true,
    bool CrossesBorder = false,
    bool Diverted = false)
{
    /// <summary>
    /// The leg when every request was granted. Recovery is scored against this;
    /// a switch that cannot say "as it was meant to be" cannot score recovery.
    /// </summary>
    public LegFacts AllBooked(CabinRequest request) => request switch
    {
        CabinRequest.LightCatering => this with { Catering = Catering ?? CateringLevel.Light },
        CabinRequest.HotMeal => this with { Catering = CateringLevel.Hot },
        CabinRequest.FullCatering => this with { Catering = CateringLevel.Full },
        CabinRequest.Champagne => this with { Catering = Catering ?? CateringLevel.Light, Champagne = true },
        CabinRequest.GroundTransport or CabinRequest.CarToClinic =>
            this with { Car = CarOffered },
        CabinRequest.CustomsAtFbo => this with { Customs = CustomsOffered },
        _ => this,
    };
}

/// <summary>
/// One requirement in the ledger that was actually asked for, already decided.
/// Costs, reputation, and loyalty all read this full set, never "who was delivered".
/// </summary>
/// <param name="Request">What was asked.</param>
/// <param name="Result">How the leg ended for that request.</param>
/// <param name="Why">The reason in words a pilot could quote back.</param>
public sealed record ScoredRequest(CabinRequest Request, RequestResult Result, string Why);

/// <summary>One adjustment, already signed. The carrier applies it and caps it.</summary>
/// <param name="Loyalty">Negative loses points, positive earns them.</param>
/// <param name="Reputation">Same, for carrier-side reputation.</param>
public sealed record RequestEffects(double Loyalty, double Reputation);
