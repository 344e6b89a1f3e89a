/*
 * Builds the rows, text and forecast cells for a weekly outlook card, all as pure functions of
 * their inputs. The date and time are passed in rather than read, so the output depends only on
 * the arguments. Upcoming events at the given airports become linked rows with a countdown and a
 * take-up note. The region's month and its reasons become charter-board rows, and recent operator
 * news becomes news rows. A daily forecast turns into strip cells and at most three notable-day
 * rows. Every row carries a view-model type, and sometimes a "region:" filter, that the page uses
 * to open the matching board.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelveRo.Core.Market;
using BelveRo.Data;
using BelveRo.Data.Views;

namespace BelveRo.App.Pages;


/// <summary>A day's cell in the forecast strip: its short name, band, tone, bar height, detail and tooltip.</summary>
public sealed record ForecastCell(string Day, string Band, string Tone, double BarHeight, string Detail, string Tip);

/// <summary>A notable day in the forecast list: its name, band, tone, detail and the board it opens.</summary>
public sealed record ForecastRow(string Day, string Band, string Tone, string Detail, string View);

/// <summary>
/// This week near you: the council a charter reads off a few tools — upcoming events at the
/// airports held, the charter market, the operators and the economy, matched to the region the
/// ledger is based in — and a deep link that files each row into its board.
/// </summary>
public static class WeekNearYou
{
	/// <summary>The line that says what the forecast is and what it is not.</summary>
	public const string ForecastIsNot =
		"A forecast from the world's rhythm, its events and its clients' dates. Each day's "
		+ "postings are still drawn, and other operators take their share.";

	/// <summary>How many rows the upcoming-events section shows — soonest first.</summary>
	public const int Rows = 3;

	/// <summary>
	/// How many days ahead the upcoming-events section looks, and the span's length when no forecast is read.
	/// </summary>
	public const int Days = 7;

	/// <summary>The words a day's detail spends on what the day leans on.</summary>
	public const int DetailWords = 12;

	/// <summary>
	/// Builds the upcoming-events rows. Pure given its parameters, so it is tested without a system.
	/// </summary>
	/// <param name="events">Events whose last day has not passed.</param>
	/// <param name="airports">ICAO codes of the airports to read.</param>
	/// <param name="fills">Each event's fixed-base-operator take-up, by event id.</param>
	/// <param name="today">The date, passed rather than read.</param>
	/// <returns>Up to three event rows, soonest first and greatest importance among a day.</returns>
	public static IReadOnlyList<WeekRow> Events(
		IEnumerable<EventListing> events,
		IReadOnlySet<string> airports,
		IReadOnlyDictionary<string, EventFill> fills,
		DateOnly today)
	{
		// The rows come from Upcoming, so filtering, ordering and the cap of Rows all happen
		// there; this method only formats each event.
		var rows = new List<WeekRow>();
		rows.AddRange(Upcoming(events, airports, today)
			.Select(e =>
				{
					// An event with no entry in fills gets a null fill and so no take-up note at
					// all.
					var fill = fills.GetValueOrDefault(e.Id);
					// Full FBOs take precedence over slots. With FullFbos 2 of Fbos 5 the note
					// reads "2 of 5 FBOs full", whatever the slot counts are. Only when FullFbos
					// is 0 or less does it fall back to, for example, "14 of 20 slots taken".
					var note = fill is null ? ""
						: fill.FullFbos > 0 ? $"  ·  {fill.FullFbos} of {fill.Fbos} FBOs full"
						: $"  ·  {fill.Taken} of {fill.Slots} slots taken";

					// The chip reads Tier plus "-tier", or "Event" when Tier is empty, and is
					// accented only for major events. The row opens the events page with no
					// filter.
					return new WeekRow(
						e.Name,
						e.AirportIcao + "  ·  " + Countdown(e.FirstDay, e.LastDay, today) + note,
						new Chip(e.Tier.Length > 0 ? e.Tier + "-tier" : "Event", e.IsMajor ? "Accent" : "Muted"),
						typeof(EventsPageViewModel), null);
				}));

		return rows;
	}
	/// <summary>The upcoming events a charter reads, capped to Rows, soonest and greatest first.</summary>
	public static IReadOnlyList<EventListing> Upcoming(
		IEnumerable<EventListing> events,
		IReadOnlySet<string> airports,
		DateOnly today) =>
		events.Where(e => airports.Contains(e.AirportIcao)
			&& e.LastDay >= today && e.FirstDay <= today.AddDays(Days))
			.OrderBy(static e => e.FirstDay).ThenByDescending(static e => e.Importance)
			.Take(Rows).ToList();

	/// <summary>Rows of the council: the region's month, its week and a reason or two, up to three rows.</summary>
	public static IReadOnlyList<WeekRow> Market(RegionBusy? busy, string regionId, string regionName)
	{
		// With no demand data the market section yields no rows at all, not even the month row.
		if (busy is null)
		{
			return [];
		}

		var view = "region:" + regionId;
		// Only shades 0, 1, 3 and 4 get a distinct wording. Shade 2 and any out-of-range value
		// both read as a usual month in the muted tone.
		var (shade, tone) = busy.Shade switch
		{
			0 => ("Much quieter than usual", "Warn"),
			1 => ("Quieter than usual", "Muted"),
			3 => ("Busier than usual", "Good"),
			4 => ("Much busier than usual", "Good"),
			_ => ("A usual month", "Muted"),
		};
		// Factor is a multiplier on a usual month. For example, 1.18 gives (0.18 × 100) rounded to
		// 18, shown as "+18%". A factor of 0.87 gives -13, shown with a true minus sign as "−13%".
		// A factor of exactly 1.0 gives 0 and the wording "Demand as usual".
		var percent = (int)Math.Round((busy.Factor - 1.0) * 100.0);

		// The month row is always first, and every market row shares the same "region:" filter, so
		// each one opens the same charter board.
		var rows = new List<WeekRow>
		{
			new(regionName + " this month",
				percent == 0 ? "Demand as usual" : $"Demand {(percent > 0 ? "+" : "−")}{Math.Abs(percent)}% on a usual month",
				new Chip(shade, tone), typeof(CharterBoardPageViewModel), view),
		};

		// The week, then the month's reasons, each split at its colon into what and when.
		var when = busy.Week;
		// A null or empty Week adds no row, which leaves two places for reasons instead of one.
		if (when is not null && when.Length > 0)
		{
			// Only the first colon splits the line. "Fair: Tue to Thu" becomes the title "Fair"
			// and the detail "Tue to Thu". A colon at position 0, or no colon at all, keeps the
			// whole text as the title with an empty detail.
			var colon = when.IndexOf(':');
			rows.Add(new(colon > 0 ? when[..colon] : when, colon > 0 ? when[(colon + 1)..].Trim() : "", null, typeof(CharterBoardPageViewModel), view));
		}

		// The argument is computed once, before any reason is added. It is 1 when a week row
		// exists and 2 otherwise, which caps the section at three rows.
		foreach (var reason in busy.Reasons.Take(3 - rows.Count))
		{
			var colon = reason.IndexOf(':');
			rows.Add(new(colon > 0 ? reason[..colon] : reason, colon > 0 ? reason[(colon + 1)..].Trim() : "", null, typeof(CharterBoardPageViewModel), view));
		}

		return rows;
	}

	/// <summary>The operators' week, from the week's economy lines for the ledger's region.</summary>
	public static IReadOnlyList<WeekRow> Operators(
		IEnumerable<NewsLine> lines,
		string regionId,
		DateTime now) => lines
		.Where(l => l.RegionId == regionId && l.Kind.StartsWith("operator", StringComparison.Ordinal)
			&& l.AtUtc >= now.AddDays(-7))
		.OrderByDescending(static l => l.AtUtc)
		.Take(3)
		.Select(l => new WeekRow(l.Headline, Dates.Day(l.AtUtc, now), null,
			typeof(NewsPageViewModel), null))
		.ToList();

	/// <summary>The word on a countdown: on it, in days, or tomorrow.</summary>
	public static string Countdown(DateOnly first, DateOnly last, DateOnly today) =>
		first <= today && last >= today ? "on now"
		: first == today.AddDays(1) ? "tomorrow"
		: $"in {first.DayNumber - today.DayNumber} days";

	/// <summary>The card title, around the region being read.</summary>
	public static string Title(string regionName) =>
		$"This week near you  ·  {regionName}";

	/// <summary>The span's heading: how many days it covers.</summary>
	public static string ForecastLabel(RegionForecast? f) =>
		$"Next {(f?.Days is { Count: > 0 } days ? days.Count : Days)} days";

	/// <summary>The full word for a day's band.</summary>
	public static string BandWord(ForecastBand band) => band switch
	{
		ForecastBand.Quiet => "Quiet",
		ForecastBand.Busy => "Busy",
		ForecastBand.VeryBusy => "Very busy",
		_ => "Usual",
	};

	/// <summary>The tone a band is drawn in: good where busy, accent where very busy, muted otherwise.</summary>
	public static string BandTone(ForecastBand band) => band switch
	{
		ForecastBand.Busy => "Good",
		ForecastBand.VeryBusy => "Accent",
		_ => "Muted",
	};

	/// <summary>The pixel height of a day's bar — quiet short, very busy tall, 13 where nothing turns it.</summary>
	public static double BarHeight(ForecastBand band) => band switch
	{
		ForecastBand.Quiet => 7,
		ForecastBand.Busy => 19,
		ForecastBand.VeryBusy => 25,
		_ => 13, // usual
	};

	/// <summary>The day's name: today, tomorrow, or the weekday and date.</summary>
	public static string ForecastDayName(DateOnly date, int index) => index switch
	{
		0 => "Today",
		1 => "Tomorrow",
		_ => date.ToString("ddd d MMM", System.Globalization.CultureInfo.InvariantCulture),
	};

	/// <summary>The client groups whose band differs from the day's, at most two.</summary>
	public static string GroupsApart(ForecastDay d) => string.Join("  ·  ",
		d.Groups.Where(g => g.Band != d.Band).Take(2)
			.Select(g => g.Name + " " + BandWord(g.Band).ToLowerInvariant()));

	/// <summary>The words on a day's lean: the region's reason, the groups off its pace, no figures.</summary>
	/// <remarks>
	/// The region's reason leads, clipped before its ", most for " clause when it runs long; the
	/// clauses after it join only while they fit in the day's word budget.
	/// </remarks>
	public static string ForecastDetail(ForecastDay d)
	{
		// Only tokens containing a letter or digit count as words, so separators such as "·" or a
		// lone dash cost nothing from the budget.
		static int Words(string s) => s.Split(' ', StringSplitOptions.RemoveEmptyEntries)
			.Count(static t => t.Any(char.IsLetterOrDigit));

		// Clause order is the first reason, then the groups that differ from the day, then the
		// remaining reasons. Empty strings are dropped, including GroupsApart when every group
		// matches the day's band.
		var clauses = d.Reasons.Take(1).Append(GroupsApart(d)).Concat(d.Reasons.Skip(1)).Where(static s => s.Length > 0);
		var parts = new List<string>();
		var spent = 0;
		foreach (var clause in clauses)
		{
			// Only the leading clause can be clipped. It is cut only when it exceeds DetailWords
			// and contains ", most for " after its start, and then only the text before that
			// phrase is kept.
			var piece = parts.Count == 0 && Words(clause) > DetailWords && clause.IndexOf(", most for ", StringComparison.Ordinal) is > 0 and var cut
				? clause[..cut] : clause;
			var words = Words(piece);
			// The first clause is always kept, even over budget. Later clauses are skipped rather
			// than stopping the loop. With a 12-word budget and clauses of 8, 6 and 3 words, the
			// 6-word clause is dropped (14 > 12) but the 3-word clause still fits (11).
			if (parts.Count == 0 || spent + words <= DetailWords)
			{
				spent += words;
				parts.Add(piece);
			}
		}

		// The result is an empty string only when the day has no non-empty reasons and no
		// differing groups.
		return string.Join("  ·  ", parts);
	}

	/// <summary>The strip's cells: one per day.</summary>
	public static IReadOnlyList<ForecastCell> ForecastCells(RegionForecast? f) =>
	[
		.. (f?.Days ?? []).Select((d, i) => new ForecastCell(
			d.Date.ToString("ddd", System.Globalization.CultureInfo.InvariantCulture), BandWord(d.Band),
			BandTone(d.Band), BarHeight(d.Band), ForecastDetail(d),
			ForecastDayName(d.Date, i) + ": " + BandWord(d.Band)
			+ string.Concat(new[] { GroupsApart(d) }.Concat(d.Reasons).Where(s => s.Length > 0).Select(s => "\n" + s)))),
	];

	/// <summary>The span's notable days, at most three, each opening its region's board.</summary>
	/// <remarks>
	/// A week whose days all run usual reads as one row saying so, rather than an empty list.
	/// </remarks>
	public static IReadOnlyList<ForecastRow> ForecastRows(RegionForecast? f)
	{
		// A missing forecast or an empty span returns no rows at all, rather than the "All week"
		// fallback.
		if (f?.Days is not { Count: > 0 })
		{
			return [];
		}

		var board = "region:" + f.RegionId;
		// Each day's position in the full span is kept before filtering, so "Today" and "Tomorrow"
		// still name the right days after usual days are removed. A day counts as notable when its
		// band is not usual or when any of its groups differs from that band.
		var rows = f.Days.Select((d, i) => (Day: d, Index: i))
				.Where(x => x.Day.Band != ForecastBand.Usual || x.Day.Groups.Any(g => g.Band != x.Day.Band))
				.Take(3) // a day usual in its region but off elsewhere still shows — the one that matters
				.Select(x => new ForecastRow(
					ForecastDayName(x.Day.Date, x.Index), BandWord(x.Day.Band), BandTone(x.Day.Band),
					ForecastDetail(x.Day), board))
				.ToList();

		// The fallback row appears only when days exist but none passed the filter. It still
		// carries the region board link.
		return rows.Count > 0
			? rows
			:
			[
				new ForecastRow(
					"All week", BandWord(ForecastBand.Usual), BandTone(ForecastBand.Usual),
					"No day busier or quieter than usual", board),
			];
	}
}
