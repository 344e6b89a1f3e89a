using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

/// <summary>One open tender and what to show of it.</summary>
public sealed record TenderView(Trip Tender, int Bidders, TenderBid? MyBid, TenderBid? Winner);
