/*
 * Stores one email and refresh key as a small JSON record, and only the key is sealed, with DPAPI
 * under the current Windows user plus a fixed entropy, then kept as Base64. Every access goes
 * through Read and Write, which share one lock, so LastEmail, Load, Save and Forget each see a
 * whole record. Load reverses Save: Base64 decode, unprotect, UTF-8 decode. Forget rewrites the
 * record with a null key, and Write then deletes the backup copy.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BelveRo.Online;

namespace BelveRo.App;

// The site's refresh key, locked with Windows ProtectedData to whoever is signed in to the PC so
// a copy someone takes from the folder reads as nothing. Where the key was kept before, in the
// account file, read in the clear: the whole site's sign-in for as long as it was not spent.
//
// DPAPI binds to the Windows account and the machine, so this file is worth nothing off it; the
// entropy stops another program running as that same account from unlocking it without saying
// what it is.
internal sealed class ProtectedTokenStore : ITokenStore
{
    /// <summary>
    /// Save and Load must use the same bytes. Changing them makes every key already on disk fail to
    /// unprotect, and Load then returns null.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("BelveRo.SharedWorld.v1");

    /// <summary>
    /// Serializes file access within this one instance only. It does nothing for another process or
    /// another instance on the same path.
    /// </summary>
    private readonly object _gate = new();
    private string _path;

    public ProtectedTokenStore(string path) => _path = path;

    // The email alone, read open: the password box goes back to being the place to type it rather
    // than opening empty after a week away. The key stays locked away.
    public string? LastEmail => Read()?.Email;

    public (string Email, string RefreshToken)? Load()
    {
        var saved = Read();
        // A missing record, a null key and an empty string all return null. A record left by
        // Forget therefore loads as signed out, while LastEmail still reads its email.
        if (saved is not { RefreshToken: { Length: > 0 } sealedToken }) return null;

        try
        {
            var key = Encoding.UTF8.GetString(
                ProtectedData.Unprotect(Convert.FromBase64String(sealedToken), Entropy, DataProtectionScope.CurrentUser));
            return (saved.Email, key);
        }
        // A copied account file, or one DPAPI cannot read back: the person is asked to sign in
        // again rather than shown a broken key. The email above is untouched, so they are not
        // asked to type that either; and the backup is a second copy of the same ciphertext, so
        // it cannot do better here.
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// A null key writes a record with no key, the same shape Forget leaves, and so it also removes
    /// the backup.
    /// </summary>
    public void Save(string email, string refreshToken) => Write(new Saved(
        email,
        refreshToken is null
            ? null
            : Convert.ToBase64String(
                ProtectedData.Protect(Encoding.UTF8.GetBytes(refreshToken), Entropy, DataProtectionScope.CurrentUser))));

    // Nothing to use, or the site said it is gone. Only the key goes: the email stays on the form.
    public void Forget()
    {
        var saved = Read();
        // Writes only when there is a key to drop. A second Forget, or a Read that returns null,
        // leaves the disk untouched.
        if (saved is { RefreshToken: not null }) Write(saved with { RefreshToken = null });
    }

    // A parse failure retries the backup: the key was DPAPI-sealed while the email stayed open, so
    // a backup that still parses still fills the form after a damaged key. An unreadable file
    // reads as nothing, as before, so signing in simply starts again rather than breaking.
    private Saved? Read()
    {
        lock (_gate)
        {
            try
            {
                // A missing working file is handed to SafeFile.Recover as well, rather than being
                // taken as empty.
                return File.Exists(_path)
                    ? JsonSerializer.Deserialize<Saved>(File.ReadAllText(_path))
                    : SafeFile.Recover<Saved>(_path);
            }
            catch (JsonException parse)
            {
                return SafeFile.Recover<Saved>(_path, parse);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Read errors give null, which Load and LastEmail both treat as nothing saved.
                return null;
            }
        }
    }

    private void Write(Saved saved)
    {
        lock (_gate)
        {
            // The null-forgiving operator assumes _path names a file inside a folder;
            // GetDirectoryName gives null for a root path.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            SafeFile.Write(_path, JsonSerializer.Serialize(saved));

            // The backup holds this same key sealed the same way, so forgetting cannot leave a
            // copy behind to recover; the working file alone says what the key has become.
            if (saved.RefreshToken is null && File.Exists(SafeFile.BackupOf(_path)))
                File.Delete(SafeFile.BackupOf(_path));
        }
    }

    /// <summary>
    /// Email is written open. RefreshToken holds the Base64 of the sealed bytes, never the key
    /// itself, or null once forgotten.
    /// </summary>
    private sealed record Saved(string Email, string? RefreshToken);
}
