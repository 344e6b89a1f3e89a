/*
 * Decides which ground traffic a simulator ramp shows and how each aircraft is drawn. Models turns
 * the installed-title scan into a RampModels lookup, and its For method serves as the model
 * callback for Wanted. Wanted filters the airport's aircraft through OnField, then ranks and caps
 * them. Change compares that list with what is already shown and returns removals plus creates,
 * within the session allowance from RivalsPerSession. Words, Holds and NativeModel match installed
 * titles to types, and Livery hashes a registration to a fixed livery. Moment, GuardTrips and
 * Meters judge pilot state, sudden session drops and distances.
 */
using System.Text;
using BelveRo.Core.Domain;
using BelveRo.Core.Operators;
using BelveRo.Core.Pilot;
using BelveRo.Core.Tracking;

namespace BelveRo.Core.Ramp;

/// <summary>
/// The ramp's own arithmetic: who is drawn where, which installed titles stand in for which types, when the pilot is
/// parked or taxiing in, and when a session dropped too soon after a create.
/// </summary>
public static class RampTrafficRules
{
	/// <summary>In the frame and worth drawing: arriving or landed traffic, or simulator traffic that is leaving.</summary>
	public static bool OnField(RampAircraft a) =>
		a.Registration.Trim().Length > 0 && (a.What is RampWhat.Due or RampWhat.Landed || a.What == RampWhat.Leaving && a.IsNpc);

	/// <summary>Who should be drawn — yours first, then companies based here, then the rest of the jostle, capped.</summary>
	public static IReadOnlyList<RampPick> Wanted(AirportRamp ramp, IEnumerable<string> flying, Func<string, string, RampModel?> model, RampTrafficOptions o)
	{
		// Owner names are compared ordinally, so a company counts as based only if the case
		// matches exactly.
		var based = ramp.Based.Select(b => b.Name).ToHashSet(StringComparer.Ordinal);
		// Seeded with the trimmed, non-blank registrations already flying, compared
		// case-insensitively. Adding each ramp registration to this set then skips both flying
		// aircraft and later duplicates on the ramp.
		var inUse = new HashSet<string>(flying.Select(f => f.Trim()).Where(f => f.Length > 0), StringComparer.OrdinalIgnoreCase);
		var picked = new List<(RampPick Pick, int Rank)>();
		foreach (var a in ramp.Aircraft.Where(OnField))
		{
			var reg = a.Registration.Trim();
			// Already flying, or already picked: drawn only once.
			if (!inUse.Add(reg)) continue;
			// When no model is found the aircraft is skipped, but its registration stays in inUse.
			// A later ramp entry with the same registration is therefore not tried again.
			if (model(a.TypeName, reg) is not { } m) continue;
			// Rank 0 is yours, 1 is a simulator aircraft whose owner is based here, and 2 is
			// everything else. A non-simulator aircraft of a based company still ranks 2.
			picked.Add((new RampPick(reg, a.TypeName, a.Owner, a.IsYours, m),
				a.IsYours ? 0 : a.IsNpc && based.Contains(a.Owner) ? 1 : 2));
		}
		var pick = new List<RampPick>();
		// OrderBy is stable, so ramp order is kept within a rank. A negative MaxAircraft caps the
		// list at zero.
		pick.AddRange(picked.OrderBy(p => p.Rank).Select(p => p.Pick).Take(Math.Max(0, o.MaxAircraft)));
		return pick;
	}

	/// <summary>
	/// What a session's traffic should become: registrations to take down, models to bring up. Never drops anyone to make
	/// room for someone higher up the order, and never creates more than the session has left of its allowance.
	/// </summary>
	public static RampChange Change(IReadOnlyCollection<string> shown, IReadOnlyList<RampPick> wanted, IReadOnlySet<string> failedHere,
		int createdThisSession, RampTrafficOptions o, bool cones = false)
	{
		var want = wanted.Select(w => w.Registration).ToHashSet(StringComparer.OrdinalIgnoreCase);
		// Anything shown that is no longer wanted is removed, matched case-insensitively, even if
		// it ranks high.
		var remove = shown.Where(r => !want.Contains(r)).ToList();
		var free = shown.Count - remove.Count;
		// Room is the smaller of the free slots and what is left of the session's rival creates.
		// For example, with MaxAircraft 10, six shown and two removed, 6 slots are free; with 8
		// rivals per session and 5 already created, 3 remain, so the allowance is 3.
		var allowance = Math.Min(Math.Max(0, o.MaxAircraft) - free, RivalsPerSession(o, cones) - createdThisSession);
		var showing = shown.ToHashSet(StringComparer.OrdinalIgnoreCase);
		// Candidates already shown or that failed in this session are passed over, and wanted
		// order is kept, so higher ranks are created first. A negative allowance creates nothing.
		var create = wanted.Where(w => !showing.Contains(w.Registration) && !failedHere.Contains(w.Registration))
			.Take(Math.Max(0, allowance)).ToList();
		return new RampChange(remove, create);
	}

	/// <summary>What a session may create for rivals, reserving the marshaller's places and, with cones, the cones'.</summary>
	public static int RivalsPerSession(RampTrafficOptions o, bool cones = false) =>
		Math.Max(0, Math.Max(0, o.MaxPerSession) - Math.Max(0, o.MarshallerReserve) - (cones ? Math.Max(0, o.ConeReserve) : 0));

	/// <summary>
	/// Where you are in the walk. Parked needs the sim on the ground, out of slew, engine off and stopped — and the
	/// parking brake set, if the pilot had set it before.
	/// </summary>
	public static RampMoment Moment(SimSample? s, bool brakeWasSet, RampTrafficOptions o) => Moment(s, brakeWasSet, landed: false, o);

	/// <summary>Again, once landed: on the ground and slow is taxiing in, faster is still a hold.</summary>
	public static RampMoment Moment(SimSample? s, bool brakeWasSet, bool landed, RampTrafficOptions o) => Moment(s, brakeWasSet, landed, slowed: false, o);

	/// <summary>
	/// Again, with <paramref name="slowed"/>: once slowed, rolling on fast after landing counts as leaving rather than a hold.
	/// </summary>
	public static RampMoment Moment(SimSample? s, bool brakeWasSet, bool landed, bool slowed, RampTrafficOptions o)
	{
		// A missing sample or a paused sim always holds, before any other test.
		if (s is null || s.Paused) return RampMoment.Hold;
		// Parked is tested before the landed branch, so a stopped aircraft with its engine off is
		// parked even right after landing. The brake is required only if it was set earlier.
		if (s.OnGround && !s.SlewActive && !s.EngineRunning && s.GroundSpeedKt < o.StoppedBelowKt
			&& (!brakeWasSet || s.ParkingBrakeSet)) return RampMoment.Parked;
		// At ArrivedBelowKt or above, the result is Hold until slowed is true and Leaving after
		// that. Below it, the result is TaxiingIn.
		if (landed && s.OnGround && !s.SlewActive) return s.GroundSpeedKt >= o.ArrivedBelowKt ? slowed ? RampMoment.Leaving : RampMoment.Hold : RampMoment.TaxiingIn;
		// Everything else is Leaving, including airborne, slewing, or on-ground traffic that is
		// not landed and not parked.
		return RampMoment.Leaving;
	}

	/// <summary>
	/// Whether a session dropped within the crash-guard window after the last create. <paramref name="closedBySim"/>
	/// exempts a close that was asked for, so it is never read back as a crash.
	/// </summary>
	public static bool GuardTrips(DateTime? lastCreateUtc, DateTime droppedUtc, bool closedBySim, RampTrafficOptions o) =>
		!closedBySim && lastCreateUtc is { } created && droppedUtc >= created && (droppedUtc - created).TotalSeconds <= o.CrashGuardSeconds;

	/// <summary>Surface distance between two points, in metres (haversine).</summary>
	public static double Meters(double lat1, double lon1, double lat2, double lon2)
	{
		// R is the mean Earth radius in metres. One degree of latitude along a meridian works out
		// to about 111,195 m.
		const double R = 6_371_000, DegToRad = Math.PI / 180;
		var dLat = (lat2 - lat1) * DegToRad;
		var dLon = (lon2 - lon1) * DegToRad;
		var a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) + Math.Cos(lat1 * DegToRad) * Math.Cos(lat2 * DegToRad) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
		// Math.Min clamps rounding that could push the root just above 1, which would make Asin
		// return NaN.
		return 2 * R * Math.Asin(Math.Min(1, Math.Sqrt(a)));
	}

	/// <summary>Civil transports are one group for stand-ins — whichever of them you happen to own fills in for the rest.</summary>
	public static int Group(AircraftClass c) =>
		c is AircraftClass.Regional or AircraftClass.Vvip ? (int)AircraftClass.Regional : (int)c;

	/// <summary>Lowercase word runs, for title matching.</summary>
	public static IReadOnlyList<string> Words(string text)
	{
		var words = new List<string>();
		var sb = new StringBuilder();
		foreach (var c in text)
		{
			// Any character that is not a letter or digit ends the current run, so "Premier-500
			// II" gives "premier", "500", "ii".
			if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
			else if (sb.Length > 0) { words.Add(sb.ToString()); sb.Clear(); }
		}
		if (sb.Length > 0) words.Add(sb.ToString());
		return words;
	}

	/// <summary>
	/// Whether a title carries a word: consecutive title words that read as it ("Premier 500" is one word — two title
	/// words — and "IIi" is "III").
	/// </summary>
	public static bool Holds(IReadOnlyList<string> titleWords, string word)
	{
		// The sought word is normalised the same way and joined, so "Premier 500" becomes
		// "premier500". An empty word always matches.
		var w = string.Concat(Words(word));
		if (w.Length == 0) return true;
		for (var i = 0; i < titleWords.Count; i++)
		{
			var j = i;
			var run = "";
			while (j < titleWords.Count && run.Length < w.Length) run += titleWords[j++];
			if (run == w) return true;
		}
		return false;
	}

	/// <summary>
	/// A model line "TITLE (LIVERY); …" split into its title and livery: only the part before the first ';' counts, and
	/// the livery is null when there is none.
	/// </summary>
	public static (string TypeName, string? Livery) NativeModel(string modelName)
	{
		// A null line is treated as empty, and only the text before the first ';' is read.
		var head = (modelName ?? "").Split(';')[0].Trim();
		var lp = head.IndexOf('(');
		if (lp < 0) return (head, null);
		var rp = head.IndexOf(')', lp);
		// Without a closing ')' the livery is everything after '('. For example, "Jet X (Blue
		// Air); more" gives ("Jet X", "Blue Air").
		var inside = rp > lp ? head.Substring(lp + 1, rp - lp - 1) : head.Substring(lp + 1);
		return (head[..lp].Trim(), inside.Trim() is { Length: > 0 } l ? l : null);
	}

	/// <summary>
	/// Whether an installed title is the native model for a type: the type's sim must be native, the title must hold every
	/// word of the model's title, and it must carry the native mark or the model's livery.
	/// </summary>
	public static bool IsNativeTitle(string title, RampType type, RampTrafficOptions o)
	{
		if (!SimModels.IsNative(type.Sim)) return false;
		var (typeName, modelTypeName) = NativeModel(type.ModelName);
		// Each space-separated word of the model's title must be held by the installed title, and
		// an empty model title never matches.
		var words = typeName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
		if (words.Length == 0) return false;
		var title_words = Words(title);
		if (!words.All(w => Holds(title_words, w))) return false;
		// A blank NativeMark is ignored, so the title must then carry the model's livery.
		return (o.NativeMark.Trim().Length > 0 && Holds(title_words, o.NativeMark))
			|| (modelTypeName is not null && Holds(title_words, modelTypeName));
	}

	/// <summary>
	/// What is installed, reduced to what matters: liveries per title, your own title per type (an explicit pick first,
	/// else the shortest native installed title), per class group the type that stands in, and each TypeName's class.
	/// </summary>
	public static RampModels Models(IReadOnlyList<SimTitle> installed, IReadOnlyCollection<RampType> types, RampTrafficOptions o)
	{
		// Titles are trimmed and merged case-insensitively, with liveries pooled, blanks dropped
		// and duplicates removed.
		var titles = installed.GroupBy(t => t.Title.Trim(), StringComparer.OrdinalIgnoreCase)
			.ToDictionary(g => g.Key, g => g.SelectMany(t => t.Liveries).Where(l => l.Trim().Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList(), StringComparer.OrdinalIgnoreCase);
		var own = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		foreach (var type in types)
		{
			// An explicit pick counts only if that title is installed, and the stored value takes
			// the installed key's casing. Otherwise the shortest native title wins, with ties
			// broken ordinally.
			if (o.Titles.TryGetValue(type.TypeName, out var exact) && titles.ContainsKey(exact.Trim()))
				own[type.TypeName] = titles.Keys.First(k => string.Equals(k, exact.Trim(), StringComparison.OrdinalIgnoreCase));
			else if (titles.Keys.Where(t => IsNativeTitle(t, type, o)).OrderBy(t => t.Length).ThenBy(t => t, StringComparer.Ordinal).FirstOrDefault() is { } native)
				own[type.TypeName] = native;
		}
		// Only types that have an own title can stand in. Per class group, the type with the
		// lowest Sim wins, then the ordinally first TypeName.
		var standIns = types.Where(t => own.ContainsKey(t.TypeName)).GroupBy(t => Group(t.Class))
			.ToDictionary(g => g.Key, g => g.OrderBy(t => t.Sim).ThenBy(t => t.TypeName, StringComparer.Ordinal).First().TypeName);
		// If a TypeName appears twice, case-insensitively, the first one's class is kept.
		var classes = types.GroupBy(t => t.TypeName, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First().Class, StringComparer.OrdinalIgnoreCase);
		return new RampModels(titles, own, standIns.ToDictionary(kv => kv.Key, kv => kv.Value), classes);
	}

	/// <summary>
	/// The jet card's own types, each with its sim and model line from the rating info — or an unknown sim and no model
	/// line when there is no info for it.
	/// </summary>
	public static IReadOnlyList<RampType> TypesFrom(IEnumerable<AircraftType> types, IReadOnlyDictionary<string, AircraftRatingInfo> infos) =>
		types.Select(t => infos.GetValueOrDefault(t.JetCardName) is { } info
			? new RampType(t.JetCardName, t.Class, info.Sim, info.ModelName)
			: new RampType(t.JetCardName, t.Class, SimModel.Unknown, null)).ToList();

	/// <summary>
	/// The livery a registration flies a model in. Seeded by the registration rather than chosen fresh each time, so the
	/// same aircraft looks the same every visit.
	/// </summary>
	// FNV-1a: a stable spread of registrations across the installed liveries.
	public static string Livery(IReadOnlyList<string> liveries, string registration)
	{
		// With no liveries the result is the empty string.
		if (liveries.Count == 0) return "";
		unchecked
		{
			uint h = 2166136261;
			// The registration is trimmed and upper-cased first, so " n123ab" and "N123AB" get the
			// same livery.
			foreach (var c in registration.Trim().ToUpperInvariant()) h = (h ^ c) * 16777619;
			// The unsigned hash modulo the count always gives a valid index.
			return liveries[(int)(h % (uint)liveries.Count)];
		}
	}
}

/// <summary>What the installed-title scan shows of you and your own models.</summary>
public sealed class RampModels(IReadOnlyDictionary<string, List<string>> liveries,
	IReadOnlyDictionary<string, string> own, IReadOnlyDictionary<int, string> standIns,
	IReadOnlyDictionary<string, AircraftClass> classes)
{
	/// <summary>How many titles are installed at all — what tells a loaded list from one that found nothing yet.</summary>
	public int Titles => liveries.Count;

	/// <summary>The jet card's class for a TypeName.</summary>
	public AircraftClass? ClassOf(string typeName) => classes.TryGetValue(typeName, out var c) ? c : null;

	/// <summary>The installed title of a type's own, if any.</summary>
	public string? Own(string typeName) => own.GetValueOrDefault(typeName);

	/// <summary>The TypeName that stands in for a type in its class group.</summary>
	public string? StandInType(string typeName) =>
		classes.TryGetValue(typeName, out var c) && standIns.TryGetValue(RampTrafficRules.Group(c), out var t) ? t : null;

	/// <summary>The model to draw a registration under: its type of your own if you have one, else a stand-in of the same class.</summary>
	public RampModel? For(string typeName, string registration)
	{
		// Own titles are always keys of the title map, so this lookup finds its livery list. The
		// false flag marks a model of the type's own.
		if (Own(typeName) is { } own)
			return new RampModel(own, RampTrafficRules.Livery(liveries[own], registration), false);
		if (StandInType(typeName) is { } standIn && Own(standIn) is { } standInOwn)
			return new RampModel(standInOwn, RampTrafficRules.Livery(liveries[standInOwn], registration), true);
		return null;
	}
}
