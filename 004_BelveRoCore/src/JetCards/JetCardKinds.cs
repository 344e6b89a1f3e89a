/*
 * Names where a jet-card call came from and what ended a card, with None meaning no end has been
 * set.
 */
namespace BelveRo.Core.JetCards;

public enum JetCardCallSource { Agenda, Board, WayHome, CardPlay, Rebook }

// What ended the card.
public enum JetCardEnd { None, Expired, Misses, Dormant, Retired, Closed, Fold, AgreementEnded, Renewed, Used }
