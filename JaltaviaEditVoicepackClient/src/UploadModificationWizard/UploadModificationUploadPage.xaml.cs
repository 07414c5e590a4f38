/*
 * Keeps the page's error display in step with the upload model. The page subscribes to
 * PropertyChanged on whichever PModUploadModification is its DataContext and moves that
 * subscription when the DataContext changes. Whenever the model reports Exception as changed, the
 * page copies it into ExceptionControl.
 */
using System;
using System.ComponentModel;
using System.Windows;
using Jaltavia.EditVoicepack.Client.PresentationModel;

namespace Jaltavia.EditVoicepack.Client.UploadModificationWizard
{
  /// <summary>
  /// Interaction logic for UploadModificationUploadPage.xaml
  /// </summary>
  public partial class UploadModificationUploadPage
  {
    private PModUploadModification hookedDataContext;

    public UploadModificationUploadPage()
    {
      InitializeComponent();

      DataContextChanged += OnDataContextChanged;
      // Hooks a DataContext that is already set when the constructor runs; later changes arrive
      // through the event.
      OnDataContextChanged();
    }

    #region Private methods

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
    {
      OnDataContextChanged();
    }

    private void OnDataContextChanged()
    {
      // The previous model is unhooked first, so a replaced model no longer updates this page.
      if (hookedDataContext != null)
      {
        hookedDataContext.PropertyChanged -= HookedDataContextOnPropertyChanged;
        hookedDataContext = null;
      }

      // Any other DataContext type, or null, leaves the page unhooked.
      if (DataContext is PModUploadModification)
      {
        hookedDataContext = (PModUploadModification) DataContext;
        hookedDataContext.PropertyChanged += HookedDataContextOnPropertyChanged;
      }
    }

    private void HookedDataContextOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
    {
      if (propertyChangedEventArgs.PropertyName == nameof(PModUploadModification.Exception))
      {
        ExceptionControl.Exception = hookedDataContext.Exception;
      }
    }


    #endregion Private methods
  }
}
