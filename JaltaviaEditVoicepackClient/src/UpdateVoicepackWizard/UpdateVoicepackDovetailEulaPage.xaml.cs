/*
 * Wizard page code-behind that loads its XAML and, when a hyperlink on it asks to navigate, passes
 * the link's URI string to Process.Start.
 */
using System.Diagnostics;
using System.Windows.Navigation;

namespace Jaltavia.EditVoicepack.Client.UpdateVoicepackWizard
{
  /// <summary>
  /// Interaction logic for UpdateVoicepackDovetailEulaPage.xaml
  /// </summary>
  public partial class UpdateVoicepackDovetailEulaPage
  {
    public UpdateVoicepackDovetailEulaPage()
    {
      InitializeComponent();
    }


    private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
      Process.Start(e.Uri.ToString());
    }
  }
}
