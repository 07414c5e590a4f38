/*
 * Runs VoicepackUpdater end to end against a copied flight simulator installation. Each test
 * changes the shared DataStorage or its saved voice set settings, runs an update and then reads
 * back the written voicepack.gvp, airlines.cfg or applied state. The constructor copies the
 * installation, registers it as a flight simulator instance, keeps the gvp's bytes and loads the
 * storage from that gvp. Update always saves the storage before the updater runs, then blocks
 * until the updater reports completion or an error. AddTelephony builds modifications out of the
 * recorded Delta audio, so no new recordings are needed.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Jaltavia.EditVoicepack.DataModel;
using Jaltavia.EditVoicepack.DataModel.Gvp;
using Jaltavia.EditVoicepack.DomainModel;
using Jaltavia.EditVoicepack.DomainModel.FlightSimulatorDefinitions;
using Jaltavia.EditVoicepack.DomainModel.UpdateVoicepack;
using Jaltavia.EditVoicepack.InstallerApi;
using Xunit;

namespace Jaltavia.EditVoicepack.Tests
{
    /// <summary>
    /// Each test updates a copy of the stand-in installation in the fresh troubleshooting folder,
    /// which also receives the database and the update settings.
    /// </summary>
    public class UpdaterTests : FreshMachine
    {
        private readonly string installation;
        /// <summary>
        /// Bytes of voicepack.gvp before any update, so restore and cancel tests can demand a
        /// byte-for-byte match.
        /// </summary>
        private readonly byte[] originalGvp;
        /// <summary>
        /// Loaded once from the copied gvp; tests mutate it and every Update call saves it first.
        /// </summary>
        private readonly DataStorage storage;

        public UpdaterTests()
        {
            installation = StandIn.CopyTo(Path.Combine(machine, "FlightSimulator"));
            // Listed as the application lists it, so the update settings see it as a target.
            FlightSimInfo.SetFallbackFlightSimulatorInstallation(installation);
            // Reloaded after setting the fallback, so the instance list includes the copy; the FS9
            // test adds to this same list.
            FlightSimInfo.ReloadFlightSimulatorInstances();
            // Read before the storage loads or any update runs, so it holds the file exactly as
            // copied.
            originalGvp = File.ReadAllBytes(GvpPath);
            storage = FileDataMapper.Load(new GvpHandler(GvpPath, GvpContentIdentifier.FS9));
        }

        private string GvpPath => Path.Combine(installation, "voicepack.gvp");

        [Fact]
        public void Update_WritesTheIncludedModificationsPhraseAndAudio_NotTheExcludedOnes()
        {
            // The hash is computed the way GvpSoundAndPhrase would write the first segment, so
            // written audio can be matched without comparing samples.
            var audioHash = new GvpSoundAndPhrase(null, new ModificationWaveFile(AddTelephony("KOALA AIR"), 0)).WaveFileHash;
            // A disabled modification stays in the storage but must not reach the gvp.
            AddTelephony("QUOKKA AIR").Inclusion = Inclusion.Disabled;

            Update();

            var written = new GvpHandler(GvpPath, GvpContentIdentifier.FS9);
            Assert.Equal("Koala air", written.Identifiers["AIRLINE KOALA AIR"][0][0].Phrase);
            Assert.Equal(audioHash, written.Identifiers["AIRLINE KOALA AIR"][0][0].WaveFileHash);
            Assert.Null(written.Identifiers["AIRLINE QUOKKA AIR"]);
        }

        [Fact]
        public void Update_Unlicensed_AppliesTheEvaluation_Licensed_RemovesIt()
        {
            AddTelephony("KOALA AIR");

            Update(isLicensed: false);
            // An unlicensed update marks the installation as E3EditVoicepack and appends
            // EvaluationReference to phrases. The licensed update that follows on the same
            // installation must replace both.
            Assert.Equal(AppliedEditVoicepack.E3EditVoicepack, new FlightSimInfo(installation).GetAppliedEditVoicepack(GvpContentIdentifier.FS9));
            Assert.Equal("Koala air" + VoicepackUpdater.EvaluationReference, new GvpHandler(GvpPath, GvpContentIdentifier.FS9).Identifiers["AIRLINE KOALA AIR"][0][0].Phrase);

            Update(isLicensed: true);
            Assert.Equal(AppliedEditVoicepack.EditVoicepack, new FlightSimInfo(installation).GetAppliedEditVoicepack(GvpContentIdentifier.FS9));
            Assert.Equal("Koala air", new GvpHandler(GvpPath, GvpContentIdentifier.FS9).Identifiers["AIRLINE KOALA AIR"][0][0].Phrase);
        }

        [Fact]
        public void Update_RestoresTheOriginalOfADeselectedInstallation()
        {
            AddTelephony("KOALA AIR");
            Update();
            // Without this guard, the restore assertion could pass because nothing was ever
            // written.
            Assert.NotEqual(originalGvp, File.ReadAllBytes(GvpPath));

            // Passing an empty selection for an installation that was already updated triggers the
            // restore.
            Update(selected: false);

            Assert.Equal(originalGvp, File.ReadAllBytes(GvpPath));
            Assert.Equal(AppliedEditVoicepack.None, new FlightSimInfo(installation).GetAppliedEditVoicepack(GvpContentIdentifier.FS9));
        }

        [Fact]
        public void Update_WritesTheVoicesAtTheirSavedTempo()
        {
            // Settings are built from the storage, one voice set is changed, and they are saved
            // with DataOnly before Update runs.
            var settings = new UpdateVoicepackSettings(new[] { storage }, UpdateVoicepackSettingsSaveType.UserOnly);
            settings.VoiceSets[0].VoiceSources.First().Tempo = 2f;
            settings.Save(UpdateVoicepackSettingsSaveType.DataOnly);

            Update();

            // The update leaves voicepack.original.gvp beside the gvp, and it still holds the
            // recorded voices.
            var original = new GvpHandler(Path.Combine(installation, "voicepack.original.gvp"), GvpContentIdentifier.FS9).Identifiers["AIRLINE DELTA"][0];
            var written = new GvpHandler(GvpPath, GvpContentIdentifier.FS9).Identifiers["AIRLINE DELTA"][0];
            // Tempo 2 halves the duration, so 1000 recorded samples give about 500, checked within
            // 0.45 to 0.55. Only the first source's tempo changed, so voice 1 keeps its exact
            // length.
            Assert.InRange(written[0].GetWaveFile().SampleLength / (double)original[0].GetWaveFile().SampleLength, 0.45, 0.55);
            Assert.Equal(original[1].GetWaveFile().SampleLength, written[1].GetWaveFile().SampleLength);
        }

        [Fact]
        public void Update_WithAnExtraVariation_AddsEachVoiceAgainAtAHigherPitch()
        {
            var settings = new UpdateVoicepackSettings(new[] { storage }, UpdateVoicepackSettingsSaveType.UserOnly);
            settings.VoiceSets[0].NumberOfVariationsFor32BitSimulators = 1;
            settings.Save(UpdateVoicepackSettingsSaveType.DataOnly);

            Update();

            var written = new GvpHandler(GvpPath, GvpContentIdentifier.FS9);
            // One extra variation for 32-bit simulators doubles the two recorded voices to four,
            // numbered 0 to 3.
            Assert.Equal(new[] { 0, 1, 2, 3 }, written.Voices.Select(GvpVoiceNameCollection.VoiceNumberFromName));
            var delta = written.Identifiers["AIRLINE DELTA"][0];
            // Voice 2 is the raised copy of voice 0, so it is shorter. 1.05 times its length must
            // come within 1% of voice 0's length, e.g. 1000 samples against about 952.
            Assert.InRange(delta[2].GetWaveFile().SampleLength * 1.05 / delta[0].GetWaveFile().SampleLength, 0.99, 1.01);
        }

        [Fact]
        public void Update_OfAnInstallationNotUsingTheVoiceSet_KeepsItsVoicesAsRecorded()
        {
            var settings = new UpdateVoicepackSettings(new[] { storage }, UpdateVoicepackSettingsSaveType.UserOnly);
            settings.VoiceSets[0].VoiceSources.First().Tempo = 2f;
            settings.VoiceSets[0].NumberOfVariationsFor32BitSimulators = 1;
            // With no target simulators, neither the tempo nor the extra variation applies, so
            // there are two voices and the recorded hash.
            settings.VoiceSets[0].TargetFlightSimulators.Clear();
            settings.Save(UpdateVoicepackSettingsSaveType.DataOnly);

            Update();

            var written = new GvpHandler(GvpPath, GvpContentIdentifier.FS9);
            Assert.Equal(2, written.Voices.Count);
            Assert.Equal(storage.GvpHandler.Identifiers["AIRLINE DELTA"][0][0].WaveFileHash, written.Identifiers["AIRLINE DELTA"][0][0].WaveFileHash);
        }

        [Fact]
        public void Update_OfANonSourceInstallation_UsingTheVoiceSet_GetsTheSourcesVoices_ElseKeepsItsOwn()
        {
            var fs9 = Path.Combine(machine, "FS9");
            Directory.CreateDirectory(fs9);
            // An empty fs9.exe and a one-voice gvp make a second FS9 installation that is not the
            // storage's source.
            File.WriteAllText(Path.Combine(fs9, "fs9.exe"), string.Empty);
            GvpHandler.Write(Path.Combine(fs9, "voicepack.gvp"), new[] { "Voice 1 (FS9)" }, new GvpIdentifier[0]);
            var fs9Gvp = File.ReadAllBytes(Path.Combine(fs9, "voicepack.gvp"));
            FlightSimInfo.GetFlightSimulatorInstances().Add(new FlightSimInfo(fs9));
            AddTelephony("KOALA AIR");

            // Only fs9 is selected; the copied installation remains the source.
            Update(folder: fs9);

            var written = new GvpHandler(Path.Combine(fs9, "voicepack.gvp"), GvpContentIdentifier.FS9);
            // The source's voices replace fs9's single voice, and the Delta hash on voice 1 shows
            // the audio came from the source.
            Assert.Equal(storage.GvpHandler.Voices, written.Voices);
            Assert.Equal(storage.GvpHandler.Identifiers["AIRLINE DELTA"][0][1].WaveFileHash, written.Identifiers["AIRLINE DELTA"][0][1].WaveFileHash);
            Assert.NotNull(written.Identifiers["AIRLINE KOALA AIR"]);

            var settings = new UpdateVoicepackSettings(new[] { storage }, UpdateVoicepackSettingsSaveType.UserOnly);
            settings.VoiceSets[0].TargetFlightSimulators.Clear();
            settings.Save(UpdateVoicepackSettingsSaveType.DataOnly);
            Update(folder: fs9);

            // Once the voice set no longer targets fs9, the update restores fs9's own gvp byte for
            // byte.
            Assert.Equal(fs9Gvp, File.ReadAllBytes(Path.Combine(fs9, "voicepack.gvp")));
        }

        [Fact]
        public void Update_WithAirlinesCfg_AddsTheCallSignsAfterTheHighestSection_AndDeselectingRestoresTheFile()
        {
            var airlinesCfg = Path.Combine(installation, "airlines.cfg");
            // The highest section is airline.5, so the added call sign must go into [airline.6].
            File.WriteAllText(airlinesCfg, "[airline.0]\r\ncallsign=SPEED BIRD\r\n\r\n[airline.5]\r\ncallsign=DELTA\r\n");
            var original = File.ReadAllBytes(airlinesCfg);
            AddTelephony("KOALA AIR");

            Update(updateAirlinesCfg: true);
            // The second update checks that an existing call sign is not appended again.
            Update(updateAirlinesCfg: true);

            var lines = File.ReadAllLines(airlinesCfg);
            Assert.Equal(new[] { "[airline.6]", "callsign=KOALA AIR" }, lines.SkipWhile(line => line != "[airline.6]").Take(2));
            Assert.Single(lines, "callsign=KOALA AIR");

            // Deselecting restores airlines.cfg as well as the gvp.
            Update(selected: false);

            Assert.Equal(original, File.ReadAllBytes(airlinesCfg));
        }

        [Fact]
        public void Update_Canceled_WritesNothing()
        {
            AddTelephony("KOALA AIR");

            var updater = Update(cancel: true);

            Assert.True(updater.IsCanceled && updater.IsCompleted);
            Assert.Equal(originalGvp, File.ReadAllBytes(GvpPath));
            // Only voicepack.gvp matches, so a canceled run leaves no backup or other gvp-named
            // file behind.
            Assert.Equal(new[] { "voicepack.gvp" }, Directory.GetFiles(installation, "*.gvp*").Select(Path.GetFileName));
            Assert.Equal(AppliedEditVoicepack.None, new FlightSimInfo(installation).GetAppliedEditVoicepack(GvpContentIdentifier.FS9));
        }

        [Fact]
        public void Update_OfAFolderWithoutSimulator_ReportsAnUpdateError()
        {
            // The machine folder holds no simulator. The error arrives through UpdateError and
            // IsCompleted stays false, yet Update returns because it also waits on UpdateError.
            var updater = Update(folder: machine);

            Assert.IsType<UpdateVoicepackException>(updater.UpdateError);
            Assert.False(updater.IsCompleted);
        }

        [Fact]
        public void ElevatedCopy_RunsTheUpdateItIsHandedUnderItsOwnLicenceCheck_AndHandsBackItsError()
        {
            AddTelephony("KOALA AIR");
            // Saved here because execute bypasses the Update helper, which otherwise does the
            // saving.
            new FileDataMapper().Save(storage, includeBackup: true, isLicensed: true);
            var arguments = Path.Combine(machine, "arguments.xml");
            Func<string, string> execute = folder =>
            {
                // The argument file names the primary installation, the flags, the troubleshooting
                // folder and one Selected folder. ExecuteElevated writes its error text to this
                // path plus ".result".
                File.WriteAllText(arguments, new XElement("ElevatedUpdate", new XAttribute("primary", installation), new XAttribute("updateAirlinesCfg", true),
                    new XAttribute("isLicensed", true), new XAttribute("troubleShootFolder", machine), new XElement("Selected", folder)).ToString());
                VoicepackUpdater.ExecuteElevated(arguments, false);
                return File.ReadAllText(arguments + ".result");
            };

            // An empty result means the elevated run reported no error.
            Assert.Equal(string.Empty, execute(installation));
            // The phrase carries EvaluationReference although isLicensed was passed as true, so
            // the passed flag does not decide it.
            Assert.Equal("Koala air" + VoicepackUpdater.EvaluationReference, new GvpHandler(GvpPath, GvpContentIdentifier.FS9).Identifiers["AIRLINE KOALA AIR"][0][0].Phrase);
            Assert.Contains("callsign=KOALA AIR", File.ReadAllLines(Path.Combine(installation, "airlines.cfg")));

            // An unsupported folder comes back as message text in the result file, not as an
            // exception.
            Assert.StartsWith("The folder \"" + machine + "\" does not contain a supported flight simulator", execute(machine));
        }

        /// <summary>
        /// An included telephony modification whose voice 0 says the first half of "AIRLINE DELTA".
        /// </summary>
        private Modification AddTelephony(string callSign)
        {
            // Every telephony modification reuses Delta's recorded audio as its voice 0 segment.
            var delta = storage.GvpHandler.Identifiers["AIRLINE DELTA"];
            var modification = new Modification(ModificationType.Telephony, callSign, storage, GvpContentIdentifier.FS9) { Phrase = "Koala air" };
            // The segment ends at half the recording, e.g. 20001 samples gives SampleEnd 10000,
            // because the int cast truncates.
            modification.GetSoundSegments(0).Add(new SoundSegment(delta.Text, 0, delta[0][0].WaveFileHash) { SampleEnd = (int)delta[0][0].GetWaveFile().SampleLength / 2 });
            // Added to MyModifications, so the next save and update include it.
            storage.GetSpecialGroup(SpecialGroupType.MyModifications).Modifications.Add(modification);
            return modification;
        }

        /// <summary>
        /// Saves the storage and runs an update of the installation (or <paramref name="folder"/>)
        /// to its end.
        /// </summary>
        private VoicepackUpdater Update(bool isLicensed = true, bool updateAirlinesCfg = false, bool selected = true, bool cancel = false, string folder = null)
        {
            // Saving comes first because the updater works from the saved data and the licence
            // flag given here.
            new FileDataMapper().Save(storage, includeBackup: true, isLicensed: isLicensed);
            var updater = new VoicepackUpdater(installation);
            // The updater reports its end only through PropertyChanged, so the helper waits on
            // this event.
            var ended = new ManualResetEventSlim();
            updater.PropertyChanged += (sender, e) =>
            {
                // Canceled as soon as the updater allows it, as from the wizard's Cancel button.
                if (cancel && e.PropertyName == nameof(VoicepackUpdater.IsCancelAllowed))
                {
                    updater.Cancel();
                }
                // Both properties count as the end, because a failed update never sets
                // IsCompleted.
                if (e.PropertyName == nameof(VoicepackUpdater.IsCompleted) || e.PropertyName == nameof(VoicepackUpdater.UpdateError))
                {
                    ended.Set();
                }
            };
            // An empty folder list is how a deselected installation is expressed; folder defaults
            // to the copied installation.
            updater.Execute(IntPtr.Zero, updateAirlinesCfg, 0, false, selected ? new[] { folder ?? installation } : new string[0], isSilent: true, isLicensed: isLicensed, thirdPartyModsPath: null);
            // The one-minute timeout makes a stuck update fail the test instead of hanging it.
            Assert.True(ended.Wait(TimeSpan.FromMinutes(1)));
            return updater;
        }
    }
}
