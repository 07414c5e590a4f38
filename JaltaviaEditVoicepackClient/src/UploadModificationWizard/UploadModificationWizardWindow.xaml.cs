/*
 * Runs the upload wizard. One PModUploadModification, built from the given modification, is the
 * DataContext of the window and of all five pages, which are added as request, sources, email,
 * summary and upload. Moving on from the summary page starts the upload, and moving on from the
 * upload page closes the window. Whenever the model reports IsUploadEnabled while the request page
 * is showing, the wizard skips ahead.
 */
using Jaltavia.EditVoicepack.Client.PresentationModel;
using System;
using System.ComponentModel;

namespace Jaltavia.EditVoicepack.Client.UploadModificationWizard
{
  internal class UploadModificationWizardWindow : WizardWindow
  {
    private readonly PModUploadModification pmodUploadModification;


    internal UploadModificationWizardWindow(PModModification modification, Type originatingPageType) : base(originatingPageType)
    {
      Title = "Upload Modification";

      // A single shared model lets every page bind to the same upload state.
      pmodUploadModification = new PModUploadModification(modification);
      DataContext = pmodUploadModification;

      var requestUploadPage = new UploadModificationRequestUpload();
      var emailPage = new UploadModificationEmailPage();
      var summaryPage = new UploadModificationSummaryPage();
      var specifySourcesPage = new UploadModificationSpecifySourcesPage();
      var uploadPage = new UploadModificationUploadPage();

      requestUploadPage.DataContext = pmodUploadModification;
      specifySourcesPage.DataContext = pmodUploadModification;
      emailPage.DataContext = pmodUploadModification;
      summaryPage.DataContext = pmodUploadModification;
      uploadPage.DataContext = pmodUploadModification;

      AddPage(requestUploadPage);
      AddPage(specifySourcesPage);
      AddPage(emailPage);
      AddPage(summaryPage);
      AddPage(uploadPage);

      pmodUploadModification.PropertyChanged += PresentationModelPropertyChanged;

      // Checked once after subscribing, so a model that is already enabled at construction also
      // skips the request page.
      if (pmodUploadModification.IsUploadEnabled)
      {
        UploadEnabled();
      }
    }


    protected override WizardPage GetNextPage(WizardPage currentPage)
    {
      if (currentPage is UploadModificationSummaryPage)
      {
        // The upload is started without awaiting it; GetNextPage carries on and the base class
        // picks the following page.
        pmodUploadModification.UploadAsync();
      }

      if (currentPage is UploadModificationUploadPage)
      {
        Close();
      }

      return base.GetNextPage(currentPage);
    }


    #region Private methods

    private void PresentationModelPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
    {
      if (propertyChangedEventArgs.PropertyName == nameof(PModUploadModification.IsUploadEnabled))
      {
        if (pmodUploadModification.IsUploadEnabled)
        {
          UploadEnabled();
        }
      }
    }

    private void UploadEnabled()
    {
      // Only the request page is skipped, so a later change of IsUploadEnabled never moves the
      // user off another page.
      if (CurrentPage is UploadModificationRequestUpload)
      {
        CurrentPage = GetNextPage(CurrentPage);
      }
    }


    #endregion Private methods
  }
}
