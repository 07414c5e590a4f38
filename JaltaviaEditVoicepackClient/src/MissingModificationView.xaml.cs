/*
 * Code-behind for the view of a missing modification: it opens a clicked hyperlink's URI, and it
 * creates a new modification named after the missing one. Any exception from either action is
 * shown in a dialog instead of being thrown.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Jaltavia.EditVoicepack.Client.PresentationModel;

namespace Jaltavia.EditVoicepack.Client
{
	public partial class MissingModificationView : UserControl
	{
		public MissingModificationView()
		{
			InitializeComponent();
		}

		private void HyperlinkClickHandler(object sender, RoutedEventArgs e)
		{
			try {
				if (e.OriginalSource is Hyperlink hyperlink)
					Process.Start(hyperlink.NavigateUri.AbsoluteUri);
			}
			catch (Exception ex) {
				ExceptionDialog.Show(MainForm.Instance, ex);
			}
		}

		private void CreateNewModificationButtonClickedHandler(object sender, RoutedEventArgs e)
		{
			try {
				// Assumes the data context is a PModMissingModification whose grandparent is a
				// PModGroup; if not, the cast exception is shown in the dialog.
				var missingModification = (PModMissingModification) DataContext;
				var group = (PModGroup) missingModification.Parent.Parent;
				group.NewModification(missingModification.DisplayTitle);
			}
			catch (Exception ex) {
				ExceptionDialog.Show(MainForm.Instance, ex);
			}
		}
	}
}
