/*
 * Finds the simulator's exe.xml and reads or edits the one Launch.Addon entry named EntryName.
 * State classifies that entry, and Ensure uses the result to leave it alone, add it, or repoint
 * it. Every write goes through Change: load the file, copy it to a backup, check the root element,
 * apply the edit delegate, write a staging file and move it over the original. Entry matches names
 * trimmed and case-sensitively, and only the first match is ever touched.
 */
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;

namespace BelveRo.App;

/// ┏━┥ SimAddOns.cs ┝━ ☤
/// ▛▙     II      ▟▛
/// ▟▛∷∷∷∷∷∷∷∷∷∷∷▙▟▛
/// The agent's one entry on MSFS 2024's list of programs to start with it: filed under the same name the sim's own add-ons file, wherever ours stands
internal static class SimAddOns
{
	/// <summary>The entry's name: the sim keeps one entry per name, so the agent finds and keeps its own the same way.</summary>
	public const string EntryName = "Charter Inc agent";

	static SimAddOns()
	{
		// Lets XDocument.Load decode files whose declaration names a legacy code page, which .NET
		// doesn't support by default; the static constructor runs before any member is used.
		Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
	}

	/// <summary>MSFS 2024's exe.xml, wherever it keeps its PC-bound files: the classic Windows folder beside the modern store one; none when the sim has never run.</summary>
	public static string? FilePath()
	{
		var classic = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft Flight Simulator 2024");
		// The classic folder wins whenever it exists, even if exe.xml isn't there yet.
		if (Directory.Exists(classic)) return Path.Combine(classic, "exe.xml");

		var packages = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages");
		if (!Directory.Exists(packages)) return null;
		// The first matching package that has a LocalCache folder wins, and the order depends on
		// the file system.
		foreach (var package in Directory.EnumerateDirectories(packages, "Microsoft.Limitless_*"))
		{
			var cache = Path.Combine(package, "LocalCache");
			if (Directory.Exists(cache)) return Path.Combine(cache, "exe.xml");
		}
		return null;
	}

	/// <summary>Whether the list names this program as one to start: missing, unreadable or another PC's reads as no.</summary>
	public static bool Enabled(string agentPath, string? file = null) => State(agentPath, file) == SimListState.On;

	/// <summary>The entry's state; indecipherable is unreadable: the list is left alone, started by hand.</summary>
	public static SimListState State(string agentPath, string? file = null)
	{
		var path = file ?? FilePath();
		// No folder counts as Unreadable, so Ensure creates nothing.
		if (path is null) return SimListState.Unreadable;
		if (!File.Exists(path)) return SimListState.Missing;
		try
		{
			var entry = Entry(XDocument.Load(path));
			if (entry is null) return SimListState.Missing;
			// Paths are compared trimmed and case-insensitively, so an entry for a different path
			// reads as Elsewhere whatever its switch.
			if (!string.Equals(entry.Element("Path")?.Value?.Trim(), agentPath, StringComparison.OrdinalIgnoreCase)) return SimListState.Elsewhere;
			// A missing Disabled element reads as On.
			return IsTrue(entry.Element("Disabled")?.Value) ? SimListState.Off : SimListState.On;
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or XmlException) { return SimListState.Unreadable; }
	}

	// ░░░ III ░ Listing, lifting and settling

	/// <summary>Lists the agent as something the sim starts, switched on; true when the list holds that one.</summary>
	public static bool Enable(string agentPath, ILogger logger, string? file = null) => Change(file, logger, document =>
	{
		var entry = Entry(document);
		if (entry is null)
		{
			entry = new XElement("Launch.Addon");
			// The root is known to exist because Change checks its name before calling the edit.
			document.Root!.Add(entry);
		}

		Point(entry, agentPath, disabled: false);
	});

	/// <summary>The entry as it should stand: on or off stays as it is, a missing one is listed, one pointing elsewhere is pointed here keeping its switch; an unreadable list is left alone.</summary>
	public static bool Ensure(string agentPath, ILogger logger, string? file = null)
	{
		switch (State(agentPath, file))
		{
			case SimListState.On or SimListState.Off:
				// Neither state writes anything, so the user's own switch is kept.
				return true;
			case SimListState.Missing:
				return Enable(agentPath, logger, file);
			case SimListState.Elsewhere:
				return Change(file, logger, document =>
				{
					var entry = Entry(document)!;
					// The previous switch is carried over while the path is replaced.
					Point(entry, agentPath, disabled: IsTrue(entry.Element("Disabled")?.Value));
				});
			default:
				logger.LogInformation("MSFS 2024's exe.xml couldn't be read; the agent's entry is checked again at the next sign-in");
				return false;
		}
	}

	/// <summary>The entry kept listed but switched off: the sim no longer starts the agent.</summary>
	public static bool SwitchOff(ILogger logger, string? file = null) => Change(file, logger, document => Entry(document)?.SetElementValue("Disabled", "True"));

	/// <summary>The entry removed from the list.</summary>
	public static bool Disable(ILogger logger, string? file = null) => Change(file, logger, document => Entry(document)?.Remove());

	// ░░░ IV ░ The list

	static XElement? Entry(XDocument document) => document.Root?.Elements("Launch.Addon")
		.FirstOrDefault(e => string.Equals(e.Element("Name")?.Value?.Trim(), EntryName, StringComparison.Ordinal));

	/// <summary>Names the entry exactly once, keeps the sim's neighbours, and settles its order as the sim's own dialog writes one.</summary>
	static void Point(XElement entry, string agentPath, bool disabled)
	{
		entry.SetElementValue("Name", EntryName);
		entry.SetElementValue("Disabled", disabled ? "True" : "False");
		entry.SetElementValue("ManualLoad", "False");
		entry.SetElementValue("Path", agentPath);
		entry.SetElementValue("CommandLine", "--from-sim");
		// Named children come first in this order, then the rest in their old order: Path, Extra,
		// Name become Name, Disabled, ManualLoad, Path, CommandLine, Extra. Comments and text
		// inside the entry are dropped, and ToList snapshots the children before ReplaceNodes
		// clears them.
		entry.ReplaceNodes(Order(entry, "Name", "Disabled", "ManualLoad", "Path", "CommandLine"));
	}

	static IEnumerable<XElement> Order(XElement entry, params string[] names) =>
		names.Select(n => entry.Element(n)).OfType<XElement>()
			.Concat(entry.Elements().Where(e => !names.Contains(e.Name.LocalName))).ToList();

	/// <summary>Whether a switch is on, the way the sim writes one.</summary>
	static bool IsTrue(string? value) => string.Equals(value?.Trim(), "True", StringComparison.OrdinalIgnoreCase);

	/// <summary>Writes the list changed, keeping its previous copy; leaves another program's file and a filled disk as they are.</summary>
	static bool Change(string? file, ILogger logger, Action<XDocument> change)
	{
		var path = file ?? FilePath();
		if (path is null)
		{
			logger.LogWarning("MSFS 2024's exe.xml has no folder on this PC");
			return false;
		}

		try
		{
			XDocument document;
			if (File.Exists(path))
			{
				document = XDocument.Load(path);
				// The backup is taken after a successful load and before the edit; it is
				// overwritten each time, so it holds only the copy from before the latest change,
				// and a newly created file gets none.
				File.Copy(path, path + ".charterinc-backup", overwrite: true);
			}
			else document = New();
			// New always passes this check, so only an existing file can be refused.
			if (document.Root?.Name.LocalName != "SimBase.Document")
			{
				logger.LogWarning("MSFS 2024's exe.xml isn't the sim's list: left as it is");
				return false;
			}

			change(document);
			var staging = path + ".charterinc-new";
			// Writing to a staging file first means a failed save, such as on a full disk, leaves
			// the original untouched.
			document.Save(staging);
			File.Move(staging, path, overwrite: true);
			logger.LogInformation("MSFS 2024's exe.xml changed: {Path}", path);
			return true;
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or XmlException)
		{
			logger.LogWarning(ex, "MSFS 2024's exe.xml couldn't be changed");
			return false;
		}
	}

	/// <summary>The list the sim keeps for a PC it's never run on.</summary>
	static XDocument New() => new(
		new XDeclaration("1.0", "utf-8", null),
		new XElement("SimBase.Document",
			new XAttribute("Type", "SimConnect"), new XAttribute("version", "1,0"),
			new XElement("Descr", "Auto launch external applications on MSFS start"),
			new XElement("Filename", "exe.xml"),
			new XElement("Disabled", "False"),
			new XElement("Launch.ManualLoad", "False")));
}
