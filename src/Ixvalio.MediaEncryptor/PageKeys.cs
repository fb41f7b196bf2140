/*
 * Binds keyboard shortcuts to MAUI pages on Windows by adding WinUI keyboard accelerators to the
 * page's platform view, and captures single key presses for rebinding. OnKey, OnEscape and
 * OnSelectAll all go through OnKeys, which re-attaches accelerators on every Loaded and Appearing
 * and removes them on Unloaded, so bindings are re-read each time. CaptureKeys hooks
 * PreviewKeyDown until its handle is disposed.
 */
namespace Ixvalio.MediaEncryptor;

public static class PageKeys
{
	const string Command = "Command+";

	public static void OnKey(this Page page, KeyAction shortcut, Action action) =>
		OnKeys(page, () => KeyBindings.Get(shortcut), action);

	// Cancel/close: always Escape.
	public static void OnEscape(this Page page, Action action) =>
		OnKeys(page, () => ["Escape"], action);

	// Select all: always Command-A.
	public static void OnSelectAll(this Page page, Action action) =>
		OnKeys(page, () => ["Command+A"], action);

	// Accelerators stand down while a text field is focused; Escape is the
	// exception, because cancel must always work.
	static void OnKeys(this Page page, Func<IReadOnlyList<string>> keys, Action action)
	{
		// Records only the accelerators this call added, so Remove detaches those and leaves any
		// others on the target.
		var added = new List<(Microsoft.UI.Xaml.UIElement Target, Microsoft.UI.Xaml.Input.KeyboardAccelerator Key)>();

		void Remove()
		{
			foreach (var (target, key) in added)
				target.KeyboardAccelerators.Remove(key);
			added.Clear();
		}

		void Attach()
		{
			// Clearing first stops repeated Loaded/Appearing events from stacking duplicate
			// accelerators.
			Remove();

			if ((page.Handler?.PlatformView as Microsoft.UI.Xaml.UIElement) is { } target)
			{
				target.KeyboardAcceleratorPlacementMode =
					Microsoft.UI.Xaml.Input.KeyboardAcceleratorPlacementMode.Hidden;

				foreach (var shortcut in keys())
				{
					// For example, "Command+A" yields key A with Control and "Shift+" yields
					// Shift; only one prefix is recognized, and Enum.Parse throws on a name that
					// is not a VirtualKey.
					var shift = shortcut.StartsWith(KeyBindings.Shift, StringComparison.Ordinal);
					var command = shortcut.StartsWith(Command, StringComparison.Ordinal);
					var key = new Microsoft.UI.Xaml.Input.KeyboardAccelerator
					{
						Key = Enum.Parse<Windows.System.VirtualKey>
							(shift ? shortcut[KeyBindings.Shift.Length..] : command ? shortcut[Command.Length..] : shortcut),
						Modifiers = shift ? Windows.System.VirtualKeyModifiers.Shift :
							command ? Windows.System.VirtualKeyModifiers.Control :
							Windows.System.VirtualKeyModifiers.None
					};

					key.Invoked += (_, e) =>
					{
						if (shortcut is not "Escape" && TextFocused())
							return;
						// Marking the event handled keeps the key from also reaching the focused
						// control.
						e.Handled = true;
						action();
					};

					target.KeyboardAccelerators.Add(key);
					added.Add((target, key));
				}
			}
		}

		page.Loaded += (_, _) => Attach();
		page.Appearing += (_, _) => Attach();
		page.Unloaded += (_, _) => Remove();
	}

	// Reads single bindable key combinations from the page's platform view,
	// independent of the focused element, until the returned object is disposed.
	public static IDisposable CaptureKeys(this Page page, Action<string> captured)
	{
		// With no platform view there is nothing to hook, so a do-nothing handle is returned.
		if ((page.Handler?.PlatformView as Microsoft.UI.Xaml.UIElement) is not { } element)
			return new Stop(() => { });

		Microsoft.UI.Xaml.Input.KeyEventHandler handler = (_, e) =>
		{
			var key = e.Key.ToString();
			// With Shift held, a key is swallowed and reported only if its Shift form is bindable.
			if (KeyBindings.Keys.Contains(key) &&
				Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Shift)
					.HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down))
			{
				e.Handled = true;
				if (KeyBindings.Keys.Contains(KeyBindings.Shift + key))
					captured(KeyBindings.Shift + key);
			}
			else if (KeyBindings.Keys.Contains(key))
			{
				e.Handled = true;
				captured(key);
			}
		};

		element.PreviewKeyDown += handler;
		return new Stop(() => element.PreviewKeyDown -= handler);
	}

	sealed class Stop : IDisposable
	{
		Action? _stop;
		public Stop(Action stop) => _stop = stop;

		public void Dispose()
		{
			_stop?.Invoke();
			// Clearing the action makes a second Dispose do nothing.
			_stop = null;
		}
	}

	/// <summary>
	/// Searches the top modal page of each window when one exists, otherwise the window's page.
	/// </summary>
	internal static bool TextFocused() =>
		Application.Current is { } application &&
		application.Windows.Any(window => window.Page is { } page &&
			(Microsoft.Maui.VisualTreeElementExtensions.GetVisualTreeDescendants(page.Navigation.ModalStack.LastOrDefault() ?? page)
						.OfType<InputView>().Any(input => input.IsFocused)));
}
