/*
 * Keeps this PC's single link to an account's server in one JSON file under the app's data
 * directory, with only the secret sealed by Windows data protection for the current user. Load and
 * Save are mirror images: both go through the private Stored shape and the same fixed entropy.
 * EndAsync asks the server to delete the device, bounded by a timeout, and then always removes the
 * saved file, but only if it still names this DeviceId. On and Of decide whether a saved link
 * belongs to a given server and account.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Accounts;

namespace BelveRo.App;

/// ┏━┥ Device.cs ┝━ ☤
/// ▛▙     II      ▟▛
/// ▟▛∷∷∷∷∷∷∷∷∷∷∷▙▟▛
/// Which account's building this PC's simulation serves, held in the form it declares itself in
internal sealed record LinkedDevice(
	string Server, //⟦ the address of the building it serves ⟧⊱
	string Token, //⟦ its secret ⟧⊱
	Guid DeviceId, //⟦ the session's id ⟧⊱
	string Name, //⟦ its nickname there ⟧⊱
	string Email, //⟦ the account that declared it ⟧⊱
	Guid? CompanyId) //⟦ its building ⟧⊱
{
	/// <summary>
	/// Save and Load must pass identical entropy bytes, so changing them makes every existing saved
	/// secret fail to unseal, which Load then reports as no link.
	/// </summary>
	static readonly byte[] Entropy = "charter-inc-agent-device"u8.ToArray();

	static string FilePath => Path.Combine(AppPaths.DataDirectory, "agent", "device.json");

	/// ░░░ II ░ The saved one, or none

	/// <summary>The saved link's one, or none: nothing linked, a file gone or garbled, can't unwelcome an anonymous PC.</summary>
	public static LinkedDevice? Load()
	{
		try
		{
			if (!File.Exists(FilePath)) return null;
			var saved = JsonSerializer.Deserialize<Stored>(File.ReadAllText(FilePath));
			if (saved is null) return null;
			// A file sealed by another Windows user or on another PC throws
			// CryptographicException, and a SealedToken that isn't Base64 throws FormatException;
			// both are caught below, so such a file reads as no link.
			var token = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(saved.SealedToken), Entropy, DataProtectionScope.CurrentUser));
			return new(saved.Server, token, saved.DeviceId, saved.Name, saved.Email, saved.CompanyId);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
			or JsonException or FormatException or CryptographicException)
		{
			Serilog.Log.Warning(ex, "This PC's link couldn't be read; the agent asks for a new one");
			return null;
		}
	}

	/// <summary>Saves the link, its secret sealed to this Windows user.</summary>
	public void Save()
	{
		Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
		// Server, ids, name and email are written as plain JSON; only the token is sealed.
		var sealedToken = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(Token), Entropy, DataProtectionScope.CurrentUser));
		SafeFile.Write(FilePath, JsonSerializer.Serialize(new Stored(Server, sealedToken, DeviceId, Name, Email, CompanyId)));
	}

	public static void Forget() => SafeFile.Delete(FilePath);

	/// <summary>Signs the session out, waiting a moment: the link is forgotten here even when the server can't be told.</summary>
	public async Task EndAsync(HttpClient http, TimeSpan wait, ILogger logger)
	{
		try
		{
			// The timeout covers sending and receiving the response headers; when it fires,
			// SendAsync throws OperationCanceledException, which the filter below catches.
			using var stop = new CancellationTokenSource(wait);
			// The relative path is resolved against Server, so a Server without a trailing slash
			// loses its last segment, and a Server that isn't absolute throws UriFormatException.
			using var request = new HttpRequestMessage(HttpMethod.Delete, new Uri(new Uri(Server), $"api/v1/devices/{DeviceId}"));
			request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
			using var response = await http.SendAsync(request, stop.Token);
			// Any status, success or error, counts as ended; only the number is logged.
			logger.LogInformation("The sim agent's link {Device} ended: {Status}", this, (int)response.StatusCode);
		}
		catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or UriFormatException or InvalidOperationException)
		{
			logger.LogWarning(ex, "The sim agent's link {Device} couldn't be ended on its server; it's forgotten here", this);
		}

		// Reached after either branch, so the local link is dropped even if the server never
		// answered; going through Forget(Guid) keeps a file that meanwhile holds another device's
		// link.
		Forget(DeviceId);
	}

	/// <summary>Forgets the link if it's the named one's; the only politely unwelcome a dissolved device otherwise has.</summary>
	public static void Forget(Guid deviceId)
	{
		var saved = Load();
		// Null means no file or an unreadable one, and then nothing is deleted.
		if (saved is not null && saved.DeviceId == deviceId) Forget();
	}

	/// <summary>Whether the link is for this building; one agent serves one, and another account is asked about.</summary>
	public bool On(Uri server) => SameServer(Server, server);

	/// <summary>Whether the link serves this account in this building: another account on the same PC keeps to its own manners.</summary>
	public bool Of(string email, Uri server) => On(server) && string.Equals(AccountRules.NormalizeEmail(Email), AccountRules.NormalizeEmail(email), StringComparison.Ordinal);

	/// <summary>Whether an address, stored as the account's, is this building's: a web address is the same whether it ends in a slash.</summary>
	public static bool SameServer(string linkedTo, Uri now)
	{
		return Uri.TryCreate(linkedTo, UriKind.Absolute, out var linked)
			&& Uri.Compare(linked, now, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;
	}

	/// <summary>
	/// Used as {Device} in log messages, so the token stays out of logs.
	/// </summary>
	public override string ToString() => $"device {DeviceId} ({Name})";

	/// <summary>
	/// The on-disk shape, with SealedToken in place of the plain Token.
	/// </summary>
	sealed record Stored(string Server, string SealedToken, Guid DeviceId, string Name, string Email, Guid? CompanyId);
}
