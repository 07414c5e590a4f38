/*
 * Checks the audio and voice pack layer through GvpHandler on StandIn.Voicepack, and checks
 * WaveFile round trips with generated sine tones. Each test builds its own data, so the tests
 * share no state.
 */
using System;
using System.Linq;
using Jaltavia.EditVoicepack.DataModel;
using Jaltavia.EditVoicepack.DataModel.Gvp;
using Jaltavia.EditVoicepack.DomainModel.FlightSimulatorDefinitions;
using Xunit;

namespace Jaltavia.EditVoicepack.Tests
{
    public class AudioAndVoicepackTests
    {
        [Fact]
        public void StandInVoicepack_LoadsWithVoicesIdentifiersVariationsAndMarkers()
        {
            // The indexer gives null for an unknown identifier. For a known identifier, the first
            // index selects a variation and the second a voice, as the clearance loop shows.
            var handler = new GvpHandler(StandIn.Voicepack, GvpContentIdentifier.FS9);

            Assert.True(handler.Voices.Count >= 2);
            Assert.All(Enumerable.Range(0, handler.Voices.Count), i => Assert.Equal(i, GvpVoiceNameCollection.VoiceNumberFromName(handler.Voices[i])));
            var types = handler.Identifiers.Select(identifier => Modification.GetModificationTypeFromFullIdentifier(identifier.Text)).ToList();
            Assert.Contains(ModificationType.Telephony, types);
            Assert.Contains(ModificationType.AtcModel, types);
            Assert.Contains(ModificationType.AtcType, types);
            Assert.Contains(ModificationType.Phraseology, types);
            Assert.Null(handler.Identifiers["AIRLINE NOWHERE"]);
            var clearance = handler.Identifiers["agnt_ac_ifr_clearance"];
            Assert.Equal(2, clearance.Count);
            for (var voice = 0; voice < handler.Voices.Count; voice++)
            {
                var recording = clearance[1][voice].GetWaveFile();
                var marker = Assert.Single(recording.WaveMarkers);
                Assert.Equal("callsign", marker.Name);
                // The marker must lie strictly inside the recording, not on its first or last
                // sample.
                Assert.InRange(marker.Position, 1, (int)recording.SampleLength - 1);
            }
        }

        [Fact]
        public void ModificationWaveFile_IsItsSegmentsSampleRangesInOrder()
        {
            var handler = new GvpHandler(StandIn.Voicepack, GvpContentIdentifier.FS9);
            var modification = new Modification(ModificationType.Telephony, "SPEED BIRD", new DataStorage(handler, AtcPhraseologyVariant.LeaveUnchanged), GvpContentIdentifier.FS9);
            // The segment list of voice 1 is changed in place, so the wave file built afterwards
            // sees both segments.
            var segments = modification.GetSoundSegments(1);
            segments.Add(new SoundSegment("AIRLINE DELTA", 0, string.Empty) { SampleEnd = 2000 });
            segments.Add(new SoundSegment("LITERAL_7_MIDDLE", 0, string.Empty) { SampleStart = 300, SampleEnd = 3000 });
            var waveFile = new ModificationWaveFile(modification, 1);
            var rawDataChanges = 0;
            waveFile.PropertyChanged += (sender, e) => rawDataChanges += e.PropertyName == nameof(WaveFile.RawData) ? 1 : 0;

            // Only this change follows the subscription, so exactly one RawData notification is
            // expected. The expected data joins samples 100 to 2000 of the first segment and 300
            // to 3000 of the second.
            segments[0].SampleStart = 100;

            var expected = handler.Identifiers["AIRLINE DELTA"][0][1].GetWaveFile().GetRawData(100, 2000)
                .Concat(handler.Identifiers["LITERAL_7_MIDDLE"][0][1].GetWaveFile().GetRawData(300, 3000));
            Assert.Equal(expected, waveFile.RawData);
            Assert.Equal(1, rawDataChanges);
            Assert.Same(modification.GetWaveMarkers(1), waveFile.WaveMarkers);
        }

        [Fact]
        public void AdpcmImage_DecodesCloseToInputAndKeepsMarkers()
        {
            var samples = Sine(5000, 440, 22050);
            var markers = new WaveMarkerCollection(null);
            new WaveMarker(1200, "callsign", markers);
            new WaveMarker(3400, "route", markers);

            var image = WaveFile.GetAdpcmWaveData(22050, samples, markers);
            var decoded = new WaveFile(image);

            // Byte 20 of the RIFF header is the format tag of the fmt chunk, and 0x11 is the IMA
            // ADPCM tag.
            Assert.Equal(0x11, BitConverter.ToInt16(image, 20));
            Assert.Equal(samples.Length, decoded.RawData.Length);
            var errorPower = samples.Zip(decoded.RawData, (a, b) => Math.Pow(a - b, 2)).Average();
            // With amplitude 10000 the signal power is about 50,000,000, so the mean squared error
            // must stay below about 500,000, which is an RMS error near 707.
            Assert.True(errorPower < samples.Average(s => Math.Pow(s, 2)) / 100, "error above 1 % of the signal power");
            Assert.Equal(new[] { "callsign@1200", "route@3400" }, decoded.WaveMarkers.Select(m => m.Name + "@" + m.Position));
        }

        [Fact]
        public void PcmImage_ParsesBackToSameSamples()
        {
            var samples = Sine(3000, 300, 11025);

            // 16-bit PCM keeps every sample, so the samples must come back unchanged.
            var waveFile = new WaveFile(WaveFile.GetPCMWaveData(11025, 16, samples));

            Assert.Equal(samples, waveFile.RawData);
            Assert.Equal(11025u, waveFile.SamplesPerSecond);
        }

        [Fact]
        public void TempoChange_ShortensByTheFactorAtSamePitchAndRate()
        {
            var samples = Sine(22050, 200, 22050);
            var markers = new WaveMarkerCollection(null);
            new WaveMarker(10000, "callsign", markers);

            // One second at 22050 Hz played 1.25 times faster lasts 0.8 s, checked to three
            // decimals. The marker in the collection passed in is moved in place from 10000 to
            // 8000.
            var faster = new WaveFile(WaveFile.GetPCMWaveData(22050, 16, WaveFile.GetChangedSpeedRawWaveData(samples, 22050, 1.25f, 0, markers)));

            Assert.Equal(22050u, faster.SamplesPerSecond);
            Assert.Equal(0.8, faster.Duration.TotalSeconds, 3);
            Assert.Equal(8000, markers[0].Position);
            // A 200 Hz tone crosses zero about 400 times a second, so a crossing rate equal within
            // 3 % shows the pitch is kept.
            Assert.InRange(ZeroCrossingRate(faster.RawData) / ZeroCrossingRate(samples), 0.97, 1.03);
        }

        private static short[] Sine(int length, double frequency, uint samplesPerSecond)
        {
            // The division by samplesPerSecond is done in double, because the product on its left
            // is already a double.
            return Enumerable.Range(0, length).Select(i => (short)(10000 * Math.Sin(2 * Math.PI * frequency * i / samplesPerSecond))).ToArray();
        }

        private static double ZeroCrossingRate(short[] samples)
        {
            // Counts sign changes between neighbouring samples, with zero counted as non-negative,
            // and divides by the number of samples.
            return samples.Zip(samples.Skip(1), (a, b) => a < 0 != b < 0 ? 1.0 : 0.0).Sum() / samples.Length;
        }
    }
}
