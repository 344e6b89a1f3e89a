/*
 * Holds the globe's map-detail toggles as statics shared by every instance. A change raises one
 * event that makes each shown glass repaint, and KeepDetail writes the toggles back to the
 * settings file. Per-instance test overrides stand in for the statics wherever the effective
 * values are read. The city layer's layout waits for the camera, and separately the panels, to
 * rest. It then runs off the dispatcher, and a ticket drops stale results. It also runs the
 * five-minute sun timer, reads the saved tilt, heading and bank, and handles the right-button tilt
 * gesture.
 */
namespace BelveRo.App.Controls;

using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using BelveRo.App.Controls.Gpu;

public sealed partial class GlassFrame
{
	#region The detail

	/// <summary>
	/// The player's globe-detail toggles (Settings; <see cref="PlayerSettings.EarthBorders"/>,
	/// <see cref="PlayerSettings.EarthCities"/>): setting one that changes tells every shown instance
	/// to repaint.
	/// </summary>
	internal static bool ShowBorders
	{
		get => _detail.Borders;
		set
		{
			// Setting the same value raises nothing, so only a real change repaints. The event is
			// static, hence the null sender.
			if(_detail.Borders == value) return;
			_detail.Borders = value;
			EarthDetailChanged?.Invoke(null, EventArgs.Empty);
		}
	}

	internal static bool ShowCities
	{
		get => _detail.Cities;
		set
		{
			if(_detail.Cities == value) return;
			_detail.Cities = value;
			EarthDetailChanged?.Invoke(null, EventArgs.Empty);
		}
	}

	internal static bool ShowUrban
	{
		get => _detail.Urban;
		set
		{
			if(_detail.Urban == value) return;
			_detail.Urban = value;
			EarthDetailChanged?.Invoke(null, EventArgs.Empty);
		}
	}

	internal static bool ShowRoads
	{
		get => _detail.Roads;
		set
		{
			if(_detail.Roads == value) return;
			_detail.Roads = value;
			EarthDetailChanged?.Invoke(null, EventArgs.Empty);
		}
	}

	/// <summary>Raised when any of the detail toggles changes. One shared event, not per-instance
	/// hooks.</summary>
	internal static event EventHandler? EarthDetailChanged;

	/// <summary>The settings, read where a static has to stand in. A failure reading the settings file
	/// shows all the detail, never a failed screen.</summary>
	private static (bool Borders, bool Cities, bool Urban, bool Roads) ReadDetail()
	{
		try
		{
			var saved = PlayerSettings.Load();
			return (saved.EarthBorders, saved.EarthCities, saved.EarthUrban, saved.EarthRoads);
		}
		catch
		{
			// Any failure loading the settings shows every layer, rather than failing the screen.
			return (true, true, true, true);
		}
	}

	/// <summary>
	/// Applies the given toggles and writes them to the settings (read-modify-write of the one saved
	/// file). No save when the file already says it.
	/// </summary>
	internal static void KeepDetail(bool? borders = null, bool? cities = null, bool? urban = null, bool? roads = null)
	{
		// Each changed toggle raises EarthDetailChanged on its own, so changing two toggles raises
		// it twice.
		if(borders is not null) ShowBorders = borders.Value;
		if(cities is not null) ShowCities = cities.Value;
		if(urban is not null) ShowUrban = urban.Value;
		if(roads is not null) ShowRoads = roads.Value;
		try
		{
			// The file is loaded fresh, so the other saved settings survive the write.
			var saved = PlayerSettings.Load();
			// The file is compared with the statics as just applied, so an unchanged file is never
			// written.
			if(saved.EarthBorders == ShowBorders && saved.EarthCities == ShowCities && saved.EarthUrban == ShowUrban && saved.EarthRoads == ShowRoads) return;
			saved.EarthBorders = ShowBorders;
			saved.EarthCities = ShowCities;
			saved.EarthUrban = ShowUrban;
			saved.EarthRoads = ShowRoads;
			saved.Save();
		}
		catch(Exception ex)
		{
			// A failed save is only logged. The toggles stay applied for this session.
			GpuLog.Warning(ex, "The earth's borders and cities couldn't be kept in the settings");
		}
	}

	/// <summary>A test's borders and cities, standing in for the user's settings so a test neither
	/// reads nor changes the user's file; null (the default) follows the static
	/// <see cref="ShowBorders"/>/<see cref="ShowCities"/>. Setting it repaints.</summary>
	internal (bool Borders, bool Cities)? DetailForTest
	{
		get => _detailForTest;
		set
		{
			_detailForTest = value;
			// The repaint goes straight to this instance; the static event and the other glasses
			// are not involved.
			OnEarthDetail(null, EventArgs.Empty);
		}
	}

	/// <summary>The ground's detail (urban areas, roads) has its own test override; setting it repaints
	/// (as <see cref="DetailForTest"/>'s).</summary>
	internal (bool Urban, bool Roads)? GroundForTest
	{
		get => _groundForTest;
		set
		{
			_groundForTest = value;
			OnEarthDetail(null, EventArgs.Empty);
		}
	}

	/// <summary>The borders here, the override when a test set one: the one reader of the effective
	/// value.</summary>
	private bool BordersHere => _detailForTest?.Borders ?? ShowBorders;
	private bool CitiesHere => _detailForTest?.Cities ?? ShowCities;

	/// <summary>The ground's detail here, the override when a test set one (as the borders').</summary>
	private bool UrbanHere => _groundForTest?.Urban ?? ShowUrban;
	private bool RoadsHere => _groundForTest?.Roads ?? ShowRoads;

	/// <summary>The detail the next paint uses: the toggles, and — when cities are shown — the panels'
	/// rects the city layer must keep clear.</summary>
	private EarthDetail Detail() => new(BordersHere, CitiesHere,
		CitiesHere ? PanelRects() : new List<Rect>(), UrbanHere, RoadsHere);

	/// <summary>The panels' rects, for the city layer to keep clear: each panel's frame from its last
	/// drawing; panels not drawn yet are left out.</summary>
	private List<Rect> PanelRects()
	{
		// A panel that has not drawn yet has no Drawn rect and is left out, so labels may land
		// where it will appear.
		var rects = new List<Rect>(_pieces.Count);
		foreach(var piece in _pieces.Values)
		{
			if(piece.Drawn is { } drawn) rects.Add(drawn);
		}
		return rects;
	}

	/// <summary>The detail changed (Settings, or a test): the city layer's request is dropped, the
	/// layer is cleared when cities are off, and the shown screen is painted again.</summary>
	private void OnEarthDetail(object? sender, EventArgs e)
	{
		// A detail change can arrive off the UI thread, so it is posted to the dispatcher.
		if(!CheckAccess())
		{
			Dispatcher.BeginInvoke(() => OnEarthDetail(sender, e));
			return;
		}
		// The next paint re-derives the lit side even when nothing else changed.
		_sunMoved = true;
		// Dropping the last request makes the next CitiesFor lay out again, even for an unchanged
		// camera.
		_citiesWanted = null;
		// Off: clear the layer now rather than leave it showing until the next paint.
		if(!CitiesHere) _gpuCities.Set(Array.Empty<Earth.CityMark>());
		if(_shown is not null) Paint(PaintFor.Again);
	}
	#endregion

	#region Cities

	/// <summary>
	/// A change-gated start of the city layer's layout for the view the card drew, at the glass's
	/// size and DPI. When cities are off, the layer is cleared. The same camera, size, night and
	/// labels as the last request change nothing; otherwise the layout waits for a short quiet spell
	/// and then runs off the dispatcher.
	/// </summary>
	private void CitiesFor(EarthView view, bool night)
	{
		if(!CitiesHere)
		{
			if(_gpuCities.Count > 0) _gpuCities.Set(Array.Empty<Earth.CityMark>());
			_citiesWanted = null;
			return;
		}
		// The request is skipped only when night, size, DPI (within 1e-6) and camera all match,
		// and the labels are the same list or equal element by element.
		if(_citiesWanted is { } asked && asked.Night == night && asked.Size == RenderSize && Math.Abs(asked.Dpi - Dpi) < 1e-6 && BelveRo.App.Controls.Earth.SameCamera(asked.View, view))
		{
			if(ReferenceEquals(asked.View.Labels, view.Labels) || asked.View.Labels.SequenceEqual(view.Labels)) return;
		}
		_citiesWanted = (view, RenderSize, night, Dpi);
		_citiesChangedAt = Stopwatch.GetTimestamp();
		if(_citiesSoon is null)
		{
			// The timer ticks every 90 ms but lays out only after 180 ms with no new request.
			// Example: requests at 0, 50 and 120 ms are skipped at the 90, 180 and 270 ms ticks,
			// and laid out at the 360 ms tick.
			_citiesSoon = new DispatcherTimer(DispatcherPriority.Background, Dispatcher) { Interval = TimeSpan.FromMilliseconds(90) };
			_citiesSoon.Tick += (_, _) =>
			{
				if(Stopwatch.GetElapsedTime(_citiesChangedAt).TotalMilliseconds >= 180) LayOutCities();
			};
		}
		// The timer is started only when idle. A new request just moves _citiesChangedAt forward.
		if(!_citiesSoon.IsEnabled) _citiesSoon.Start();
	}

	private void LayOutCities()
	{
		// The stop comes before the checks, so the tick stops repeating even when nothing is laid
		// out.
		_citiesSoon?.Stop();
		// The request is kept when nothing is laid out here, so a later call can still use it.
		if(!CitiesHere || _citiesWanted is not { } wanted || !OnGpu) return;
		// The panel rects are copied on the dispatcher, so the background task reads only the
		// list, never WPF objects.
		var keepClear = PanelRects();
		// Each layout takes a new ticket. A result whose ticket was overtaken by a later layout is
		// thrown away.
		var ticket = ++_citiesTicket;
		var (view, size, night, dpi) = wanted;
		// The sun's point is passed only under the sun look; otherwise it is null.
		var sun = LookShown == SunLookName ? (GeoPoint?)BelveRo.App.Controls.Earth.Subsolar(AppClock.UtcNow) : null;
		Task.Run(() => BelveRo.App.Controls.Earth.CityMarks(view, size, keepClear, night, dpi, sun)).ContinueWith(made =>
		{
			// A failed layout is logged and leaves the layer's current marks in place.
			if(made.IsFaulted) { GpuLog.Warning(made.Exception?.InnerException, "The earth's cities couldn't be laid out"); return; }
			var marks = made.Result;
			Dispatcher.BeginInvoke(() =>
			{
				if(ticket != _citiesTicket || !OnGpu || !CitiesHere) return;
				_gpuCities.Set(marks);
				var shown = _gpu?.ShownView;
				// The marks are placed against the view the card shows now, which may have moved
				// since the layout began.
				if(shown is not null) _gpuCities.Place(shown, RenderSize);
			});
		}, TaskScheduler.Default);
	}
	#endregion

	/// <summary>How long the panels must rest before the cities are laid out again.</summary>
	internal TimeSpan PanelsRestFor { get; set; } = PanelsRestDefault;

	/// <summary>How often the panels' rest timer was started.</summary>
	internal int PanelsSoonStarts { get; private set; }

	/// <summary>How often the cities were laid out again after the panels came to rest.</summary>
	internal int PanelsRelaid { get; private set; }

	/// <summary>
	/// -1 marks that no placement has been seen yet.
	/// </summary>
	private long _panelsSeen = -1;

	/// <summary>Hashes the panels' placements; a change starts the wait for them to rest.</summary>
	private void PanelsPlaced()
	{
		if(!CitiesHere || _shown is null) return;
		// Positions and sizes are rounded first, so jitter below one unit counts as no move.
		// Example: X going from 100.2 to 100.4 hashes the same.
		long hash = 17;
		foreach(var piece in _pieces.Values)
			if(piece.Drawn is { } drawn) hash = hash * 31 + HashCode.Combine(Math.Round(drawn.X), Math.Round(drawn.Y), Math.Round(drawn.Width), Math.Round(drawn.Height));
		if(hash == _panelsSeen) return;
		_panelsSeen = hash;
		PanelsMoved();
	}

	/// <summary>The panels moved off the state the cities were laid against: the new layout waits for
	/// them to rest — a quiet spell from their last change, checked twice per spell.</summary>
	internal void PanelsMoved()
	{
		_panelsMovedAt = Stopwatch.GetTimestamp();
		if(_panelsSoon is null)
		{
			_panelsSoon = new DispatcherTimer(DispatcherPriority.Background, Dispatcher) { Interval = PanelsRestFor / 2 };
			_panelsSoon.Tick += (_, _) =>
			{
				// The tick ends nothing until a whole PanelsRestFor has passed since the last
				// move. Ticking at half that means the layout follows within 1.5 rests of the last
				// move.
				if(Stopwatch.GetElapsedTime(_panelsMovedAt) < PanelsRestFor) return;
				_panelsSoon.Stop();
				if(!CitiesHere || _shown is null) return;
				PanelsRelaid++;
				if(OnGpu)
				{
					// The panels rest: the cities are laid out again for the shown view.
					_citiesWanted = null;
					if(_gpu?.ShownView is { } shownView) CitiesFor(shownView, Looks(shownView).Night);
				}
				else Paint(PaintFor.Again);
			};
		}
		if(!_panelsSoon.IsEnabled)
		{
			// The interval is refreshed on every start, so a changed PanelsRestFor applies from
			// the next wait.
			_panelsSoon.Interval = PanelsRestFor / 2;
			PanelsSoonStarts++;
			_panelsSoon.Start();
		}
	}

	/// <summary>The card's city layer, for tests.</summary>
	internal BelveRo.App.Controls.Gpu.EarthCities GpuCities => _gpuCities;

	/// <summary>
	/// The sun's movement, by a dispatcher timer every five minutes, only while the screen shows:
	/// each tick redraws the lit side.
	/// </summary>
	private void SunStart()
	{
		// The timer is made on first use at Background priority. Starting it again while it runs
		// does nothing.
		if(_sun is null) { _sun = new DispatcherTimer(DispatcherPriority.Background, Dispatcher) { Interval = TimeSpan.FromMinutes(5) }; _sun.Tick += (_, _) => SunMoved(); }
		if(!_sun.IsEnabled) _sun.Start();
	}

	private void SunStop() => _sun?.Stop();

	private void SunMoved()
	{
		// The timer keeps ticking while nothing is shown or presence is Quiet; those ticks just do
		// nothing.
		if(_shown is null || AppPresence.Level == PresenceLevel.Quiet) return;
		// The card redraws its own frame; the painter paints again.
		if(OnGpu) { _sunMoved = true; GpuInvalidate(); return; }
		Paint(PaintFor.Again);
	}
#region Tilt and direction
	internal double Tilt => _tilt;

	/// <summary>The view's turn around its own middle, the predictor of
	/// <see cref="BelveRo.App.Controls.Gpu.GlobeSurface.ShownView"/>'s heading. 0 default.</summary>
	internal double Heading => _heading;

	/// <summary>The sideways tilt (the direction's bank), the predictor of
	/// <see cref="Gpu.GlobeSurface.ShownView"/>'s bank; 0 default.</summary>
	internal double Bank => _bank;

	private static double ReadTilt()
	{
		// The tilt is clamped to 0..1. Clamp passes NaN through, and Finite turns it into 0. A
		// failed load reads as 0.
		try { return Finite(Math.Clamp(PlayerSettings.Load().EarthTilt, 0, 1)); }
		catch { return 0; }
	}

	private void ReadOrientation()
	{
		try
		{
			var saved = PlayerSettings.Load();
			var heading = EarthView.Turned(Finite(saved.EarthHeading));
			// The bank is made finite first, then clamped to ±60 degrees. Example: a saved 90
			// reads as 60.
			var bank = Math.Clamp(Finite(saved.EarthBank), -60, 60);
			_heading = heading;
			_bank = bank;
		}
		catch { _heading = 0; _bank = 0; }
	}

	/// <summary>A saved value that isn't a finite number (a bad hand edit) reads as 0.</summary>
	private static double Finite(double x) => double.IsFinite(x) ? x : 0;
	protected override void OnMouseRightButtonDown(MouseButtonEventArgs e)
	{
		base.OnMouseRightButtonDown(e);
		// Presses through the ground were taken by the preview handler, which excludes the glass
		// itself, so each right-press arrives by only one route.
		if(!ReferenceEquals(e.OriginalSource, this) || _shown is null) return;
		RightPress(e);
		e.Handled = true;
	}

	/// <summary>The right-button gestures' one arrival (button-down and preview-down both): a
	/// double-click resets the orientation and saves it; any other press starts the tilt drag where the
	/// press is, with capture.</summary>
	private void RightPress(MouseButtonEventArgs e)
	{
		// A double-click resets heading, tilt and bank to 0 and saves the tilt. It starts no drag.
		if(e.ClickCount == 2) { Reorient(heading: 0, tilt: 0, bank: 0, savePerGlass: false); SaveTilt(); return; }
		StartTilt(e.GetPosition(this));
		CaptureMouse();
	}

	/// <summary>Button-up ends the tilt drag and its capture: the last delta is already applied.</summary>
	protected override void OnMouseRightButtonUp(MouseButtonEventArgs e)
	{
		base.OnMouseRightButtonUp(e);
		// A button-up with no tilt drag running is left unhandled.
		if(_tiltFrom is not { } at) return;
		EndTilt();
		ReleaseMouseCapture();
		e.Handled = true;
	}

	/// <summary>Lost capture ends the drag quietly.</summary>
	protected override void OnLostMouseCapture(MouseEventArgs e)
	{
		base.OnLostMouseCapture(e);
		// The Ctrl flag is cleared on any lost capture, including one from a left-button press.
		_ctrlPress = false;
		if(_tiltFrom is not null) EndTilt();
	}
	#endregion
}
