/*
 * Bridges background code to the WPF UI. It queues work on the application dispatcher, shows modal
 * dialogs whose answers come back as already-finished tasks, forwards theme changes, and turns
 * session and power events into suspend and resume calls run on the UI thread.
 */
using System.Windows;
using Microsoft.Win32;

namespace Lanlevex.Companion;

/// The services' threads are not the UI thread.
internal static class Ui
{
	/// <summary>
	/// Queues the action without waiting for it; nothing runs if there is no current application.
	/// </summary>
	public static void Post(Action action) => Application.Current?.Dispatcher.BeginInvoke(action);
	public static Task<bool> ConfirmAsync(string title, string text)
		=> System.Threading.Tasks.Task.FromResult(
			System.Windows.MessageBox.Show(text, title, System.Windows.MessageBoxButton.OKCancel,
				System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.OK);

	public static Task<string?> PickProgramAsync(string title)
	{
		var dialog = new OpenFileDialog { Title = title, Filter = "Windows applications (*.exe)|*.exe",
			CheckFileExists = true, Multiselect = false };
		// Returns null when the dialog is cancelled.
		return Task.FromResult(dialog.ShowDialog() == true ? dialog.FileName : null);
	}

	public static void ApplyTheme(string theme) => App.ApplyTheme(theme);

	/// Calls suspend when the session locks, disconnects, logs off or the
	/// machine sleeps, and resume when it comes back.
	public static IDisposable WatchSession(Action suspend, Action resume) => new SessionWatch(suspend, resume);

	private sealed class SessionWatch : IDisposable
	{
		private readonly Action suspend, resume;
		public SessionWatch(Action suspend, Action resume)
		{
			this.suspend = suspend; this.resume = resume;
			Microsoft.Win32.SystemEvents.SessionSwitch += Switched;
			Microsoft.Win32.SystemEvents.PowerModeChanged += Power;
		}

		/// <summary>
		/// Invoke blocks the thread raising the system event until the UI thread has run the
		/// action.
		/// </summary>
		private static void Run(Action action) => Application.Current?.Dispatcher.Invoke(action);

		private void Switched(object sender, SessionSwitchEventArgs e)
		{
			// Other reasons, such as a logon or a remote-control change, call neither action.
			if (e.Reason is SessionSwitchReason.SessionLock or SessionSwitchReason.RemoteDisconnect or
				SessionSwitchReason.SessionLogoff or SessionSwitchReason.ConsoleDisconnect) Run(suspend);
			else if (e.Reason is SessionSwitchReason.SessionUnlock or SessionSwitchReason.RemoteConnect or
				SessionSwitchReason.ConsoleConnect) Run(resume);
		}

		private void Power(object sender, PowerModeChangedEventArgs e)
		{
			if (e.Mode == PowerModes.Suspend) Run(suspend);
			else if (e.Mode == PowerModes.Resume) Run(resume);
		}

		public void Dispose()
		{
			// SystemEvents is static and holds on to these handlers, so the watcher stays
			// subscribed until it is disposed.
			Microsoft.Win32.SystemEvents.SessionSwitch -= Switched;
			Microsoft.Win32.SystemEvents.PowerModeChanged -= Power;
		}
	}
}
