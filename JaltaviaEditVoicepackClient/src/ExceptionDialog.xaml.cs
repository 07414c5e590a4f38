/*
 * Modal window that hosts an ExceptionControl. Show logs the exception to telemetry, marks the
 * owner's taskbar button as an error while the dialog is open, and restores the previous taskbar
 * state afterwards, even if showing the dialog fails.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Shell;
using Jaltavia.EditVoicepack.DomainModel;

namespace Jaltavia.EditVoicepack.Client
{
	/// <summary>
	/// Interaction logic for ExceptionDialog.xaml
	/// </summary>
	public partial class ExceptionDialog : Window
	{
		private ExceptionDialog()
		{
			this.InitializeComponent();

			this.icon.Source = SystemIcons.Error;
		}

		public static void Show(Window parentWindow, System.Exception exception)
		{
			// The saved state is restored only when the parent has taskbar info, which is the same
			// condition under which it was changed.
			TaskbarItemProgressState previousProgressState = TaskbarItemProgressState.None;
			if (parentWindow?.TaskbarItemInfo != null)
			{
				previousProgressState = parentWindow.TaskbarItemInfo.ProgressState;
				parentWindow.TaskbarItemInfo.ProgressState = TaskbarItemProgressState.Error;
			}
			try
			{
				Telemetry.TrackException(exception);

				var exceptionDialog = new ExceptionDialog();
				try
				{
					// Any exception from assigning the owner is swallowed, so the dialog still
					// opens, just without an owner.
					exceptionDialog.Owner = parentWindow;
				}
				catch (System.Exception)
				{
				}
				// Assigning the exception is what fills in the message and the available help
				// options in the hosted control.
				exceptionDialog.exceptionControl.Exception = exception;
				exceptionDialog.ShowDialog();
			}
			finally
			{
				if (parentWindow?.TaskbarItemInfo != null)
				{
					parentWindow.TaskbarItemInfo.ProgressState = previousProgressState;
				}
			}
		}

		private void OkClickEventHandler(object sender, RoutedEventArgs e)
		{
			DialogResult = true;
		}

		public void HyperlinkClickEventHandler(object sender, RoutedEventArgs e)
		{
			var hyperlink = e.OriginalSource as Hyperlink;
			if (hyperlink != null)
			{
				Process.Start(hyperlink.NavigateUri.AbsoluteUri);
			}
		}
	}
}
