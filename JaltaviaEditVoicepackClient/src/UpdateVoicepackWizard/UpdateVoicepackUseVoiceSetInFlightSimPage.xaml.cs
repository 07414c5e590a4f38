/*
 * Wizard page code-behind that loads its XAML and hands each hyperlink's requested URI to
 * Process.Start, so a link is launched as a separate process instead of being followed inside the
 * page.
 */
using System.Diagnostics;
using System.Windows.Navigation;
using Jaltavia.EditVoicepack.Client.PresentationModel.UpdateVoicepack;

namespace Jaltavia.EditVoicepack.Client.UpdateVoicepackWizard
{
  /// <summary>
  /// Interaction logic for UpdateVoicepackUseVoiceSetInFlightSimPage.xaml
  /// </summary>
  public partial class UpdateVoicepackUseVoiceSetInFlightSimPage
  {
    public UpdateVoicepackUseVoiceSetInFlightSimPage()
    {
      InitializeComponent();
    }


    private void Hyperlink_OnRequestNavigate(object sender, RequestNavigateEventArgs e)
    {
      Process.Start(e.Uri.ToString());
    }
  }
}
