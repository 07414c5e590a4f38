/*
 * A user control that pushes its VoiceIndex dependency property into a PModCopySegmentsFromSource
 * data context and runs that object's Copy when its button is clicked. The index is pushed again
 * whenever either VoiceIndex or the data context changes, so whichever is set last still leaves
 * the model holding the current index; any other kind of data context is ignored.
 */
using System.Windows;
using System.Windows.Controls;
using Jaltavia.EditVoicepack.Client.PresentationModel;

namespace Jaltavia.EditVoicepack.Client
{
	public partial class CopySegmentsFromVoiceControl : UserControl
	{
		/// <summary>
		/// No default is given, so VoiceIndex starts at 0, and the callback runs only when the
		/// value actually changes.
		/// </summary>
		public static readonly DependencyProperty VoiceIndexProperty = DependencyProperty.Register("VoiceIndex", typeof(int),
			typeof(CopySegmentsFromVoiceControl), new UIPropertyMetadata(VoiceIndexPropertyChangedHandler));

		public CopySegmentsFromVoiceControl()
		{
			InitializeComponent();
			DataContextChanged += new DependencyPropertyChangedEventHandler(this.DataContextChangedHandler);
		}

		public int VoiceIndex {
			get => (int) GetValue(VoiceIndexProperty);
			set => SetValue(VoiceIndexProperty, value);
		}

		private static void VoiceIndexPropertyChangedHandler(DependencyObject d,
			DependencyPropertyChangedEventArgs e) =>
			((CopySegmentsFromVoiceControl) d).UpdateSelectedVoice();

		private void DataContextChangedHandler(object sender, DependencyPropertyChangedEventArgs e) =>
			UpdateSelectedVoice();

		private void UpdateSelectedVoice()
		{
			if (DataContext is PModCopySegmentsFromSource copySegmentsFromSource)
				copySegmentsFromSource.VoiceIndex = VoiceIndex;
		}

		private void CopyButtonClickHandler(object sender, RoutedEventArgs e)
		{
			if (DataContext is PModCopySegmentsFromSource copySegmentsFromSource)
				copySegmentsFromSource.Copy();
		}
	}
}
