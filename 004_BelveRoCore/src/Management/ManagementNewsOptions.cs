/*
 * Two plain settings: news is on by default, with a weight of 45.
 */
namespace BelveRo.Core.Management;

/// <summary>
/// Whether signing an agreement to manage an owner's aircraft becomes news, and its weight.
/// </summary>
public sealed class ManagementNewsOptions
{
    public bool Enabled { get; set; } = true;

    public int Weight { get; set; } = 45;
}
