/*
 * Holds flight-sharing settings bound from the Sharing section: the on switch, the link bases, the
 * preview image and a track-point cap.
 */
namespace BelveRo.Core.Sharing;

/// <summary>
/// Settings for sharing a flight, bound from the <c>Sharing</c> section.
/// </summary>
public sealed class SharingOptions
{
    public const string SectionName = "Sharing";

    public bool Enabled { get; set; }

    public string LinkBase { get; set; } = "";

    public string ProfileBase { get; set; } = "";

    public string PreviewImage { get; set; } = "";

    public int MaxTrackPoints { get; set; } = 400;
}
