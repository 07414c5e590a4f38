/*
 * Code-behind for the update wizard's start page, which tracks the PModUpdateVoicepackSettings set
 * as DataContext. It shows the settings' Overview document in the rich text box and sets the Next
 * button's caption and shield from ChangeSettings and IsUacElevationRequired, refreshing them when
 * the settings report a change.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Jaltavia.EditVoicepack.Client.PresentationModel.UpdateVoicepack;

namespace Jaltavia.EditVoicepack.Client.UpdateVoicepackWizard
{
    public partial class UpdateVoicepackWizardStartPage : WizardPage
    {
        private INotifyPropertyChanged hookedDataContext;

        public UpdateVoicepackWizardStartPage()
        {
            InitializeComponent();

            DataContextChanged += this.OnDataContextChanged;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Unhooks the previous context so a replaced settings object no longer drives this
            // page.
            if (this.hookedDataContext != null)
            {
                this.hookedDataContext.PropertyChanged -= this.OnPropertyChanged;
            }

            // Any other DataContext type yields null, leaving the page's document and button as
            // they were.
            this.hookedDataContext = this.DataContext as PModUpdateVoicepackSettings;

            if (this.hookedDataContext != null)
            {
                this.hookedDataContext.PropertyChanged += this.OnPropertyChanged;

                this.configurationOverviewRichTextBox.Document = ((PModUpdateVoicepackSettings)this.hookedDataContext).Overview;

                this.SetNextButtonText();
            }
        }

        private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only Overview and ChangeSettings are handled, and other names are ignored.
            if (e.PropertyName == "Overview")
            {
                this.configurationOverviewRichTextBox.Document = ((PModUpdateVoicepackSettings)this.hookedDataContext).Overview;
            }

            if (e.PropertyName == "ChangeSettings")
            {
                this.SetNextButtonText();
            }
        }

        private void SetNextButtonText()
        {
            var settings = (PModUpdateVoicepackSettings)this.hookedDataContext;

            // When settings are to be changed, the button shows Next > without a shield. Otherwise
            // it reads Update and carries the shield exactly when elevation is required.
            if (settings.ChangeSettings)
            {
                this.NextButtonText = "Next >";
                this.UacShieldOnNextButton = false;
            }
            else
            {
                this.NextButtonText = "Update";
                this.UacShieldOnNextButton = settings.IsUacElevationRequired;
            }
        }
    }
}
