namespace Jaltavia.EditVoicepack.Client.BasicUI
{
    /// <summary>
    /// Choice of the telemetry level, bound to PModApplicationInsightsSettings; the window applies
    /// the choice when Next is pressed.
    /// </summary>
    public partial class ApplicationInsightsSettingsPage
    {
        public ApplicationInsightsSettingsPage()
        {
            InitializeComponent();
        }
    }
}
