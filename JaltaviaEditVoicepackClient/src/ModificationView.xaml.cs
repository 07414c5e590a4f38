/*
 * Code-behind for a view whose DataContext is expected to be a PModModification. It routes that
 * object's tooltip models into the named tooltip elements, answers the Export and Upload routed
 * commands, and wires the focus, text and link handlers for the editing fields. Tooltips are
 * refreshed once at construction and again on every DataContext change, so they follow whichever
 * modification is bound. Command and link handlers read the DataContext at call time and pass
 * exceptions to ApplicationWindow.OnException instead of letting them escape WPF routing.
 */
using Jaltavia.EditVoicepack.Client;
using Jaltavia.EditVoicepack.Client.BasicUI;
using Jaltavia.EditVoicepack.Client.Controls;
using Jaltavia.EditVoicepack.Client.Extensions;
using Jaltavia.EditVoicepack.Client.PresentationModel;
using Jaltavia.EditVoicepack.Client.PresentationModel.Warnings.Actions;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Navigation;

namespace Jaltavia.EditVoicepack.Client
{
  public partial class ModificationView : UserControl
  {
    public ModificationView()
    {
      this.InitializeComponent();

      // Subscribing covers later DataContext swaps, and the explicit call below covers a context
      // that is already set when construction finishes.
      this.DataContextChanged += (s, e) => UpdateToolTips();

      this.UpdateToolTips();
    }

    private void UpdateToolTips()
    {
      // When the DataContext is not a PModModification, modification is null and each tooltip's
      // context becomes null.
      var modification = this.DataContext as PModModification;

      this.IdentifierToolTip.DataContext = modification?.ToolTips?.Identifier;
      this.PhraseToolTip.DataContext = modification?.ToolTips?.Phrase;
      this.DescriptionToolTip.DataContext = modification?.ToolTips?.Description;
      this.ForceVariationToolTip.DataContext = modification?.ToolTips?.ForceVariation;
      this.VariationToolTip.DataContext = modification?.ToolTips?.Variation;
      this.AuthorToolTip.DataContext = modification?.ToolTips?.Author;
      this.CommentToolTip.DataContext = modification?.ToolTips.Comment;
    }

    private void LoadedEventHandler(object sender, RoutedEventArgs e)
    {
      // Puts the keyboard cursor in the identifier field when the view loads, so
      // OnIdentifierTextBoxGotFocus can then select a default identifier.
      this.identifierTextBox.Focus();
    }

    public void ExportModificationExecuted(object sender, ExecutedRoutedEventArgs e)
    {
      using (e.CreateTelemetryCommandContext("Export Modification"))
      {
        try
        {
          // Exports through the static batch method with a one-element array; e.Handled is set
          // even when the DataContext is not a modification.
          if (this.DataContext is PModModification modification)
          {
            PModModification.ExportModifications(new PModModification[] { modification });
          }
          e.Handled = true;
        }
        catch (Exception ex)
        {
          ApplicationWindow.OnException(ex);
        }
      }
    }

    public void ExportModificationCanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
      try
      {
        // Starts false so that a non-modification DataContext, or an exception below, leaves the
        // command disabled.
        e.CanExecute = false;

        if (!(this.DataContext is PModModification modification))
          return;

        e.CanExecute = true;
      }
      catch (Exception ex)
      {
        ApplicationWindow.OnException(ex);
      }
    }

    public void UploadModificationCanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
      try
      {
        var modification = this.DataContext as PModModification;
        // Upload is enabled only when a modification is bound and it reports CanUpload.
        e.CanExecute = modification != null && modification.CanUpload;
      }
      catch (Exception ex)
      {
        ApplicationWindow.OnException(ex);
      }
    }

    public void UploadModificationExecuted(object sender, ExecutedRoutedEventArgs e)
    {
      using (e.CreateTelemetryCommandContext("Upload Modification"))
      {
        try
        {
          if (this.DataContext is PModModification modification)
          {
            modification.Upload();
          }
          e.Handled = true;
        }
        catch (Exception ex)
        {
          ApplicationWindow.OnException(ex);
        }
      }
    }

    private void PhraseTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
      // The typed phrase becomes the placeholder text shown in the French, German and Spanish
      // phrase boxes.
      this.FrenchPhraseWatermarkTextBlock.Text = ((System.Windows.Controls.TextBox)sender).Text;
      this.GermanPhraseWatermarkTextBlock.Text = ((System.Windows.Controls.TextBox)sender).Text;
      this.SpanishPhraseWatermarkTextBlock.Text = ((System.Windows.Controls.TextBox)sender).Text;

      // force update of watermark control
      AdornerLayer.GetAdornerLayer(this.SpanishPhraseTextBox).Update();
      AdornerLayer.GetAdornerLayer(this.FrenchPhraseTextBox).Update();
      AdornerLayer.GetAdornerLayer(this.GermanPhraseTextBox).Update();
    }

    private void EmailTranslationImprovementRequestNavigate(object sender, RequestNavigateEventArgs e)
    {
      try
      {
        var modification = this.DataContext as PModModification;

        // With a forced variation the subject gains a suffix, e.g. variation 2 appends " (2)"
        // after the full identifier; otherwise nothing is appended.
        string variationString = modification.ForceVariation ? " (" + modification.Variation.ToString() + ")" : string.Empty;
        // Uri.EscapeDataString percent-encodes the subject and body so that spaces and line breaks
        // survive inside the mailto URI.
        var link = "mailto:support@app-support.example?subject=Translation%20of%20" + Uri.EscapeDataString(modification.GetFullIdentifier() + variationString);
        link += "&body=" + Uri.EscapeDataString("Language:\r\n" + "Translation:\r\n" + "Comments:\r\n");

        // The link is launched through Process.Start; any failure is reported through
        // ApplicationWindow.OnException.
        Process.Start(link);
      }
      catch (Exception ex)
      {
        ApplicationWindow.OnException(ex);
      }
    }

    /// <summary>
    /// Runs the warning action bound to the clicked element; the casts expect a FrameworkElement
    /// whose DataContext is a PModWarningAction.
    /// </summary>
    private void WarningActionClick(object sender, RoutedEventArgs e)
    {
      ((PModWarningAction)((FrameworkElement)sender).DataContext).Execute();
    }

    private void OnPhraseTextBoxGotFocus(object sender, RoutedEventArgs e)
    {
      var modification = this.DataContext as PModModification;

      // select any pre-existing text when taking focus and linked to identifier
      if (modification.IsPhraseAndIdentifierLinked)
      {
        this.PhraseTextBox.SelectAll();
      }
    }

    private void OnIdentifierTextBoxGotFocus(object sender, RoutedEventArgs e)
    {
      var modification = this.DataContext as PModModification;

      // select any pre-existing text
      // but only when in new modification mode and the identifier is set to its default
      if (modification.IsNewlyCreated && modification.Identifier == "NEW")
      {
        // Selecting the placeholder "NEW" lets the first keystroke replace it.
        this.identifierTextBox.SelectAll();
      }
    }
  }
}
