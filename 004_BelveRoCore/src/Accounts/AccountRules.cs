/*
 * Validates sign-up input and handles credential material. Email input is normalised before it is
 * checked. Passwords are stretched with PBKDF2-SHA256 over a random 16-byte salt, and Verify
 * derives again with the stored salt and iteration count, then compares. NormalizeRecoveryCode
 * strips the dashes and spacing that NewRecoveryCode adds, so a typed code can be compared with a
 * generated one.
 */
namespace BelveRo.Core.Accounts;

/// <summary>Checks a new account's email and password: the email must at least look like an email address,
/// and the password must be long enough. Also hashes passwords and makes recovery codes.</summary>
public static class AccountRules
{
    /// <summary>A new account's password holds at least this many characters.</summary>
    public const int MinPasswordLength = 8;

    /// <summary>A recovery code is this many groups of this many characters.</summary>
    private const int CodeGroups = 4, CodeGroupLength = 4;

    /// <summary>No look-alikes (O/0, I/1, S/5, L), and upper case only, so a code read off a screen cannot come
    /// out wrong.</summary>
    private const string CodeAlphabet = "ABCDEFGHJKMNPQRTUVWXYZ2346789";

    /// <summary>600,000 PBKDF2-SHA256 iterations, the OWASP 2023 recommendation. A stored hash is checked with
    /// the count it was made with.</summary>
    public const int Iterations = 600_000;

    /// <summary>
    /// The 32-byte output equals the SHA-256 digest size, so one PBKDF2 block is derived per hash.
    /// </summary>
    private const int SaltBytes = 16, HashBytes = 32;

    /// <summary>
    /// Null becomes empty. Trimming and lower-casing make addresses that differ only in case or
    /// surrounding space compare equal.
    /// </summary>
    public static string NormalizeEmail(string email) => (email ?? "").Trim().ToLowerInvariant();

    /// <summary>True when the address looks like an email: something, then "@", then a dotted name after it, with no spaces
    /// and at most 254 characters.</summary>
    public static bool IsValidEmail(string email)
    {
        string e = NormalizeEmail(email);
        // Whitespace is checked after trimming, so leading or trailing spaces are accepted and
        // inner ones are not.
        if (e.Length is > 254 or 0 || e.Any(char.IsWhiteSpace)) return false;
        int at = e.IndexOf('@');
        // Exactly one @ is allowed, and it cannot be the first character.
        if (at <= 0 || at != e.LastIndexOf('@')) return false;
        string domain = e[(at + 1)..];
        int dot = domain.LastIndexOf('.');
        return dot > 0 && dot < domain.Length - 1 && !domain.Contains("..");
    }

    /// <summary>Null when the password is acceptable, otherwise a sentence that says why it is not.</summary>
    public static string? PasswordProblem(string password) =>
        (password ?? "").Length >= MinPasswordLength ? null : $"The password needs at least {MinPasswordLength} characters.";

    /// <summary>A fresh salt, from the operating system's own source.</summary>
    public static byte[] NewSalt() => System.Security.Cryptography.RandomNumberGenerator.GetBytes(SaltBytes);

    /// <summary>The stretched secret. Costly on purpose.</summary>
    public static byte[] Hash(string secret, byte[] salt, int iterations) =>
        System.Security.Cryptography.Rfc2898DeriveBytes.Pbkdf2(
            System.Text.Encoding.UTF8.GetBytes(secret), salt, iterations, System.Security.Cryptography.HashAlgorithmName.SHA256, HashBytes);

    /// <summary>Constant time, so a wrong guess tells the same story whatever the part it got wrong.</summary>
    public static bool Verify(string secret, byte[] hash, byte[] salt, int iterations) =>
        hash.Length == HashBytes && System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(Hash(secret, salt, iterations), hash);

    /// <summary>A recovery code: four readable groups of four characters joined by dashes, drawn from the
    /// operating system's source.</summary>
    public static string NewRecoveryCode() =>
        string.Join('-', Enumerable.Range(0, CodeGroups).Select(_ =>
            new string(Enumerable.Range(0, CodeGroupLength).Select(_ =>
                CodeAlphabet[System.Security.Cryptography.RandomNumberGenerator.GetInt32(CodeAlphabet.Length)]).ToArray())));

    /// <summary>What the player typed in all readings: no spaces, no dashes, upper case.</summary>
    public static string NormalizeRecoveryCode(string code) =>
        new((code ?? "").Where(c => !char.IsWhiteSpace(c) && c != '-').Select(char.ToUpperInvariant).ToArray());
}
