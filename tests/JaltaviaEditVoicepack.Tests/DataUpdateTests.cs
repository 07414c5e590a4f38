/*
 * Tests how community data updates are stored and applied. The first test checks that text set
 * through PayloadDecompressed is kept as gzip-compressed bytes in Payload and comes back
 * unchanged. The second test copies the StandIn installation under the machine folder and lists it
 * as the fallback installation. It loads its voice pack into a storage and adds each shipped FS9
 * update's modification to the groups the update names. Then, for each phraseology variant in
 * turn, it saves, runs VoicepackUpdater on the installation and reads back which clearance voice
 * ended up in voicepack.gvp.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using Jaltavia.EditVoicepack.BackendData.ModificationDistribution;
using Jaltavia.EditVoicepack.DataModel;
using Jaltavia.EditVoicepack.DataModel.Gvp;
using Jaltavia.EditVoicepack.DomainModel.FlightSimulatorDefinitions;
using Jaltavia.EditVoicepack.InstallerApi;
using Xunit;

namespace Jaltavia.EditVoicepack.Tests
{
    public class DataUpdateTests : FreshMachine
    {
        [Fact]
        public void PayloadDecompressed_RoundTripsThroughGzipPayload()
        {
            // The "Ü" makes the text non-ASCII, so the round trip also covers how the text is
            // encoded.
            var update = new DataUpdate { PayloadDecompressed = "{\"Title\":\"Übung\"}" };

            // The first two bytes must be the gzip header, which shows that the setter compressed
            // the text.
            Assert.Equal(new byte[] { 0x1f, 0x8b }, update.Payload[..2]);
            // A new DataUpdate that is given only Payload must decompress to the same text, so the
            // result cannot come from text cached by the setter.
            Assert.Equal("{\"Title\":\"Übung\"}", new DataUpdate { Payload = update.Payload }.PayloadDecompressed);
        }

        /// <summary>
        /// The stand-in server's community updates (stubs/Backend/DataUpdates.json), applied as the
        /// client applies them, put a phraseology modification into the ICAO and the FAA group;
        /// the update writes the chosen variant's, and with the phraseology left unchanged neither.
        /// </summary>
        [Fact]
        public void ShippedPhraseologyUpdates_AreWrittenOnlyWithTheirVariant()
        {
            var installation = StandIn.CopyTo(Path.Combine(machine, "FlightSimulator"));
            // Setting the fallback and then reloading lists the copy as the installation that the
            // save and the updater below work on.
            FlightSimInfo.SetFallbackFlightSimulatorInstallation(installation);
            FlightSimInfo.ReloadFlightSimulatorInstances();
            var gvpPath = Path.Combine(installation, "voicepack.gvp");
            var storage = FileDataMapper.Load(new GvpHandler(gvpPath, GvpContentIdentifier.FS9));
            var shipped = JsonNode.Parse(File.ReadAllText(Path.Combine(StandIn.Folder, "..", "Backend", "DataUpdates.json")));
            foreach (var row in shipped["DataUpdatesFS9"].AsArray())
            {
                var modification = JsonSerialization.ReadModificationFromJson(row["Payload"].ToJsonString(), storage, out var groupIds);
                // The same modification instance is added to every group whose Id the update
                // lists, so one modification can sit in several groups.
                storage.Descendents.Where(group => groupIds.Contains(group.Id)).ToList().ForEach(group => group.Modifications.Add(modification));
            }
            // Voice 0 of the clearance's first variation as each variant writes it, taken before an
            // update rewrites the voice pack the modifications' audio is cut from.
            var expected = new[] { "ICAO", "FAA" }.Select(title => storage.Descendents.Single(group => group.Title == title).Modifications.Single())
                .Select(modification => new GvpSoundAndPhrase(modification.Phrase, new ModificationWaveFile(modification, 0)))
                .Append(storage.GvpHandler.Identifiers["AGNT_AC_IFR_CLEARANCE"][0][0])
                .Select(entry => (entry.Phrase, entry.WaveFileHash)).ToList();

            // The order matches expected: ICAO writes entry 0, FAA entry 1, and LeaveUnchanged
            // must write entry 2, the voice the voice pack had before any update.
            var variants = new[] { AtcPhraseologyVariant.Icao, AtcPhraseologyVariant.Faa, AtcPhraseologyVariant.LeaveUnchanged };
            for (var i = 0; i < variants.Length; i++)
            {
                storage.AtcPhraseology = variants[i];
                // The storage is saved before the updater runs, because the updater is given only
                // the installation folder and must find the chosen variant there.
                new FileDataMapper().Save(storage, includeBackup: false, isLicensed: true);
                var updater = new VoicepackUpdater(installation);
                updater.Execute(IntPtr.Zero, false, 0, false, new[] { installation }, isSilent: true, isLicensed: true, thirdPartyModsPath: null);
                // The updater runs in the background. The wait ends on completion or on an error,
                // within one minute; an error then shows up as a mismatch below.
                Assert.True(SpinWait.SpinUntil(() => updater.IsCompleted || updater.UpdateError != null, TimeSpan.FromMinutes(1)));

                // A new GvpHandler reads the file the update wrote, rather than the storage's
                // handler, which was loaded before the update.
                var written = new GvpHandler(gvpPath, GvpContentIdentifier.FS9).Identifiers["AGNT_AC_IFR_CLEARANCE"][0][0];
                Assert.Equal(expected[i], (written.Phrase, written.WaveFileHash));
            }
        }
    }
}
