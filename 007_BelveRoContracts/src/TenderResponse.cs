/*
 * Records describing a tender with its closing time, market price, bidder count, and optional
 * MyBid and Winner bid records.
 */
namespace BelveRo.Contracts;

public sealed record TenderResponse(
    JobResponse Tender,
    string Kind,
    DateTime? BidClosesUtc,
    decimal MarketPrice,
    int Bidders,
    BidResponse? MyBid,
    BidResponse? Winner);

public sealed record BidResponse(
    string BidderName,
    string AircraftType,
    string AircraftClass,
    decimal Price,
    double Score,
    bool Won,
    DateTime PlacedUtc);
