using System;
using BelveRo.Core.Domain;

namespace BelveRo.Core.Clients;

/// <summary>The inputs the assistant weighs to decide whether — and how — to speak.</summary>
public sealed record AssistantFacts(
    string Name,
    bool ToAssistant,
    RapportReading Rapport,
    bool RapportOn,
    double Loyalty,
    decimal ThanksUsd,
    ClientContact Plans,
    ClientContact Prefers,
    ClientContact DayBefore,
    ClientContact Quote,
    ClientContact Thanks,
    bool PreferencesLeft,
    DateTime NowUtc);
