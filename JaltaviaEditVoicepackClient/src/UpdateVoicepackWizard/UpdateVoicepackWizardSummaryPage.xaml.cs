/*
 * Code-behind for the update wizard's summary page, which mirrors the PModUpdateVoicepackSettings
 * in its DataContext. The rich text box shows the Overview document, and the UAC shield on the
 * Next button follows IsUacElevationRequired, both refreshed when the settings raise change
 * notices.
 */
using System.ComponentModel;
using System.Windows;
using Jaltavia.EditVoicepack.Client.PresentationModel.UpdateVoicepack;

namespace Jaltavia.EditVoicepack.Client.UpdateVoicepackWizard
{
    public partial class UpdateVoicepackWizardSummaryPage : WizardPage
    {
        private INotifyPropertyChanged hookedDataContext;

        public UpdateVoicepackWizardSummaryPage()
        {
            InitializeComponent();

            DataContextChanged += this.OnDataContextChanged;
        }

        /// <summary>
        /// Assigning DataContext raises OnDataContextChanged, which hooks the settings and fills
        /// the page before the shield is set again here.
        /// </summary>
        public UpdateVoicepackWizardSummaryPage(PModUpdateVoicepackSettings settings)
            : this()
        {
            this.DataContext = settings;
            this.UpdateUacShieldVisibility();
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Detaches from the earlier settings so only the current object updates the page.
            if (this.hookedDataContext != null)
            {
                this.hookedDataContext.PropertyChanged -= this.OnPropertyChanged;
            }

            this.hookedDataContext = this.DataContext as PModUpdateVoicepackSettings;

            if (this.hookedDataContext != null)
            {
                this.hookedDataContext.PropertyChanged += this.OnPropertyChanged;
                this.UpdateUacShieldVisibility();
                this.configurationOverviewRichTextBox.Document = ((PModUpdateVoicepackSettings)this.hookedDataContext).Overview;
            }
        }

        private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only Overview and IsUacElevationRequired change the page, and other property names
            // are ignored.
            switch (e.PropertyName)
            {
                case "Overview":
                    this.configurationOverviewRichTextBox.Document = ((PModUpdateVoicepackSettings)this.hookedDataContext).Overview;
                    break;
                case "IsUacElevationRequired":
                    this.UpdateUacShieldVisibility();
                    break;
            }
        }

        /// <summary>
        /// Reads the hooked settings, so it must run only after a PModUpdateVoicepackSettings has
        /// been hooked.
        /// </summary>
        private void UpdateUacShieldVisibility()
        {
            this.UacShieldOnNextButton = ((PModUpdateVoicepackSettings)this.hookedDataContext).IsUacElevationRequired;
        }
    }
}
