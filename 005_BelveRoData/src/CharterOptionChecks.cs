/*
 * Turns the economy option checks into startup options-validation results. A generic validator
 * checks one section, and a second validator checks charter options against crew options, which it
 * reads from the service provider. Both gather problem strings from OptionChecks. They return
 * success when the list is empty and otherwise fail with every message, each prefixed with
 * economy.json.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using BelveRo.Core.Charters;
using BelveRo.Core.Crew;
using BelveRo.Core.Economy;

namespace BelveRo.Data;

/// <summary>
/// One section's sanity check, bound so an out-of-range <c>economy.json</c>
/// surfaces as options validation at startup instead of as a <c>1/0</c> charge half a flight later.
/// Registered once per section.
/// </summary>
internal sealed class SectionChecks<T>(string section) : IValidateOptions<T> where T : class
{
    public ValidateOptionsResult Validate(string? name, T options)
    {
        // The name argument is ignored, so every named instance of T gets the same section checks.
        var problems = OptionChecks.Problems(section, options);
        return problems.Count == 0
            ? ValidateOptionsResult.Success
            : ValidateOptionsResult.Fail([.. problems.Select(p => $"economy.json {section}: {p}")]);
    }
}

/// <summary>Options whose ranges are individually sane yet disagree with one another
/// across the charter and crew sections.</summary>
internal sealed class CrossSectionChecks(IServiceProvider services)
    : IValidateOptions<CharterOptions>
{
    public ValidateOptionsResult Validate(string? name, CharterOptions options)
    {
        // Crew options are resolved here, at validation time, rather than injected, so they are
        // read whenever charter options are validated.
        var problems = OptionChecks.CrossProblems(options,
            services.GetRequiredService<IOptions<CrewOptions>>().Value);

        return problems.Count == 0
            ? ValidateOptionsResult.Success
            : ValidateOptionsResult.Fail(
                [.. problems.Select(p => $"economy.json {p}")]);
    }
}
