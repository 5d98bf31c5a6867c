/*
 * Builds pieces of the editor window's settings and publishing UI, and steers how the native
 * window moves. DisableMaximize installs BlockMaximize as a window-procedure hook. The hook
 * records a caption press, a system move command and the start and end of the modal move loop in
 * shared fields. While a title-bar drag is active and no DPI message has arrived, it shifts the
 * WM_MOVING rectangle to follow the live cursor, or sends a position-only WM_WINDOWPOSCHANGING
 * straight to the default procedure. The same hook swallows maximize commands and caption
 * double-clicks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace DesktopFir {
public sealed partial class EditorWindow : Window {
	static readonly Brush Paper = EditorTheme.Background;
	static readonly Brush Ink = EditorTheme.Foreground;
	static readonly Brush Muted = EditorTheme.Secondary;
	static readonly Brush Pine = EditorTheme.Accent;
	static readonly Brush Edge = EditorTheme.Border;
	static readonly Brush Selected = EditorTheme.Selection;
	static readonly Brush SelectedInk = EditorTheme.AccentText;
	static readonly Brush Card = EditorTheme.Surface;
	static readonly Brush Cabinet = EditorTheme.Background;
	static readonly ControlTemplate Face = EditorTheme.ButtonTemplate;
	static readonly string[] BaseIds = { "tinsel", "gifts", "knit", "snow", "none" };
	static readonly string[] LightIds = { "left", "above", "front", "right" };
	static readonly Brush RestartRed = new SolidColorBrush(Color.FromRgb(180, 37, 49));
	static readonly string[] WindowGarlandStyles = { "globes", "lights", "retro" };
	/// <summary>
	/// One-way converter for a library entry's source label. Imported entries read "From market",
	/// with the author appended after a dot when present. Other entries read as the user's own tree
	/// when PublicationId is null, otherwise as the user's publication. Any non-entry value gives
	/// an empty string.
	/// </summary>
	sealed class LibrarySourceLabel : IValueConverter {
		public object Convert(object value, Type target, object parameter,
			CultureInfo culture) {
			var entry = value as TreeLibrary.Entry;
			if (entry == null) return string.Empty;
			if (entry.IsImported) {
				var source = AppLanguage.IsEnglish
					? "From market" : "С рынка";
				return string.IsNullOrWhiteSpace(entry.Author)
					? source : source + " · " + entry.Author;
			}
			return entry.PublicationId == null
				? AppLanguage.T("Моя ёлка")
				: AppLanguage.IsEnglish ? "My publication" : "Моя публикация";
		}

		public object ConvertBack(object value, Type target, object parameter,
			CultureInfo culture) {
			return Binding.DoNothing;
		}
	}
	/// <summary>
	/// Count is nullable, so an unknown like count stays distinct from zero.
	/// </summary>
	sealed class LikeSnapshot {
		internal int? Count;
		internal DateTime RetryAfter;
		internal bool Stale;
	}
	/// <summary>
	/// The first card holds the on/off toggles, style, mode and brightness. The collapsible section
	/// holds colour and spacing. Every control's change event goes to SnowSettingsEdited, so each
	/// edit takes the same save path.
	/// </summary>
	FrameworkElement BuildWindowGarlandSettings() {
		var panel = new StackPanel { Margin = new Thickness(20) };
		panel.Children.Add(new TextBlock {
			Text = AppLanguage.T("Гирлянды на окнах"), FontSize = 23,
			FontWeight = FontWeights.SemiBold,
			Margin = new Thickness(0, 0, 0, 8)
		});
		var enable = new StackPanel();
		windowGarlandsInFullscreen.Margin = new Thickness(0, 9, 0, 10);
		enable.Children.Add(windowGarlands);
		enable.Children.Add(windowGarlandsInFullscreen);
		enable.Children.Add(SnowRow(AppLanguage.T("Вид гирлянды"),
			windowGarlandStyle));
		enable.Children.Add(SnowRow(AppLanguage.T("Режим"), windowGarlandMode));
		var style = new StackPanel();
		style.Children.Add(SnowRow(AppLanguage.T("Цвет"), windowGarlandColor));
		enable.Children.Add(SnowRow(AppLanguage.T("Яркость"),
			windowGarlandBrightness));
		style.Children.Add(SnowRow(AppLanguage.T("Расстояние ламп"),
			windowGarlandSpacing));
		panel.Children.Add(SettingCard(enable));
		panel.Children.Add(OpenSettingSection(
			AppLanguage.T("Оформление гирлянд"), style));
		windowGarlands.Click += (_, __) => SnowSettingsEdited();
		windowGarlandsInFullscreen.Click += (_, __) => SnowSettingsEdited();
		windowGarlandStyle.SelectionChanged += (_, __) =>
			SnowSettingsEdited();
		windowGarlandMode.SelectionChanged += (_, __) => SnowSettingsEdited();
		windowGarlandColor.SelectionChanged += (_, __) =>
			SnowSettingsEdited();
		windowGarlandBrightness.ValueChanged += (_, __) => SnowSettingsEdited();
		windowGarlandSpacing.ValueChanged += (_, __) => SnowSettingsEdited();
		return panel;
	}
	/// <summary>
	/// Maximizing is blocked in three layers: the maximize box is removed from the style, the hook
	/// swallows maximize requests, and StateChanged reverts any maximized state that still gets
	/// through.
	/// </summary>
	void DisableMaximize() {
		SourceInitialized += delegate {
			var hwnd = new System.Windows.Interop.WindowInteropHelper(this)
				.Handle;
			// Index -16 is GWL_STYLE; clearing 0x00010000 (WS_MAXIMIZEBOX) removes the maximize
			// button.
			var style = GetWindowLong(hwnd, -16);
			SetWindowLong(hwnd, -16, style & ~0x00010000);
			// NOZORDER|NOSIZE|NOMOVE|FRAMECHANGED makes Windows re-read the changed style without
			// moving or resizing the window.
			SetWindowPos(hwnd, IntPtr.Zero, 0, 0, 0, 0, 0x0004 | 0x0001 | 0x0002
				| 0x0020);
			System.Windows.Interop.HwndSource.FromHwnd(hwnd)
				.AddHook(BlockMaximize);
		};
		StateChanged += delegate {
			if (WindowState == WindowState.Maximized)
				WindowState = WindowState.Normal;
		};
	}
	IntPtr BlockMaximize(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam,
		ref bool handled) {
		// WM_NCLBUTTONDOWN on the caption
		if (message == 0x00A1) {
			// Hit-test 2 is HTCAPTION. The window rectangle at press time becomes the reference
			// that later WM_MOVING checks compare against.
			captionPressed = wParam.ToInt64() == 2L
				&& GetEditorRect(hwnd, out captionStart);
			if (captionPressed) {
				var grab = DecodeScreenPoint(lParam.ToInt64());
				captionGrab = new Desktop.PixelPoint {
					X = grab.X - captionStart.Left, Y = grab.Y - captionStart.Top };
				// A press point that falls outside the recorded rectangle cannot be a grab of this
				// window, so it is dropped.
				if (captionGrab.X < 0 || captionGrab.Y < 0
					|| grab.X >= captionStart.Right || grab.Y >= captionStart.Bottom)
					captionPressed = false;
			}
		}
		// WM_SYSCOMMAND
		if (message == 0x0112) {
			// The low four bits of a system command are masked off; 0xF010 is SC_MOVE.
			nativeMoveIntent = (wParam.ToInt64() & 0xFFF0L) == 0xF010L;
			// Clearing captionStart for keyboard or non-caption moves makes the Right > Left test
			// on WM_MOVING fail, so those moves keep the full system path.
			if (!nativeMoveIntent || !captionPressed)
				captionStart = default(EditorRect);
			if (!nativeMoveIntent) nativeMoveActive = false;
			captionPressed = false;
		}
		// WM_NCLBUTTONUP, WM_LBUTTONUP, WM_CANCELMODE
		if (message == 0x00A2 || message == 0x0202 || message == 0x001F)
			captionPressed = false;
		// WM_ENTERSIZEMOVE starts the fast path only if SC_MOVE preceded it, so a resize loop
		// stays excluded.
		if (message == 0x0231) {
			nativeMoveActive = nativeMoveIntent;
			nativeMoveDpiChanged = false;
			BeginEditorMoveTrace();
		} else if (message == 0x0232) {
			EndEditorMoveTrace();
			nativeMoveIntent = nativeMoveActive = false;
			nativeMoveDpiChanged = false;
		} else if (message == 0x02E0 || message == 0x02E2 || message == 0x02E3) {
			nativeMoveDpiChanged = true;
		}
		// WM_MOVING
		if (message == 0x0216 && nativeMoveActive && !nativeMoveDpiChanged
			&& captionStart.Right > captionStart.Left && lParam != IntPtr.Zero) {
			// GetMessagePos gives the cursor position when the message was queued; the live
			// position may already be further along.
			var packet = DecodeScreenPoint(GetMessagePos());
			Desktop.PixelPoint live;
			if (Desktop.GetCursorPos(out live)
				&& FollowCaptionPointer(lParam, packet, live)) {
				handled = true;
				return new IntPtr(1);
			}
		}
		// WM_WINDOWPOSCHANGING
		if (message == 0x0046 && nativeMoveActive && !nativeMoveDpiChanged
			&& !AllowsTransparency && WindowState == WindowState.Normal
			&& SizeToContent == SizeToContent.Manual && lParam != IntPtr.Zero) {
			var position = (EditorWindowPosition)Marshal.PtrToStructure(lParam,
				typeof(EditorWindowPosition));
			// Passing the message straight to the default procedure is allowed only for a pure
			// move with an unchanged size at the current DPI.
			var fast = IsPositionOnlyEditorMove(position.Flags)
				&& EditorSizeIsUnchanged(hwnd, position)
				&& EditorDpiIsCurrent(hwnd);
			NoteEditorMoveTrace(position.Flags, fast);
			if (fast) {
				handled = true;
				return EditorDefWindowProc(hwnd, message, wParam, lParam);
			}
		}
		// SC_MAXIMIZE and a double-click on the caption (WM_NCLBUTTONDBLCLK with HTCAPTION) are
		// swallowed.
		if (message == 0x0112 && (wParam.ToInt64() & 0xFFF0L) == 0xF030L
			|| message == 0x00A3 && wParam.ToInt64() == 2L) {
			handled = true;
			return IntPtr.Zero;
		}
		return IntPtr.Zero;
	}
	/// <summary>
	/// Mask 0xEA covers NOMOVE, NOREDRAW, FRAMECHANGED, SHOWWINDOW and HIDEWINDOW. For example,
	/// flags 0x0014 (NOZORDER|NOACTIVATE) give 0x14 &amp; 0xEA = 0, so the move counts as
	/// position-only.
	/// </summary>
	internal static bool IsPositionOnlyEditorMove(uint flags) {
		const uint nonPositionFlags = 0x0002u | 0x0008u | 0x0020u | 0x0040u
			| 0x0080u;
		return (flags & nonPositionFlags) == 0;
	}
	bool EditorSizeIsUnchanged(IntPtr hwnd, EditorWindowPosition position) {
		// With SWP_NOSIZE set, Windows ignores the width and height fields, so the size is treated
		// as unchanged.
		if ((position.Flags & 0x0001u) != 0) return true;
		EditorRect current;
		return GetEditorRect(hwnd, out current)
			&& position.Width == current.Right - current.Left
			&& position.Height == current.Bottom - current.Top;
	}
	/// <summary>
	/// For example, packed 0xFFF60064 decodes to X = 100 and Y = -10; the sign matters on monitors
	/// left of or above the primary one.
	/// </summary>
	static Desktop.PixelPoint DecodeScreenPoint(long packed) {
		// The two coordinates are signed 16-bit values.
		return new Desktop.PixelPoint {
			X = (int)(short)(packed & 0xffffL),
			Y = (int)(short)((packed >> 16) & 0xffffL)
		};
	}
	/// <summary>
	/// Shifts the proposed rectangle by the lag between the queued and live cursor positions. For
	/// example, with a grab of (40,10), packet (540,310) and rect left/top (500,300), the check
	/// gives 500+40-540 = 0. A live point of (546,313) then moves the rectangle by (6,3) to
	/// (506,303).
	/// </summary>
	bool FollowCaptionPointer(IntPtr rect, Desktop.PixelPoint packet,
		Desktop.PixelPoint live) {
		var dx = live.X - packet.X;
		var dy = live.Y - packet.Y;
		if (dx == 0 && dy == 0) return false;
		var current = (EditorRect)Marshal.PtrToStructure(rect,
			typeof(EditorRect));
		var width = captionStart.Right - captionStart.Left;
		var height = captionStart.Bottom - captionStart.Top;
		// Only the title-bar grab itself may follow without a size request.
		// Keyboard and hit-tested moves, including their DPI negotiation,
		// must keep the complete system path.
		if (current.Right - current.Left != width ||
			current.Bottom - current.Top != height ||
			Math.Abs(current.Left + captionGrab.X - packet.X) > 1 ||
			Math.Abs(current.Top + captionGrab.Y - packet.Y) > 1 ||
			MonitorFromPoint(packet, 0) != MonitorFromPoint(live, 0))
			return false;
		current.Left += dx; current.Right += dx;
		current.Top += dy; current.Bottom += dy;
		Marshal.StructureToPtr(current, rect, false);
		return true;
	}
	/// <summary>
	/// Compares the OS DPI for the window with WPF's device transform. For example, a scale of 1.5
	/// gives round(1.5×96) = 144, which must equal the reported DPI on both axes. A missing
	/// composition target or a zero DPI returns false.
	/// </summary>
	bool EditorDpiIsCurrent(IntPtr hwnd) {
		var source = System.Windows.Interop.HwndSource.FromHwnd(hwnd);
		if (source == null || source.CompositionTarget == null) return false;
		uint system;
		// Windows 7 lacks this additive user32 export; its logical DIP
		// geometry has no per-monitor scale to lose in message 70.
		try { system = GetEditorWindowDpi(hwnd); }
		catch (EntryPointNotFoundException) { return false; }
		var scale = source.CompositionTarget.TransformToDevice;
		return system != 0
			&& (int)Math.Round(scale.M11 * 96.0) == (int)system
			&& (int)Math.Round(scale.M22 * 96.0) == (int)system;
	}

	void BeginEditorMoveTrace() { }
	void NoteEditorMoveTrace(uint flags, bool fast) { }
	void EndEditorMoveTrace() { }

	internal event Action ShareCardRequested {
		add { shareCardRequested += value; }
		remove { shareCardRequested -= value; }
	}
	/// <summary>
	/// The button only raises ShareCardRequested; producing the card is left to subscribers.
	/// </summary>
	void AddShareCardButton(Panel actions) {
		var button = MakeButton(
			AppLanguage.IsEnglish ? "Share" : "Поделиться",
			AppLanguage.IsEnglish ? "Create a JPEG postcard from your tree"
				: "Создать JPEG-карточку с вашей ёлкой");
		button.Margin = new Thickness(8, 0, 0, 0);
		button.Click += delegate {
			if (shareCardRequested != null) shareCardRequested();
		};
		actions.Children.Add(button);
	}
	/// <summary>
	/// For example, SelectedIndex 2 maps to Ids[1], while 0 or -1 (nothing selected) gives an empty
	/// string.
	/// </summary>
	string ChosenTreeColor {
		// The first row entry is the translated default, not a preset.
		get { return publishTreeColor.SelectedIndex <= 0 ? ""
			: SceneTreeColor.Ids[publishTreeColor.SelectedIndex - 1]; }
	}
	/// <summary>
	/// Toggle buttons mirror the combo box one-to-one by index. Button 0 reuses the combo's first
	/// item text and has no swatch, so colors[0] is never drawn.
	/// </summary>
	static FrameworkElement TreeColorChoices(ComboBox combo) {
		var panel = new WrapPanel();
		var buttons = new ToggleButton[6];
		Color[] colors = {
			Colors.Transparent, Color.FromRgb(244, 248, 252),
			Color.FromRgb(48, 112, 55), Color.FromRgb(55, 179, 171),
			Color.FromRgb(0, 168, 255), Color.FromRgb(201, 185, 67)
		};
		// Checks exactly the button whose index matches the combo's selection, so the row stays a
		// single choice after either control changes.
		Action sync = delegate {
			for (int choice = 0; choice < buttons.Length; choice++)
				buttons[choice].IsChecked = combo.SelectedIndex == choice;
		};
		for (int i = 0; i < buttons.Length; i++) {
			// A per-iteration copy, so each click handler captures its own index rather than the
			// loop's final value.
			var index = i;
			var text = i == 0 ? Convert.ToString(combo.Items[0])
				: SceneTreeColor.Label(SceneTreeColor.Ids[i - 1]);
			var content = new StackPanel { Orientation = Orientation.Horizontal };
			if (i > 0) content.Children.Add(new Border {
				Width = 13, Height = 13, CornerRadius = new CornerRadius(7),
				Background = new SolidColorBrush(colors[i]), BorderBrush = Edge,
				BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 5, 0),
				VerticalAlignment = VerticalAlignment.Center });
			content.Children.Add(new TextBlock { Text = text });
			var button = new ToggleButton {
				Content = content, Template = EditorTheme.ToggleTemplate,
				Background = Card, Foreground = Ink, BorderBrush = Edge,
				BorderThickness = new Thickness(1),
				Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 0, 5, 5),
				MinHeight = 32, ToolTip = text
			};
			AutomationProperties.SetName(button, text);
			buttons[i] = button;
			panel.Children.Add(button);
			button.Click += delegate { combo.SelectedIndex = index; sync(); };
		}
		combo.SelectionChanged += delegate { sync(); };
		sync();
		return panel;
	}
	static void OpenAddress(string address) {
		// UseShellExecute hands the address to the shell, which opens it with the registered
		// handler.
		Process.Start(new ProcessStartInfo(address) {
			UseShellExecute = true });
	}
	/// <summary>
	/// An entry counts as publishable only if it has XML data with a "fir" element and passes
	/// CanPublishSavedTree.
	/// </summary>
	static bool IsPublishableEntry(TreeLibrary.Entry x) {
		return x != null && x.Data != null
			&& x.Data.Element("fir") != null
			&& CanPublishSavedTree(x);
	}
	static string LibraryEntryId(TreeLibrary.Entry x) { return x.Id; }
	static string SavedEntryId(TreeLibrary.Entry x) { return x.Id; }

}
}
