/*
 * Code-behind for a wizard page that only loads its XAML layout; no further behaviour is defined
 * here.
 */
namespace Jaltavia.EditVoicepack.Client.UpdateVoicepackWizard
{
  /// <summary>
  /// Interaction logic for UpdateVoicepackWizardVoiceVariationsPage.xaml
  /// </summary>
  public partial class UpdateVoicepackWizardVoiceVariationsPage
  {
    public UpdateVoicepackWizardVoiceVariationsPage()
    {
      InitializeComponent();
    }
  }
}
