namespace BelveRo.Contracts;

// What POST /me/logo gives back: the saved file's name — hand it to PATCH /me /company-style as `image`.
public sealed record LogoUploadResponse(string Image);
