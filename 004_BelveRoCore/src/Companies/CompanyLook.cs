namespace BelveRo.Core.Companies;

/// <summary>
/// A company's identity: its mark, two initials, primary and secondary colours, font
/// and an optional image.
/// </summary>
public sealed record CompanyLook(
    string Mark, string Initials, string Primary, string Secondary, string Font,
    string? Image = null);
