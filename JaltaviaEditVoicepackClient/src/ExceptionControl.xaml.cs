/*
 * Shows an error message and walks the user through a sequence of help options, one at a time,
 * held as the children of stepByStepGrid. Each option's Visibility encodes its state: Collapsed
 * means unavailable, Hidden means available but not current, and Visible means it is the current
 * step. UpdateDisplayedOptions recomputes which options are available from the exception and from
 * links fetched asynchronously, while the Prev and Next handlers move among the options that are
 * not collapsed. Error details can be copied to the clipboard, prefilled into a mailto link, or
 * uploaded with cancellation through TroubleshootDataCollector; once an upload succeeds, its ID is
 * added to the copied and mailed details.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Jaltavia.EditVoicepack.Client.Exceptions;
using Jaltavia.EditVoicepack.DataModel;
using Jaltavia.EditVoicepack.DomainModel;
using Jaltavia.EditVoicepack.InstallerApi;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.Extensibility;
using MessageBox = System.Windows.MessageBox;

namespace Jaltavia.EditVoicepack.Client
{
	/// <summary>
	/// Interaction logic for ExceptionControl.xaml
	/// </summary>
	public partial class ExceptionControl : UserControl
	{
		private string supportPageUri = null;
		private string forumUri = null;
		private string supportEmailUri = null;
		private string downloadUri = null;
		private bool nextPressed = false;
		private Exception exception = null;
		/// <summary>
		/// Non-null while an upload is running; whether it is set decides if the upload button
		/// starts an upload or cancels one.
		/// </summary>
		private CancellationTokenSource uploadCancellationTokenSource;
		private Task uploadTask;
		/// <summary>
		/// Set once an upload succeeds, so that assigning a new exception does not re-enable the
		/// upload button.
		/// </summary>
		private bool alreadyUploaded = false;
		/// <summary>
		/// Captured on the first click so the button's label can be restored after a failed or
		/// cancelled upload.
		/// </summary>
		private object originalUploadButtonContent;
		private bool displayFindFlightSimulatorManually = true;
		/// <summary>
		/// Ensures the window Closed handler that cancels uploads is attached only once.
		/// </summary>
		private bool hookedWindow = false;

		public ExceptionControl()
		{
			InitializeComponent();

			// The field starts out true, so this assignment goes through the setter, which runs
			// UpdateDisplayedOptions and collapses the browse option.
			DisplayFindFlightSimulatorManually = false;

			// Not awaited: the links arrive later, and the method then refreshes the options
			// itself.
			GetDirectLinksIfPossible();
			var version = GetType().Assembly.GetName().Version.ToString();

			if (version.EndsWith(".0"))
			{
				version = version.Substring(0, version.Length - 2);
			}
			currentVersion.Text = "This is version " + version + ".";

			UpdateDisplayedOptions();
		}

		public Exception Exception
		{
			get { return exception; }
			set
			{
				// Clearing first makes each assignment replace the shown message instead of
				// appending to it.
				exceptionTextBlock.Inlines.Clear();
				exception = value;
				
				if (value == null)
				{
					exceptionTextBlock.Text = "";
				}
				else if (exception is UpdateVoicepackException)
				{
					var uvpe = ((UpdateVoicepackException)exception);
					var messages = uvpe.ExceptionMessages;
					// The first message is treated as the outer one and the last as the innermost;
					// with a single message, innerMessage is null and only that message is shown,
					// in bold.
					var outerMessage = messages[0];
					string innerMessage = messages.Length > 1 ? messages[messages.Length - 1] : null;
					SetErrorMessage(innerMessage, outerMessage);
				}
				else
				{
					var ex = exception;
					var outerMessage = ex.Message;
					// GetBaseException walks to the innermost exception, but it is used only when
					// at least one inner exception exists.
					string innerMessage = ex.InnerException != null ? ex.GetBaseException().Message : null;
					SetErrorMessage(innerMessage, outerMessage);
				}
				UpdateDisplayedOptions();
			}
		}

		private IEnumerable<UIElement> Options
		{
			get
			{
				// The order of the grid's children defines the order in which Prev and Next step
				// through the options.
				return this.stepByStepGrid.Children.OfType<UIElement>();
			}
		}

		private UIElement CurrentOption
		{
			get
			{
				return Options.FirstOrDefault(o => o.Visibility == Visibility.Visible);
			}
		}
		
		private void UpdateDisplayedOptions()
		{
			// When nextPressed is false, the previous choice is discarded and the first available
			// option is selected again.
			UIElement currentOption = nextPressed ? CurrentOption : null;

			if (exception != null)
			{
				exceptionTextBlock.Visibility = Visibility.Visible;
				// Hidden rather than Collapsed marks an option as available; navigation skips only
				// Collapsed options.
				solveErrorOption.Visibility = Visibility.Hidden;
				copyDetailsToClipboardForSupport.Visibility = Visibility.Visible;
			}
			else
			{
				exceptionTextBlock.Visibility = Visibility.Collapsed;
				solveErrorOption.Visibility = Visibility.Collapsed;
				copyDetailsToClipboardForSupport.Visibility = Visibility.Collapsed;
			}

			browseForInstallationOption.Visibility = displayFindFlightSimulatorManually ? Visibility.Hidden : Visibility.Collapsed;

			if (!string.IsNullOrEmpty(downloadUri))
			{
				downloadHyperlink.NavigateUri = new Uri(downloadUri);
			}
			if (!string.IsNullOrEmpty(supportPageUri))
			{
				specificSupportHomepageOption.Visibility = Visibility.Hidden;
				supportPage.NavigateUri = new Uri(supportPageUri);
				genericSupportPage.NavigateUri = supportPage.NavigateUri;
			}
			else
			{
				specificSupportHomepageOption.Visibility = Visibility.Collapsed;
			}
			if (!string.IsNullOrEmpty(forumUri))
			{
				forumOption.Visibility = Visibility.Hidden;
				supportForum.NavigateUri = new Uri(forumUri);
			}
			else
			{
				forumOption.Visibility = Visibility.Collapsed;
			}
			if (!string.IsNullOrEmpty(supportEmailUri))
			{
				uploadEmail.Visibility = Visibility.Visible;
				var emailUri = new Uri(supportEmailUri);
				supportEmail.NavigateUri = emailUri;
				supportEmailUploadId.NavigateUri = emailUri;
				emailSupportOption.Visibility = Visibility.Hidden;
			}
			else
			{
				uploadEmail.Visibility = Visibility.Collapsed;
				emailSupportOption.Visibility = Visibility.Collapsed;
			}
			// The generic support option is offered only when neither the email link nor the forum
			// link was obtained.
			genericSupportOption.Visibility = string.IsNullOrEmpty(supportEmailUri) && string.IsNullOrEmpty(forumUri) ? Visibility.Hidden : Visibility.Collapsed;

			// Default to first available option.
			if (currentOption == null)
			{
				currentOption = Options.First(o => o.Visibility == Visibility.Hidden);
			}

			if (currentOption != null)
			{
				currentOption.Visibility = Visibility.Visible;
			}
			// Any option left Visible from an earlier step is demoted to Hidden, so only the
			// current option stays visible.
			foreach (var option in Options)
			{
				if (option.Visibility == Visibility.Visible && option != currentOption)
				{
					option.Visibility = Visibility.Hidden;
				}
			}
			UpdateButtonVisibility();
		}

		public string Title
		{
			get { return this.title.Text; }
			set { this.title.Text = value; }
		}

		public bool DisplayFindFlightSimulatorManually
		{
			get { return displayFindFlightSimulatorManually; }
			set
			{
				if (displayFindFlightSimulatorManually == value)
				{
					return;
				}
				displayFindFlightSimulatorManually = value;
				UpdateDisplayedOptions();
			}
		}

		// Event raised when the user hits the browse button.
		public EventHandler BrowseButtonClicked;

		/// <summary>
		/// Check asynchronously whether we can update these links on the fly.
		/// </summary>
		private async void GetDirectLinksIfPossible()
		{
			// The lookups run one after another, and the options are refreshed once, after all
			// four have completed.
			this.supportPageUri = await DirectUris.TryGetUrl("SUPPORT");
			this.forumUri = await DirectUris.TryGetUrl("FORUM");
			this.supportEmailUri = await DirectUris.TryGetUrl("SUPPORTEMAIL");
			this.downloadUri = await DirectUris.TryGetUrl("DOWNLOAD");
			UpdateDisplayedOptions();
		}

		private void SetErrorMessage(string baseMsg, string outerMsg)
		{
			// Note the argument order, base message first. With an inner message, the outer text
			// is shown plainly with a colon and a line break, then the inner text in bold; for
			// example, ("disk full", "Save failed. ") renders "Save failed.:" followed by a bold
			// "disk full".
			if (baseMsg != null)
			{
				exceptionTextBlock.Inlines.Add(outerMsg.TrimEnd() + ":");
				exceptionTextBlock.Inlines.Add(new LineBreak());
				outerMsg = baseMsg;
			}
			var boldOuterMsg = new Bold();
			boldOuterMsg.Inlines.Add(outerMsg ?? "Unknown error");
			exceptionTextBlock.Inlines.Add(boldOuterMsg);

			uploadToSupportButton.IsEnabled = ! alreadyUploaded;
		}

		/// <summary>
		/// Event handler that is triggered when the user clicks the "Copy to clipboard" button.
		/// </summary>
		private void CopyToClipboardEventHandler(object sender, RoutedEventArgs e)
		{
			var text = GetExceptionDetails();
			// The clipboard can be held by another process, which raises ExternalException; the
			// copy is retried up to 100 times with 10 ms pauses, about a second in all, before the
			// exception is rethrown.
			int tryCopyCount = 100;
			for (; ; )
			{
				try
				{
					Clipboard.SetText(text, TextDataFormat.UnicodeText);
				}
				catch (ExternalException)
				{
					tryCopyCount--;
					if (tryCopyCount <= 0)
					{
						throw;
					}
					Thread.Sleep(10);
					continue;
				}

				break;
			}
		}

		private string GetExceptionDetails()
		{
			string result;
			// An UpdateVoicepackException supplies its own DebugInformation instead of the default
			// ToString text.
			var uvpe = exception as UpdateVoicepackException;
			if (uvpe != null)
			{
				result = uvpe.DebugInformation;
			}
			else
			{
				result = exception.ToString();
			}
			// Appends the log and the call chain of every scan exception found anywhere in the
			// exception tree.
			foreach (var scanException in AllExceptions.OfType<ScanFlightSimulatorInstallationException>())
			{
				result += "\r\n\r\nFlight Simulator installation scan log (any errors are likely to be identified at the end):\r\n";
				result += scanException.Log;
				result += "\r\n\r\nFlight Simulator installation scan call chain:\r\n";
				result += string.Join("\r\n", scanException.FileNamePathsStack);
				
			}
			// The upload ID is placed first so that support can match pasted details to an upload.
			if (! string.IsNullOrEmpty(this.uploadId.Text))
			{
				result = uploadId.Text + "\r\n\r\n" + result;
			}
			return result;
		}

		private IEnumerable<Exception> AllExceptions
		{
			get
			{
				// Depth-first walk using an explicit stack: an AggregateException contributes all
				// of its inner exceptions, any other exception its single InnerException, and the
				// nulls pushed at the end of each chain are skipped.
				var stack = new Stack<Exception>();
				stack.Push(this.exception);
				while (stack.Count > 0)
				{
					var current = stack.Pop();
					if (current == null)
					{
						continue;
					}

					yield return current;

					var agg = current as AggregateException;
					if (agg != null)
					{
						foreach (var e in agg.InnerExceptions)
						{
							stack.Push(e);
						}
					}
					else
					{
						stack.Push(current.InnerException);
					}
				}
			}
		}

		private void UploadToSupportEventHandler(object sender, RoutedEventArgs e)
		{
			if (originalUploadButtonContent == null)
			{
				originalUploadButtonContent = uploadToSupportButton.Content;
			}
			// The first click starts an upload; a click while a token source exists cancels it
			// instead.
			if (uploadCancellationTokenSource == null)
			{
				uploadToSupportButton.Content = "Cancel _Upload";
				uploadCancellationTokenSource = new CancellationTokenSource();
				uploadProgress.Visibility = Visibility.Visible;
				this.uploadProgress.IsIndeterminate = true;
				this.uploadTask = UploadThenDisableButton(uploadCancellationTokenSource.Token);
				if (!this.hookedWindow)
				{
					this.hookedWindow = true;
					// Closing the window cancels any upload still in progress.
					Window.GetWindow(this).Closed += (s, ec) =>
					{
						if (this.uploadCancellationTokenSource != null)
						{
							this.uploadCancellationTokenSource.Cancel();
						}
					};
				}
			}
			else
			{
				uploadCancellationTokenSource.Cancel();
				uploadCancellationTokenSource = null;
				// The button stays disabled after a cancel until the catch block in
				// UploadThenDisableButton re-enables it, if the cancelled upload ends in an
				// exception.
				uploadToSupportButton.IsEnabled = false;
			}
		}

		private async Task UploadThenDisableButton(CancellationToken cancellationToken)
		{
			try
			{
				var id = await TroubleshootDataCollector.Run(exception, cancellationToken, UpdateProgress);

				// Success is permanent: the button stays disabled, and the ID shown here later
				// appears in copied details and in the mail subject.
				alreadyUploaded = true;
				uploadToSupportButton.IsEnabled = false;
				uploadToSupportButton.Content = "Upload Completed";
				uploadId.Visibility = Visibility.Visible;
				uploadId.Text = "Upload ID: " + id;
				uploadProgress.Visibility = Visibility.Hidden;
			}
			catch (Exception ex)
			{
				Telemetry.TrackException(ex);
				// A cancelled upload shows no message; any other failure writes its details to a
				// temp file and shows a message, using the exception's own text when the upload
				// was denied.
				if (!cancellationToken.IsCancellationRequested)
				{
					File.WriteAllText(Path.Combine(Path.GetTempPath(), "EditVoicepackUploadErrorDetailsFailed.txt"), ex.ToString());

					string message = "EditVoicepack is unable to upload the error details, please contact support@helpdesk.example";
					
					if (ex is UploadTroubleshootDataDeniedException)
					{
						message = ex.Message;
					}

					MessageBox.Show(Window.GetWindow(this), 
						message, 
						"EditVoicepack is unable to upload error details.", 
						MessageBoxButton.OK);
				}

				// Every failure path resets the button, the progress bar and the token source, so
				// the user can try again.
				uploadToSupportButton.IsEnabled = true;
				uploadToSupportButton.Content = originalUploadButtonContent;
				uploadProgress.Visibility = Visibility.Hidden;
				uploadCancellationTokenSource = null;
			}
		}


		private void UpdateProgress(double progress)
		{
			// Marshals the update onto the UI thread because the callback may be raised elsewhere;
			// the first report switches the bar from indeterminate to determinate.
			this.Dispatcher.Invoke(() =>
			{
				this.uploadProgress.IsIndeterminate = false;
				this.uploadProgress.Value = progress;
			});
		}

		private void BrowseButtonClickedEventHandler(object sender, RoutedEventArgs e)
		{
			// Forward
			BrowseButtonClicked?.Invoke(this, EventArgs.Empty);
		}

		private void HyperlinkClick(object sender, RoutedEventArgs e)
		{
			try
			{
				var hyperlink = e.OriginalSource as Hyperlink;
				if (hyperlink != null)
				{
					string url = hyperlink.NavigateUri.AbsoluteUri;

					// Only bare mailto links, with no existing query, get a subject and body
					// prefilled.
					if (url.StartsWith("mailto:") && !url.Contains("?"))
					{
						var subject = "EditVoicepack support request";
						if (! string.IsNullOrEmpty(uploadId.Text))
						{
							subject += " " + uploadId.Text;
						}
						url += "?subject=" + Uri.EscapeDataString(subject);
						url += "&body=" + Uri.EscapeDataString("Problem Description:\r\n[Enter text here]\r\n\r\nExpected Behavior:\r\n[Enter text here]\r\n\r\nHow do you get to the problem (step by step):\r\n[Enter text here]\r\n");
						if (exception != null)
						{
							url += Uri.EscapeDataString("\r\nTechnical details:\r\n");
							var urlWithException = url + Uri.EscapeDataString(GetExceptionDetails());
							// If the escaped URL with the full details exceeds 8000 characters, a
							// note asking the user to paste from the clipboard is used instead.
							if (urlWithException.Length > 8000)
							{
								// Too long, just use the "copy details to clipboard" button.
								url += Uri.EscapeDataString("[Use the \"Copy details to clipboard\" button in the error dialog and paste the result here.]\r\n");
							}
							else
							{
								url = urlWithException;
							}
						}
					}

					Process.Start(url);
				}
			}
			catch (Exception exception)
			{
				// Any failure while building or opening the link is shown in a nested
				// ExceptionDialog.
				ExceptionDialog.Show(Window.GetWindow(this), exception);
			}
			// Marks the event as handled so it does not bubble further up the element tree.
			e.Handled = true;
		}

		/// <summary>
		/// An option counts as enabled unless it is Collapsed; the before and after lists are taken
		/// in grid order around the current option.
		/// </summary>
		private IEnumerable<UIElement> EnabledOptions => this.Options.Where(o => o.Visibility != Visibility.Collapsed);
		private IEnumerable<UIElement> ElementsBeforeCurrent => CurrentOption != null ? this.EnabledOptions.TakeWhile(o => o != CurrentOption) : Enumerable.Empty<UIElement>();
		private IEnumerable<UIElement> ElementsAfterCurrent => CurrentOption != null ? this.EnabledOptions.SkipWhile(o => o != CurrentOption).Skip(1) : Enumerable.Empty<UIElement>();

		private void PrevButtonClickHandler(object sender, RoutedEventArgs e)
		{
			if (CurrentOption == null)
			{
				return;
			}
			// At the first enabled option this falls back to the current one, so nothing changes.
			var prevElement = ElementsBeforeCurrent.LastOrDefault() ?? CurrentOption;

			CurrentOption.Visibility = Visibility.Hidden;
			prevElement.Visibility = Visibility.Visible;
			UpdateButtonVisibility();
		}

		private void NextButtonClickHandler(object sender, RoutedEventArgs e)
		{
			if (CurrentOption == null)
			{
				return;
			}
			// At the last enabled option this falls back to the current one, so nothing changes.
			var nextElement = ElementsAfterCurrent.FirstOrDefault() ?? CurrentOption;

			CurrentOption.Visibility = Visibility.Hidden;
			nextElement.Visibility = Visibility.Visible;
			UpdateButtonVisibility();
		}

		private void UpdateButtonVisibility()
		{
			// Prev is hidden at the first enabled option, and Next is disabled at the last one.
			prevButton.Visibility = ElementsBeforeCurrent.Any() ? Visibility.Visible : Visibility.Hidden;
			nextButton.IsEnabled = ElementsAfterCurrent.Any();
		}
	}
}
