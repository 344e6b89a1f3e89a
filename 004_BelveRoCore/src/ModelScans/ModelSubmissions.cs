/*
 * Names the aircraft figures a model submission can carry, with units in each name, and the states
 * a submission moves through.
 */
namespace BelveRo.Core.ModelScans;

public enum ModelFigure
{
    FuelCapacityUsGal, BasicOperatingWeightLb, MaxPayloadLb, MaxZeroFuelWeightLb
}

public enum ModelSubmissionStatus { Open, Approved, Rejected, Duplicate }
