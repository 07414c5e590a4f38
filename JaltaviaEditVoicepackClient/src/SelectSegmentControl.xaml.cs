/*
 * Builds a filterable, sortable list of recorded phrases from a GvpHandler and lets the user
 * preview a phrase or add it to the bound modification. SetGvpHandler must run first. It flattens
 * each identifier's variations into SegmentSelectionData rows, skipping rows without sound or
 * readable text, assigns them as the list source, seeds six sort descriptions and starts building
 * a SearchEngine once the dispatcher is idle. Filter edits are debounced by UpdateFilteredList,
 * which awaits that engine and installs an item filter of matching UniqueIds. Column clicks
 * reorder the seeded sort descriptions, and double-clicks or the Hear button act on a row using
 * VoiceIndex.
 */
using Jaltavia.EditVoicepack.Client.BasicUI;
using Jaltavia.EditVoicepack.Client.PresentationModel;
using Jaltavia.EditVoicepack.Client.PresentationModel.Search;
using Jaltavia.EditVoicepack.DataModel;
using Jaltavia.EditVoicepack.DataModel.Gvp;
using Jaltavia.EditVoicepack.DomainModel;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;

namespace Jaltavia.EditVoicepack.Client
{
  /// <summary>
  /// Lets the user select one of the available phrases to be included in the voice pack modification.
  /// </summary>
  public partial class SelectSegmentControl : UserControl
  {
    /// <summary>
    /// Read-only mode blocks the double-click add only; the Hear button still plays segments.
    /// </summary>
    public static readonly DependencyProperty IsReadOnlyProperty = DependencyProperty.Register("IsReadOnly", typeof(bool), typeof(SelectSegmentControl), new UIPropertyMetadata(false));

    /// <summary>
    /// Selects which voice's entry is used for the wave hash on add and for playback, while Phrase
    /// always reads entry 0.
    /// </summary>
    public static readonly DependencyProperty VoiceIndexProperty = DependencyProperty.Register("VoiceIndex", typeof(int), typeof(SelectSegmentControl), new UIPropertyMetadata(0));

    /// <summary>
    /// One list row: an identifier plus a variation, where -1 marks an identifier that has a single
    /// variation so that no suffix is displayed.
    /// </summary>
    private class SegmentSelectionData
    {
      private readonly int variation;

      private readonly GvpIdentifier gvpIdentifier;

      public SegmentSelectionData(GvpIdentifier gvpIdentifier, int variation)
      {
        this.variation = variation;
        this.gvpIdentifier = gvpIdentifier;
      }

      /// <summary>
      /// Example: identifier text X with variation 2 displays as "X (2)", and with -1 just "X".
      /// </summary>
      public string IdentifierDisplayString { get => variation < 0 ? gvpIdentifier.Text : gvpIdentifier.Text + " (" + variation.ToString() + ")"; }

      public GvpIdentifier Identifier { get => gvpIdentifier; }

      public string Phrase { get => gvpIdentifier[variation < 0 ? 0 : variation][0].Phrase; }

      public int Variation { get => variation < 0 ? 0 : variation; }

      /// <summary>
      /// Packs the identifier id with the variation in the low four bits, e.g. id 5 and variation 3
      /// give 5 &lt;&lt; 4 | 3 = 83; this value keys both the search engine and the list filter.
      /// </summary>
      public uint UniqueId { get => gvpIdentifier.Id << 4 | (uint)Variation; }

      /// <summary>
      /// Gives the SearchEngine two indexed fields per row, named Identifier and Phrase.
      /// </summary>
      public IEnumerable<SearchField> SearchFields
      {
        get
        {
          yield return new SearchField("Identifier", gvpIdentifier.Text, SearchFieldOptions.Index);
          yield return new SearchField("Phrase", Phrase, SearchFieldOptions.Index);
        }
      }
    }

    public SelectSegmentControl()
    {
      // The filter box's tooltip is cast to FrameworkElement so its content model can carry the
      // query syntax hints.
      this.InitializeComponent();
      ((FrameworkElement)this.PhraseFilterTextBox.ToolTip).DataContext =
        new PModToolTipContentWithHints(
          "Filter the list of recordings below.",
          "Limit the search to the phrase:\nPhrase:climb",
          "Search for spaces using double quotes:\n\"circle to\"",
          "Exclude search results:\nroyal -navy",
          "Require both (or more) terms to be present:\n+royal +navy");
    }

    public bool IsReadOnly
    {
      get { return (bool)GetValue(IsReadOnlyProperty); }
      set { SetValue(IsReadOnlyProperty, value); }
    }

    public int VoiceIndex
    {
      get { return (int)GetValue(VoiceIndexProperty); }
      set { SetValue(VoiceIndexProperty, value); }
    }

    GvpHandler gvpHandler;

    /// <summary>
    /// Read-only snapshot shared by the list's ItemsSource and the search engine that is built on a
    /// thread pool thread.
    /// </summary>
    IList<SegmentSelectionData> availableSegments;

    /// <summary>
    /// Cancelled whenever a newer filter edit arrives, ending the previous call's delay or search.
    /// </summary>
    CancellationTokenSource searchCancellationTokenSource = null;

    /// <summary>
    /// Engine build started by SetGvpHandler; each non-empty filter awaits it, so early keystrokes
    /// wait until indexing finishes.
    /// </summary>
    Task<SearchEngine<SegmentSelectionData, uint>> searchEngineTask = null;

    /// <summary>
    /// Incremented on every filter edit, so a call whose captured value is no longer current drops
    /// its result.
    /// </summary>
    int searchSequencer = 0;

    private void OnFilterTextChanged(object sender, TextChangedEventArgs e)
    {
      // The returned task is discarded because UpdateFilteredList catches and reports its own
      // exceptions.
      _ = this.UpdateFilteredList(PhraseFilterTextBox.Text);
    }

    private async Task UpdateFilteredList(string searchTerm)
    {
      try
      {
        // Capturing the incremented counter lets the checks after each await detect that a newer
        // keystroke has superseded this call.
        var taskSequencer = ++searchSequencer;

        if(searchCancellationTokenSource != null)
        {
          // Cancelling ends the older call's delay or search with TaskCanceledException, which the
          // catch below ignores.
          searchCancellationTokenSource.Cancel();
          searchCancellationTokenSource = null;
        }

        if (searchCancellationTokenSource == null)
          searchCancellationTokenSource = new CancellationTokenSource();

        // 500 ms debounce: typing "climb" quickly starts five calls, and only the last one gets
        // past this delay.
        await Task.Delay(500, searchCancellationTokenSource.Token);
        if (taskSequencer != searchSequencer)
          return;

        if(String.IsNullOrWhiteSpace(searchTerm))
        {
          // Blank text removes the filter so that every row shows again, without touching the
          // search engine.
          List.Items.Filter = null;
          return;
        }

        // The first search waits here until the background index is ready.
        var searchEngine = await this.searchEngineTask;
        var resultSet = await searchEngine.Search(searchTerm, searchCancellationTokenSource.Token);
        // Checked again because the search itself can finish after a newer edit has arrived.
        if (taskSequencer != searchSequencer)
          return;

        // A hash set keeps each per-row check in the filter constant time.
        var resultIds = new HashSet<uint>(resultSet.Select(e => e.UniqueId));
        List.Items.Filter = (object o) => resultIds.Contains(((SegmentSelectionData)o).UniqueId);
      }
      catch (Exception ex)
      {
        // Cancellation is the normal outcome for superseded calls, so only other failures are sent
        // to telemetry.
        if (!(ex is TaskCanceledException))
          Telemetry.TrackException(ex);
      }
    }

    /// <summary>
    /// Called when the segment list columns is clicked.
    /// </summary>
    private void SegmentSelectionColumnClickedHandler(object sender, RoutedEventArgs e)
    {
      // try to get the name of the column clicked
      GridViewColumnHeader header = e.OriginalSource as GridViewColumnHeader;
      if (null != header)
      {
        // don't support clicking the playButtonColumn
        if (header.Column != this.playButtonColumn)
        {
          // don't sort the padding column
          if (header.Role != GridViewColumnHeaderRole.Padding)
          {
            // The header text is used as the property name, so it must read Phrase, Identifier or
            // Variation for the First lookups below to find a description.
            string sortBy = header.Column.Header as string;

            ListSortDirection direction = ListSortDirection.Ascending;

            // get primary sort description
            var primarySortDescription = this.List.Items.SortDescriptions.First();

            // toggle sort direction if sorting by same column
            if (primarySortDescription.PropertyName == sortBy && primarySortDescription.Direction == ListSortDirection.Ascending)
              direction = ListSortDirection.Descending;

            // enforce secondary sorting by variation
            if (sortBy == "Identifier")
            {
              // For Identifier, the Variation description with the same direction moves to the
              // front first, so after the Identifier move below it sits second and breaks ties
              // between variations.
              var variationSortDescription = this.List.Items.SortDescriptions
                .First(sd => sd.PropertyName == "Variation" && sd.Direction == direction);
              this.List.Items.SortDescriptions.Remove(variationSortDescription);
              this.List.Items.SortDescriptions.Insert(0, variationSortDescription);
            }

            // remove identical sort description and add to beginning
            {
              // SetGvpHandler seeded one description for each property and direction, so this
              // lookup finds a match for those columns; moving it to index 0 makes it primary, and
              // the rest stay as tie-breakers.
              SortDescription oldSortDescription = this.List.Items.SortDescriptions
                .First(sd => sd.PropertyName == sortBy && sd.Direction == direction);
              this.List.Items.SortDescriptions.Remove(oldSortDescription);
              this.List.Items.SortDescriptions.Insert(0, oldSortDescription);
            }
          }
        }
      }
    }

    internal void SetGvpHandler(GvpHandler newGvpHandler)
    {
      // Must run before the control is used, because it fills the rows, the item source and the
      // sort descriptions that the other handlers rely on.
      this.gvpHandler = newGvpHandler;

      // create client-side representation of available phrase list
      var segments = new List<SegmentSelectionData>(this.gvpHandler.Identifiers.Count);

      foreach (GvpIdentifier identifier in this.gvpHandler.Identifiers)
      {
        // A single-variation identifier is stored with variation -1 so that its display omits the
        // suffix.
        var hasSingleVariation = identifier.Count == 1;
        for (int variation = 0; variation < identifier.Count; variation++)
        {
          // filter for identifiers that don't actually have an associated segment (i.e. sound binding)
          if (identifier[variation][0].SoundOffset == 0)
            continue;

          // filter for identifiers that don't have associated text
          bool hasChars = false;
          // Characters between { and } are skipped, so a phrase like "{x}" is rejected while "{x}
          // climb" is kept, because "c" is a letter outside the braces.
          bool braceEscaped = false;
          foreach (char c in identifier[variation][0].Phrase)
          {
            if (c == '{')
              braceEscaped = true;
            else if (c == '}')
              braceEscaped = false;
            else if (!braceEscaped)
            {
              if (char.IsLetterOrDigit(c))
              {
                hasChars = true;
                break;
              }
            }
          }

          if (!hasChars)
            continue;

          segments.Add(new SegmentSelectionData(identifier, hasSingleVariation ? -1 : variation));
        }
      }
      // This read-only list is also handed to the search engine, which builds its index on another
      // thread.
      this.availableSegments = segments.AsReadOnly();

      var idleTaskCompletionSource = new TaskCompletionSource<bool>();
      // Completes only once the dispatcher reaches ApplicationIdle priority, so indexing waits
      // until higher-priority queued UI work has run.
      Dispatcher.BeginInvoke(new Action(() => idleTaskCompletionSource.SetResult(true)), DispatcherPriority.ApplicationIdle);

      this.searchEngineTask = this.SetupSearchEngine(idleTaskCompletionSource.Task);

      // set up item source
      List.ItemsSource = this.availableSegments;

      // enforce sort order on primary columns
      List.Items.SortDescriptions.Clear();
      // All six property and direction pairs are seeded because the column click handler only
      // reorders existing descriptions and finds them with First.
      List.Items.SortDescriptions.Add(new SortDescription("Phrase", ListSortDirection.Ascending));
      List.Items.SortDescriptions.Add(new SortDescription("Phrase", ListSortDirection.Descending));
      List.Items.SortDescriptions.Add(new SortDescription("Identifier", ListSortDirection.Ascending));
      List.Items.SortDescriptions.Add(new SortDescription("Identifier", ListSortDirection.Descending));
      List.Items.SortDescriptions.Add(new SortDescription("Variation", ListSortDirection.Ascending));
      List.Items.SortDescriptions.Add(new SortDescription("Variation", ListSortDirection.Descending));
    }

    private async Task<SearchEngine<SegmentSelectionData, uint>> SetupSearchEngine(Task idle)
    {
      // After idle plus another 100 ms, the engine is constructed on a thread pool thread so that
      // indexing does not block the UI.
      await idle;
      await Task.Delay(100);

      return await Task.Run(() => new SearchEngine<SegmentSelectionData, uint>(
        this.availableSegments,
        (s) => s.UniqueId,
        (s) => s.SearchFields));
    }

    /// <summary>
    /// Called when a list item is double-clicked, which causes the item to be added to the modification.
    /// </summary>
    private void ItemDoubleClickHandler(object sender, MouseButtonEventArgs e)
    {
      if (!this.IsReadOnly)
      {
        // Expects a selected row and a PModModification DataContext; the new segment links the
        // chosen identifier and variation with the wave hash of this voice's original recording.
        var selection = (SegmentSelectionData)List.SelectedItem;
        // add new sound segment and link to selected phrase
        var modification = (PModModification)this.DataContext;

        modification.GetSoundSegments(this.VoiceIndex).AddNewItem(selection.Identifier, selection.Variation, selection.Identifier[selection.Variation][this.VoiceIndex].WaveFileHash);
      }
    }

    /// <summary>
    /// Called when the Hear button is clicked, which plays the original, unedited sound segment.
    /// </summary>
    private void HearSegmentClickHandler(object sender, RoutedEventArgs e)
    {
      var segmentData = (SegmentSelectionData)((Button)e.OriginalSource).DataContext;
      var gvpIdentifier = segmentData.Identifier;
      var variation = segmentData.Variation;

      // play sound
      SoundPlayerAsync.PlaySound(gvpIdentifier[variation][this.VoiceIndex].GetWaveFile(), null);
      this.List.SelectedItem = segmentData;
    }
  }
}
