namespace BelveRo.Data;

/// <summary>Asks of times (each stop may carry 'Alone') and an optional aircraft.</summary>
public sealed record TimeProposal(IReadOnlyList<TimeAsk> Legs, Guid? AircraftId = null,
    bool Book = false, bool AsFavour = false,
    double? SeenCreditPercent = null, double? SeenFavourLoyalty = null);
