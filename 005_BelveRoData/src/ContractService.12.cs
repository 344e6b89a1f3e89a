/*
 * Assembles the contract board for the single company in the save: it reads contracts the company
 * owns, posted offers made to it, closed contracts and contracts it has bid on, then loads
 * aircraft, occurrences, bids and project titles in bulk and joins them in memory into one card
 * per contract. Each query opens its own no-tracking context from the factory, and clash checks
 * run only on the company's committed contracts before the cards are sorted and returned with the
 * board's terms.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Clients;
using BelveRo.Core.Contracts;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

public sealed partial class ContractService(
    SaveDbContextFactory factory,
    Clash clash,
    IAircraftPositionTracker positions,
    BelveRo.Core.Time.IGameClock clock,
    ContractOptions options,
    ContractPatternComposer? composer = null)
    : IContractService
{
}
