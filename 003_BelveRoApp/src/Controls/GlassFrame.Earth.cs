/*
 * Manages the graphics card that draws the globe, and decides which mouse presses and wheels on
 * the overlay reach the globe. A failure, a held image, a move to another adapter, a player toggle
 * or the window closing all go through GpuRelease. It takes the card off the panel and clears
 * every drawn field. Failures and holds are counted: the card either gets a later try through one
 * shared retry timer, or is turned off for the session. Only OnUseGpuChanged switching the card
 * back on clears those counts. The preview mouse handlers use IsGround to tell bare, marked
 * overlay from controls that keep their own input.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using System.Windows.Threading;
using BelveRo.App.Controls.Gpu;

namespace BelveRo.App.Controls;

public sealed partial class GlassFrame
{
	#region Held images

	/// <summary>
	/// WPF held the card's images too long, or a repaint of them failed. The card is let go, but its
	/// devices are kept for the card's return. The hold is counted: while the count allows it, the card
	/// gets another try after a wait; past that, the painter draws the globe for the rest of the session.
	/// Either way the shown screen is drawn again.
	/// </summary>
	private void GpuHeld(GlobeSurface? gpu, string what)
	{
		// The current uptime goes in as a TimeSpan. A non-null result is the wait before the
		// card's next try. Null means the count has passed what it allows.
		var slow = _holds.Counted(TimeSpan.FromMilliseconds(Environment.TickCount64));
		_gpuLastFailure = "held: " + what;
		// The devices are kept on both branches here. When the card goes off for good,
		// GpuOffForGood lets them go after all.
		if(gpu is not null) GpuRelease("WPF held its images", true);
		if(slow is { } wait)
		{
			GpuLog.Warning(
				"WPF held the globe's images over {Seconds:0} s ({What}); the painter draws it for now, " +
					"the card again in {Wait} s",
				GlobeHolds.TooLong.TotalSeconds, what, wait.TotalSeconds);
			// The devices were kept above, so the card's next try starts on them.
			GpuRetryLater(wait);
		}
		else
		{
			GpuLog.Warning(
				"WPF held the globe's images over {Seconds:0} s ({What}), {Count} times in an hour; the " +
					"painter draws it for the rest of the session",
				GlobeHolds.TooLong.TotalSeconds, what, _holds.Count);
			GpuOffForGood($"WPF held the card's images {_holds.Count} times in an hour");
		}
		// The shown screen is drawn again, now by the painter.
		if(_shown is not null) Paint(PaintFor.Again);
	}

	#endregion

	/// <summary>
	/// The window closed: the pending timers stop, the card is let go along with its devices, and the
	/// device window is disposed.
	/// </summary>
	private void GpuUnloaded()
	{
		// The timers stop before the card goes, so none fires a repaint after the window has
		// closed.
		_gpuRetry?.Stop();
		_linesRetry?.Stop();
		_quietRelease?.Stop();
		_dataRelease?.Stop();
		// The window closed: nothing left to draw on, so nothing to keep for it.
		GpuRelease("the window closed");
		_making = null;
		// GpuRelease above ran without keepDevices and has already let the devices go. Only then
		// is the device window disposed.
		_deviceWindow?.Dispose();
		_deviceWindow = null;
	}

	/// <summary>
	/// _gpuOff stays set until the player switches the card back on in OnUseGpuChanged. No retry
	/// will come, so the devices and GlobeData are let go now.
	/// </summary>
	private void GpuOffForGood(string why)
	{
		var reason = why;
		_gpuOff = true;
		_gpuOffWhy = reason;
		GpuLetDevicesGo();
		GlobeData.Release();
	}

	private void GpuRetryLater(TimeSpan? after = null)
	{
		// One timer is made on first use and reused. Its tick stops it, so each Start gives
		// exactly one repaint, and only when a screen is shown.
		_gpuRetry ??= new DispatcherTimer(TimeSpan.FromSeconds(10), DispatcherPriority.Background, (_, _) =>
		{
			_gpuRetry.Stop();
			if(_shown is not null) Paint(PaintFor.Again);
		}, Dispatcher);
		// The restart replaces any pending wait. A second call never queues a second retry; it
		// moves the one retry to the new interval. Example: a 10 s retry followed by a 30 s hold
		// wait fires once, 30 s after the later call.
		_gpuRetry.Stop();
		_gpuRetry.Interval = after ?? TimeSpan.FromSeconds(10);
		_gpuRetry.Start();
	}

	private void LogPath(string path, string why)
	{
		var s = path + ": " + why;
		// The path and reason are compared as one string, so repeated paints on the same path log
		// once; only a change is logged again.
		if(s == _pathLogged) return;
		_pathLogged = s;
		GpuLog.Information("The globe is drawn by {Path} ({Why})", path, why);
	}

	/// <summary>
	/// The player switched the card on or off (<see cref="PlayerSettings.EarthGpu"/>): off, the card is
	/// let go and the painter draws this screen; on, the card gets its try again — the failure count,
	/// the slowness judgement, the holds and any pending retry are forgotten. Either way this screen is
	/// drawn again.
	/// </summary>
	private void OnUseGpuChanged(object? sender, EventArgs e)
	{
		// The settings event may be raised off the UI thread, so the call is posted to the
		// dispatcher and repeated there.
		if(!CheckAccess())
		{
			Dispatcher.BeginInvoke(() => OnUseGpuChanged(sender, e));
			return;
		}
		if(!UseGpu)
		{
			GpuRelease("the player chose the painter");
			LogPath("the painter", "the player chose it in Settings");
		}
		else
		{
			// The player wants the card again: its earlier trouble is forgotten.
			_gpuOff = false;
			// Without these resets, a card that had failed three times would go off for good again
			// on its next failure.
			_gpuFailures = 0;
			_gpuSlowJudged = 0;
			_holds.Clear();
			_gpuRetry?.Stop();
		}
		if(_shown is not null) Paint(PaintFor.Again);
	}

	/// <summary>
	/// The painter drew this screen because the player chose it in Settings (<see cref="PlayerSettings.EarthGpu"/>):
	/// logged once per change of path.
	/// </summary>
	private bool LoggedPainter()
	{
		LogPath("the painter", "the player chose it in Settings");
		return false;
	}

	/// <summary>The window may have moved to another adapter. Checked at most once per interval, so a
	/// drag is a few checks, not dozens.</summary>
	private void OnWindowMoved(object? sender, EventArgs e)
	{
		// A check runs only while a card exists, and at most once per BakeScale since the last
		// one.
		if(_gpu is null || Since(_movedChecked) < BakeScale) return;
		_movedChecked = Stopwatch.GetTimestamp();
		GpuCheckAdapter();
	}

	/// <summary>
	/// Makes the card again if the window moved to another adapter: images made on the old adapter
	/// aren't valid on the new one. A failure of the check is the card's failure.
	/// </summary>
	internal void GpuCheckAdapter()
	{
		try
		{
			if(_gpu is not null && _gpu.Moved(this))
			{
				GpuLog.Information("The globe's window moved to another adapter; its card is made again there");
				GpuRelease("the window moved to another adapter");
				Paint(PaintFor.Again);
			}
		}
		catch(Exception ex)
		{
			// An exception from the check counts toward the three failures like any other card
			// trouble.
			GpuFailed(ex, "checked");
		}
	}

	/// <summary>
	/// Lets the card go: its ticks stop, its framework images, marks and city layer leave the panel,
	/// the pieces lose their sources, and the card is disposed. With <paramref name="keepDevices"/> the
	/// devices stay for the card's return; otherwise they are let go too. Both panes lose their frames
	/// and are shown again, and the baked frame is dropped.
	/// </summary>
	private void GpuRelease(string why, bool keepDevices = false)
	{
		using var span = StallWatch.Time("letting the card go");
		StopGpuTicks();
		// This comes before the null check. Devices kept by an earlier GpuRelease(…, true) are
		// still let go when no card is left, for example on unload after a hold.
		if(!keepDevices) GpuLetDevicesGo();
		if(_gpu is null) return;
		GpuLog.Information(
			"The globe's graphics card was let go ({Why}{Kept})", why, keepDevices ? "; its devices kept" : "");
		// The card's framework images leave the panel: a shown D3DImage in a hidden panel keeps
		// asking for repaints.
		foreach(var image in _gpuImages)
		{
			_earthHost.Children.Remove(image);
			image.Source = null;
		}
		_earthHost.Children.Remove(_gpuMarks);
		_earthHost.Children.Remove(_gpuCities);
		// Every piece loses the card's image as its source, so no pane still points at a disposed
		// card.
		foreach(var piece in _pieces.Values) piece.Source(null);
		// A failing dispose is only logged, so the fields below are always cleared and the next
		// paint starts with no card.
		try
		{
			_gpu.Dispose(keepDevices);
		}
		catch(Exception ex)
		{
			GpuLog.Warning(ex, "Letting the globe's graphics card go failed");
		}
		// Drawn view, segments and the hold notices are cleared, so a new card draws everything
		// from scratch.
		_gpu = null;
		_drawn = null;
		_segmentsFor = null;
		_linesChanged = false;
		_holdSaid = _holdBehindSaid = false;
		var (front, back) = (_front, _back);
		_frame = null;
		front.Frame = back.Frame = null;
		(_front.Visibility, _back.Visibility) = (Visibility.Visible, Visibility.Visible);
		// The frame the card may have drawn is no longer the one on screen.
		_baked = null;
	}

	/// <summary>
	/// The card's trouble, whatever it is: the card is let go with its devices, the painter draws this
	/// screen, and the card gets another try later — after three failures it stays off for good.
	/// </summary>
	private void GpuFailed(Exception ex, string doing)
	{
		GpuLog.Warning(ex, "The globe's graphics card failed while {Doing}; the painter draws it", doing);
		// Recorded before the release.
		_gpuLastFailure = $"{doing}: {ex.GetType().Name}: {ex.Message}";
		GpuRelease("it failed");
		// Example: the first and second failures each schedule a retry after the default 10 s. The
		// third makes the count 3 and turns the card off.
		if(++_gpuFailures >= 3) GpuOffForGood("the card failed three times");
		else GpuRetryLater();
		// The shown screen is drawn again, now by the painter.
		if(_shown is not null) Paint(PaintFor.Again);
	}

	#region Reaching through

	/// <summary>Is a press or a wheel on this the glass's? The visual ancestors between it and the glass
	/// decide: any button, text box, list, slider, scroll bar, text, image, shape, link, label, tool tip
	/// or popup takes its own part; so does a framed glass border, an element with input bindings, a
	/// cursor, a tool tip or a context menu. Every other element on the way must be marked as ground
	/// (<c>Glass.Ground</c>), fully opaque, and bare where it has a background; a content element other
	/// than a Run keeps the press too.</summary>
	internal bool IsGround(object? source)
	{
		// A press straight on the glass counts as ground while a screen is shown. A null source,
		// or no screen shown, is never ground.
		if(_shown is null || source is null || ReferenceEquals(source, this)) return source is not null && _shown is not null;
		var element = source as DependencyObject;
		while(element is not null && !ReferenceEquals(element, this))
		{
			// Interactive or content-showing elements keep the press as soon as one appears on the
			// way up.
			if(element is ButtonBase or TextBoxBase or PasswordBox or Selector or ListBoxItem
				or System.Windows.Controls.Primitives.ScrollBar or System.Windows.Controls.Primitives.Thumb
				or System.Windows.Controls.Primitives.RangeBase or MenuItem or TreeViewItem
				or TextBlock or Image or Shape or System.Windows.Documents.Hyperlink or System.Windows.Controls.Label or System.Windows.Controls.ToolTip
				or System.Windows.Controls.Primitives.Popup) return false;
			if(element is UIElement typed)
			{
				if(element is Border framed && Glass.GetKind(framed) != GlassKind.None) return false;
				if(typed.InputBindings.Count > 0) return false;
				if(element is FrameworkElement placement && (placement.Cursor is not null || placement.ToolTip is not null || placement.ContextMenu is not null)) return false;
				// Every element on the way must be marked ground and fully opaque. Even 0.99
				// opacity keeps the press.
				if(!Glass.GetGround(typed) || typed.Opacity < 1) return false;
				switch(element)
				{
					case Border border when !Bare(border.Background): return false;
					case Border: break;
					case Panel panel when !Bare(panel.Background): return false;
					case Panel: break;
					// A control passes only as a ScrollViewer or ContentControl with a bare
					// background. Any other control keeps the press.
					case Control control when !Bare(control.Background) || (control is not ScrollViewer && control is not ContentControl): return false;
					case Control: break;
					// Other framework elements pass only as decorators, content presenters or
					// items presenters.
					case FrameworkElement when element is not Decorator && element is not ContentPresenter && element is not ItemsPresenter: return false;
				}
			}
			else if(element is FrameworkContentElement && element is not Run) return false;
			// Content elements are not Visuals, so the walk uses their logical parent instead.
			element = element is Visual or Visual3D ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element);
		}
		// True only if the walk reached this glass. An element outside the glass's tree ends at
		// null and keeps the press.
		return element is not null;
	}

	/// <summary>Bare: no brush, a transparent solid colour, or a brush at zero opacity.</summary>
	private static bool Bare(Brush? brush) => brush is null or SolidColorBrush { Color.A: 0 } || brush.Opacity == 0;

	/// <summary>
	/// Walks up to the glass. It is true when any scroll viewer on the way has scrollable room in
	/// either direction, so the wheel scrolls the pane rather than zooming.
	/// </summary>
	private bool CouldScroll(object? source, int delta)
	{
		for(var o = source as DependencyObject; o is not null && !ReferenceEquals(o, this); o = o is Visual or Visual3D ? VisualTreeHelper.GetParent(o) : LogicalTreeHelper.GetParent(o))
			if(o is ScrollViewer scroller && (scroller.ScrollableHeight > 0 || scroller.ScrollableWidth > 0)) return true;
		return false;
	}

	/// <summary>A press on the glass's ground reaches through to the globe: the press starts there
	/// (with Ctrl noted) and the mouse is captured.</summary>
	protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
	{
		base.OnPreviewMouseLeftButtonDown(e);
		// A press whose source is the glass itself is left to the glass's non-preview handlers, so
		// each press is taken once.
		if(e.Handled || ReferenceEquals(e.OriginalSource, this) || !IsGround(e.OriginalSource)) return;
		Press(e.GetPosition(this), (Keyboard.Modifiers & ModifierKeys.Control) != 0);
		// The capture keeps the drag reaching the globe when the mouse leaves the pane it started
		// on.
		CaptureMouse();
		// Marking it handled keeps the overlay element under the mouse from also acting on the
		// press.
		e.Handled = true;
	}

	/// <summary>A right-press on the glass's ground: the globe's tilt gesture, by the same ground rules
	/// as the left button.</summary>
	protected override void OnPreviewMouseRightButtonDown(MouseButtonEventArgs e)
	{
		base.OnPreviewMouseRightButtonDown(e);
		if(e.Handled || ReferenceEquals(e.OriginalSource, this) || !IsGround(e.OriginalSource)) return;
		RightPress(e);
		e.Handled = true;
	}

	/// <summary>A wheel on the glass's ground: scrolls the pane instead when a scroll viewer under it can
	/// scroll; otherwise zooms.</summary>
	protected override void OnPreviewMouseWheel(MouseWheelEventArgs e)
	{
		base.OnPreviewMouseWheel(e);
		if(e.Handled || ReferenceEquals(e.OriginalSource, this) || !IsGround(e.OriginalSource) || CouldScroll(e.OriginalSource, e.Delta)) return;
		Zoom(e.Delta);
		e.Handled = true;
	}
	#endregion
}
