/*
 * Previews how each voice of a voice set sounds at its chosen tempo. A test button click toggles a
 * preview: it stops whatever is pending or playing and, unless the same button was clicked again,
 * starts a new one. StartPlayBack finds the voice and waits briefly. A worker thread then has
 * BuildWaveData assemble a randomly filled phrase, joins and re-speeds it, and wraps it as 16-bit
 * PCM, which SoundPlayerAsync plays. The fields runningSoundButton, the cancellation token source,
 * random and samplesPerSecond are shared between clicks, slider moves and the worker, and moving a
 * slider restarts the matching voice's preview.
 */
using Jaltavia.EditVoicepack.Client.PresentationModel.UpdateVoicepack;
using Jaltavia.EditVoicepack.DataModel;
using Jaltavia.EditVoicepack.DataModel.Collections;
using Jaltavia.EditVoicepack.DataModel.Gvp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace Jaltavia.EditVoicepack.Client.UpdateVoicepackWizard
{
  /// <summary>
  /// Interaction logic for UpdateVoicepackVoiceSetSpeedPage.xaml
  /// </summary>
  public partial class UpdateVoicepackVoiceSetSpeedPage
  {
    public UpdateVoicepackVoiceSetSpeedPage()
    {
      InitializeComponent();
    }


    /// <summary>
    /// The DataContext must be a PModUpdateVoicepackVoiceSet; it is read before work leaves the UI
    /// thread, because DataContext is a dependency property.
    /// </summary>
    private PModUpdateVoicepackVoiceSet VoiceSet => (PModUpdateVoicepackVoiceSet)DataContext;

    Task setupSoundPlaybackTask;
    /// <summary>
    /// Replaced each time a preview starts, so StopPlayback cancels only the most recent preview's
    /// work.
    /// </summary>
    CancellationTokenSource stopSetupSoundPlaybackCancellationTokenSource;
    /// <summary>
    /// Button whose preview is pending or playing, or null when idle; clicking it again counts as a
    /// stop request.
    /// </summary>
    Button runningSoundButton = null;

    /// <summary>
    /// Sample rate of the wave last loaded by BuildWaveData; it is read under the lock on random
    /// together with the built chunks.
    /// </summary>
    uint samplesPerSecond = 0;
    Random random = new Random();


    private void TestVoiceButtonClickEventHandler(object sender, RoutedEventArgs e)
    {
      var btn = (Button)sender;
      bool isCancelRequest = false;
      // A second click on the running button only stops it; a click on another button stops the
      // old preview and then starts a new one.
      if (runningSoundButton == btn)
        isCancelRequest = true;

      StopPlayback();
      if (!isCancelRequest)
      {
        setupSoundPlaybackTask = StartPlayBack(btn);
      }
    }

    private async Task StartPlayBack(Button button)
    {
      // Relies on the button content being a Grid whose third child is the Image used as the
      // playing indicator.
      Image img = ((Grid)button.Content).Children[2] as Image;
      img.Opacity = 1.0;

      runningSoundButton = button;

      stopSetupSoundPlaybackCancellationTokenSource = new CancellationTokenSource();

      string voicename = (string)button.Tag;
      int voiceIndex = -1;
      PModUpdateVoicepackVoiceSource voiceSouce = null;
      // The button's Tag holds the voice name; the loop stops at the first voiceList item with
      // that Name, so voiceIndex and voiceSouce describe the same voice.
      for (int i = 0; i < voiceList.Items.Count; i++)
      {
        voiceSouce = (PModUpdateVoicepackVoiceSource)voiceList.Items[i];
        if (voiceSouce.Name == voicename)
        {
          voiceIndex = i;
          break;
        }
      }

      // The token and the GvpHandler are captured here on the UI thread, because the worker must
      // not read DataContext and a later preview replaces the token source field.
      var cancellationToken = stopSetupSoundPlaybackCancellationTokenSource.Token;
      var gvpHandler = VoiceSet.GvpHandler;

      try
      {
        // A short cancellable pause gives a quick second click or slider move the chance to cancel
        // before any wave data is built.
        await Task.Delay(100, cancellationToken);
      }
      catch (TaskCanceledException)
      {
        // Cancelled before anything played: the indicator goes out, and the button no longer
        // counts as running unless another preview has started since.
        img.Opacity = 0;
        if (runningSoundButton == button)
          runningSoundButton = null;
        return;
      }

      var task = Task.Run(() =>
      {
        List<short[]> rawChunks;
        uint samplesPerSecond;
        // One build at a time: a cancelled build may still run, and both share the Random and
        // the rate that BuildWaveData sets.
        lock (random)
        {
          rawChunks = BuildWaveData(gvpHandler, voiceIndex, "AGNT_AC_IFR_CLEARANCE");
          samplesPerSecond = this.samplesPerSecond;
        }

        // Cancellation is polled between stages and ends the work with null instead of an
        // exception, which the code below treats like a failed build.
        if (cancellationToken.IsCancellationRequested)
        {
          return null;
        }

        var wholeRawData = WaveFile.CombineRawWaveData(rawChunks.ToArray(), true);
        if (cancellationToken.IsCancellationRequested)
        {
          return null;
        }

        // Applies the voice's PlayTempo to the combined samples at the rate taken from
        // BuildWaveData, passing an empty marker collection.
        var newRawData = WaveFile.GetChangedSpeedRawWaveData(wholeRawData, samplesPerSecond, voiceSouce.PlayTempo, 0, new WaveMarkerCollection(null));

        if (cancellationToken.IsCancellationRequested)
        {
          return null;
        }

        // Wraps the re-speeded samples as 16-bit PCM data at the same rate.
        var result = WaveFile.GetPCMWaveData(samplesPerSecond, 16, newRawData);

        if (cancellationToken.IsCancellationRequested)
        {
          return null;
        }

        return new WaveFile(result);
      });
      WaveFile waveFile = null;
      try
      {
        waveFile = await task;
      }
      catch (Exception exception)
      {
        // A failed build is shown in a dialog owned by this page's window; waveFile stays null, so
        // it is then handled like a cancellation.
        ExceptionDialog.Show(Window.GetWindow(this), exception);
      }
      if (waveFile == null)
      {
        img.Opacity = 0;
        // The running button is cleared only if it is still this one, since a newer preview may
        // have taken it over.
        if (runningSoundButton == button)
          runningSoundButton = null;
        return;
      }

      // When playback finishes, the callback turns the indicator off and marks no button as
      // running.
      SoundPlayerAsync.PlaySound(waveFile, delegate
      {
        img.Opacity = 0;
        runningSoundButton = null;
      });

    }

    /// <summary>
    /// Cancels the pending build of the latest preview and stops any sound already playing; the
    /// indicator is reset by the cancelled StartPlayBack, not here.
    /// </summary>
    private void StopPlayback()
    {
      if (stopSetupSoundPlaybackCancellationTokenSource != null)
      {
        stopSetupSoundPlaybackCancellationTokenSource.Cancel();
      }

      SoundPlayerAsync.Stop();
    }

    /// <summary>
    /// Picks one of identifiers at random and returns the raw sample chunks of a random recorded
    /// variant of it, spoken by the voice at voiceIndex. Each wave marker in that recording is
    /// filled by a recursive call for the matching phrase. An empty identifier yields no chunks, so
    /// in the lists with nine digits and three empty strings a digit is left out 3 times in 12.
    /// </summary>
    List<short[]> BuildWaveData(GvpHandler gvpHandler, int voiceIndex, params string[] identifiers)
    {
      var identifier = "";

      identifier = identifiers[random.Next(identifiers.Length)];
      if (string.IsNullOrEmpty(identifier))
        return new List<short[]>();

      // Chooses one variant of the phrase at random and takes the sound for the given voice from
      // it.
      var gvpIdentifier = gvpHandler.Identifiers[identifier];

      int index = random.Next(gvpIdentifier.Count);

      var gvpSoundAndPhrase = gvpIdentifier[index][voiceIndex];
      var file = gvpSoundAndPhrase.GetWaveFile();
      // Every nested call overwrites this, so the rate left at the end is that of the last file
      // loaded, and the caller uses it for the whole clip.
      samplesPerSecond = file.SamplesPerSecond;
      var rawChunks = new List<short[]>();
      int lastPosition = 0;
      // Splits the recording at each marker in the order given, so positions must rise: markers at
      // 1000 and 5000 in an 8000-sample file give audio 0 to 1000, fill, 1000 to 5000, fill, then
      // 5000 to the end.
      foreach (var waveMarker in file.WaveMarkers)
      {
        rawChunks.Add(file.GetRawData((uint)lastPosition, (uint)waveMarker.Position));
        lastPosition = waveMarker.Position;

        var markerChunks = new List<short[]>();
        if (waveMarker.Name == "callsign")
        {
          markerChunks.AddRange(BuildWaveData(gvpHandler, voiceIndex, "AIRLINE SCANDINAVIAN", "AIRLINE SPEED BIRD", "AIRLINE DELTA", "AIRLINE UNITED", "AIRLINE KLM", "AIRLINE SINGAPORE"));
          markerChunks.AddRange(BuildWaveData(gvpHandler, voiceIndex, "LITERAL_1_MIDDLE", "LITERAL_2_MIDDLE", "LITERAL_3_MIDDLE", "LITERAL_4_MIDDLE", "LITERAL_5_MIDDLE", "LITERAL_6_MIDDLE", "LITERAL_7_MIDDLE", "LITERAL_8_MIDDLE", "LITERAL_9_MIDDLE"));
          markerChunks.AddRange(BuildWaveData(gvpHandler, voiceIndex, "LITERAL_1_MIDDLE", "LITERAL_2_MIDDLE", "LITERAL_3_MIDDLE", "LITERAL_4_MIDDLE", "LITERAL_5_MIDDLE", "LITERAL_6_MIDDLE", "LITERAL_7_MIDDLE", "LITERAL_8_MIDDLE", "LITERAL_9_MIDDLE", "", "", ""));
          markerChunks.AddRange(BuildWaveData(gvpHandler, voiceIndex, "LITERAL_1_MIDDLE", "LITERAL_2_MIDDLE", "LITERAL_3_MIDDLE", "LITERAL_4_MIDDLE", "LITERAL_5_MIDDLE", "LITERAL_6_MIDDLE", "LITERAL_7_MIDDLE", "LITERAL_8_MIDDLE", "LITERAL_9_MIDDLE", "", "", ""));
        }
        else if (waveMarker.Name == "airport_destination")
        {
          markerChunks.AddRange(BuildWaveData(gvpHandler, voiceIndex, "AIRPORT EKCH", "AIRPORT KATL", "AIRPORT EHAM", "AIRPORT EGLL", "AIRPORT RJTT", "AIRPORT KORD", "AIRPORT KIAD"));
        }
        else if (waveMarker.Name == "route")
        {
          markerChunks.AddRange(BuildWaveData(gvpHandler, voiceIndex, "ROUTE"));
        }
        else if(waveMarker.Name == "altitude_new")
        {
          markerChunks.AddRange(BuildWaveData(gvpHandler, voiceIndex, "ALT_EVEN_5000", "ALT_EVEN_6000", "ALT_EVEN_7000", "ALT_EVEN_8000"));
        }
        else if (waveMarker.Name == "frequency_departure")
        {
          markerChunks.AddRange(BuildWaveData(gvpHandler, voiceIndex, "LITERAL_1_INITIAL"));
          markerChunks.AddRange(BuildWaveData(gvpHandler, voiceIndex, "LITERAL_1_MIDDLE"));
          markerChunks.AddRange(BuildWaveData(gvpHandler, voiceIndex, "LITERAL_7_TRAILING", "LITERAL_8_TRAILING", "LITERAL_9_TRAILING"));
          markerChunks.AddRange(BuildWaveData(gvpHandler, voiceIndex, "POINT"));
          markerChunks.AddRange(BuildWaveData(gvpHandler, voiceIndex, "LITERAL_1_TRAILING", "LITERAL_2_TRAILING", "LITERAL_3_TRAILING", "LITERAL_4_TRAILING", "LITERAL_5_TRAILING", "LITERAL_6_TRAILING", "LITERAL_7_TRAILING", "LITERAL_8_TRAILING", "LITERAL_9_TRAILING"));
        }
        else if (waveMarker.Name == "squawk_new")
        {
          markerChunks.AddRange(BuildWaveData(gvpHandler, voiceIndex, "LITERAL_3_TRAILING", "LITERAL_4_TRAILING", "LITERAL_5_TRAILING", "LITERAL_6_TRAILING"));

          markerChunks.AddRange(BuildWaveData(gvpHandler, voiceIndex, "LITERAL_1_TRAILING", "LITERAL_2_TRAILING", "LITERAL_3_TRAILING", "LITERAL_4_TRAILING", "LITERAL_5_TRAILING", "LITERAL_6_TRAILING", "LITERAL_7_TRAILING"));
          markerChunks.AddRange(BuildWaveData(gvpHandler, voiceIndex, "LITERAL_1_TRAILING", "LITERAL_2_TRAILING", "LITERAL_3_TRAILING", "LITERAL_4_TRAILING", "LITERAL_5_TRAILING", "LITERAL_6_TRAILING", "LITERAL_7_TRAILING"));
          markerChunks.AddRange(BuildWaveData(gvpHandler, voiceIndex, "LITERAL_1_TRAILING", "LITERAL_2_TRAILING", "LITERAL_3_TRAILING", "LITERAL_4_TRAILING", "LITERAL_5_TRAILING", "LITERAL_6_TRAILING", "LITERAL_7_TRAILING"));
        }
        else
        {
          // An unknown marker name stops the whole build, and the exception reaches the
          // ExceptionDialog in StartPlayBack.
          throw new NotImplementedException("Lookup needed for " + waveMarker.Name);
        }
        if (markerChunks != null)
          rawChunks.AddRange(markerChunks);
      }
      // The tail after the last marker, or the whole recording when it has no markers.
      rawChunks.Add(file.GetRawData((uint)lastPosition, (uint)file.RawData.Length));

      return rawChunks;
    }

    private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
      var slider = (Slider)sender;

      // With Shift held, the rounded value goes to every voice, so 102.6 becomes 103 for all of
      // them.
      if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
      {
        var newValue = (int)Math.Round(slider.Value);
        foreach (PModUpdateVoicepackVoiceSource voiceSource in VoiceSet.VoiceSources)
        {
          voiceSource.DisplayTempo = newValue;

        }
      }

      // Restarts only the preview of the voice whose slider moved, so the new tempo is heard.
      if (runningSoundButton != null && runningSoundButton.Tag == slider.Tag)
      {
        var btn = runningSoundButton;
        StopPlayback();
        // The restart is queued on the dispatcher so it runs after this handler returns, once
        // cancellation of the old preview has been requested.
        Dispatcher.BeginInvoke(new Action(() => StartPlayBack(btn)));
      }
    }
  }
}
