/*
 * Parses RIFF/WAVE images into a short array of samples plus markers, and writes samples back as
 * PCM or IMA-ADPCM images. The reader walks the chunks after the 12-byte RIFF header and collects
 * the format, sample count, data, cue positions and labels. It then decodes the samples and
 * creates markers sorted by position. The writers build the chunk tree through WriteWave and
 * WriteChunk, and the static helpers work on raw sample arrays so callers can transform audio
 * before wrapping it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Jaltavia.EditVoicepack.DataModel
{
    /// <summary>
    /// A mono recording in memory (16-bit samples, their rate and named markers), with the audio
    /// utilities of the program: RIFF/WAVE images in PCM and IMA-ADPCM (markers as "cue " and
    /// "LIST"/"adtl"/"labl" chunks), splicing and a tempo change that keeps the pitch.
    /// </summary>
    public class WaveFile
    {
        /// <summary>
        /// This is the WAVE format tag for IMA-ADPCM; the reader treats any other tag as 16-bit
        /// PCM.
        /// </summary>
        private const short AdpcmFormat = 0x11;

        /// <summary>
        /// IMA-ADPCM step sizes, indexed by the adaptive index that DecodeAdpcmNibble keeps within
        /// the table's bounds.
        /// </summary>
        private static readonly int[] AdpcmStepTable =
        {
            7, 8, 9, 10, 11, 12, 13, 14, 16, 17, 19, 21, 23, 25, 28, 31, 34, 37, 41, 45, 50, 55, 60,
            66, 73, 80, 88, 97, 107, 118, 130, 143, 157, 173, 190, 209, 230, 253, 279, 307, 337, 371,
            408, 449, 494, 544, 598, 658, 724, 796, 876, 963, 1060, 1166, 1282, 1411, 1552, 1707,
            1878, 2066, 2272, 2499, 2749, 3024, 3327, 3660, 4026, 4428, 4871, 5358, 5894, 6484, 7132,
            7845, 8630, 9493, 10442, 11487, 12635, 13899, 15289, 16818, 18500, 20350, 22385, 24623,
            27086, 29794, 32767,
        };

        /// <summary>
        /// The change to the step index per nibble magnitude (its low three bits): small codes
        /// lower the index by 1, larger ones raise it by 2 to 8.
        /// </summary>
        private static readonly int[] AdpcmIndexTable = { -1, -1, -1, -1, 2, 4, 6, 8 };

        /// <summary>
        /// An empty recording (no samples, rate 0, no markers).
        /// </summary>
        protected internal WaveFile()
        {
            // RawData starts non-null so SampleLength and Duration work on an empty recording.
            this.RawData = new short[0];
            this.WaveMarkers = new WaveMarkerCollection(this);
        }

        /// <summary>
        /// Reads a RIFF/WAVE image: mono 16-bit PCM or IMA-ADPCM, with its markers in position
        /// order.
        /// </summary>
        public WaveFile(byte[] waveData)
            : this()
        {
            var cuePositions = new Dictionary<int, int>();
            var labels = new Dictionary<int, string>();
            int format = 0, blockAlign = 0, sampleCount = 0;
            byte[] data = null;
            var reader = new BinaryReader(new MemoryStream(waveData));
            // This skips the RIFF header ("RIFF", size, "WAVE"); the outer size is not checked.
            reader.BaseStream.Position = 12;
            // Every chunk needs 8 header bytes, so a trailing fragment shorter than that ends the
            // loop.
            while (reader.BaseStream.Position + 8 <= reader.BaseStream.Length)
            {
                var id = Encoding.ASCII.GetString(reader.ReadBytes(4));
                var size = reader.ReadInt32();
                // Chunks are padded to an even length. For example, size 5 read at position 20
                // gives next = 20 + 5 + 1 = 26.
                var next = reader.BaseStream.Position + size + (size & 1);
                switch (id)
                {
                    case "fmt ":
                        // This reads the tag, skips the channel count, reads the rate, skips the
                        // byte rate and reads the block align. Bits per sample and any extra bytes
                        // are passed over by the jump to next.
                        format = reader.ReadInt16();
                        reader.ReadInt16();
                        this.SamplesPerSecond = reader.ReadUInt32();
                        reader.ReadInt32();
                        blockAlign = reader.ReadInt16();
                        break;
                    case "fact":
                        // fact holds the decoded sample count. Without it, sampleCount stays 0 and
                        // the ADPCM path keeps no samples.
                        sampleCount = reader.ReadInt32();
                        break;
                    case "data":
                        data = reader.ReadBytes(size);
                        break;
                    case "cue ":
                        // Each cue point is 24 bytes: the id, 16 skipped bytes (position, chunk
                        // id, chunk start, block start), then the sample offset used as the
                        // position.
                        for (var count = reader.ReadInt32(); count > 0; count--)
                        {
                            var cueId = reader.ReadInt32();
                            reader.ReadBytes(16);
                            cuePositions[cueId] = reader.ReadInt32();
                        }
                        break;
                    case "LIST":
                        // This skips the list type and scans the sub-chunks, reading only labl and
                        // stepping over the rest.
                        reader.ReadBytes(4);
                        while (reader.BaseStream.Position + 8 <= next)
                        {
                            var subId = Encoding.ASCII.GetString(reader.ReadBytes(4));
                            var subSize = reader.ReadInt32();
                            var subNext = reader.BaseStream.Position + subSize + (subSize & 1);
                            if (subId == "labl")
                            {
                                var labelId = reader.ReadInt32();
                                // labl content is the cue id followed by a zero-terminated UTF-8
                                // string, and the trailing zeros are trimmed.
                                labels[labelId] = Encoding.UTF8.GetString(reader.ReadBytes(subSize - 4)).TrimEnd('\0');
                            }
                            reader.BaseStream.Position = subNext;
                        }
                        break;
                }
                // Jumping to next after every chunk ignores any bytes a case left unread and skips
                // unknown chunks.
                reader.BaseStream.Position = next;
            }

            if (format == AdpcmFormat)
            {
                this.RawData = DecodeAdpcm(data, blockAlign, sampleCount);
            }
            else
            {
                // Two bytes make one little-endian sample, so an odd trailing byte is dropped.
                this.RawData = new short[data.Length / 2];
                Buffer.BlockCopy(data, 0, this.RawData, 0, this.RawData.Length * 2);
            }

            // Markers are created in position order. A cue without a label gets an empty name, and
            // a label without a cue is dropped.
            foreach (var cue in cuePositions.OrderBy(c => c.Value))
            {
                new WaveMarker(cue.Value, labels.TryGetValue(cue.Key, out var name) ? name : string.Empty, this.WaveMarkers);
            }
        }

        public uint SamplesPerSecond { get; protected set; }

        /// <summary>
        /// All samples. Callers treat the array as read-only.
        /// </summary>
        public short[] RawData { get; protected set; }

        public uint SampleLength => (uint)this.RawData.Length;

        /// <summary>
        /// Ticks = samples × 10,000,000 / rate; for example, 22050 samples at 22050 Hz give one
        /// second. A rate of 0 gives zero instead of dividing by it.
        /// </summary>
        public TimeSpan Duration => TimeSpan.FromTicks(this.SamplesPerSecond == 0 ? 0 : this.SampleLength * TimeSpan.TicksPerSecond / this.SamplesPerSecond);

        public WaveMarkerCollection WaveMarkers { get; protected set; }

        /// <summary>
        /// A copy of the samples [start, end); end is clamped to the length, start &gt;= end gives
        /// an empty array.
        /// </summary>
        public short[] GetRawData(uint start, uint end)
        {
            // For example, start 10 and end 100 on 50 samples: end becomes 50 and 40 samples are
            // copied.
            end = Math.Min(end, this.SampleLength);
            var result = new short[start < end ? end - start : 0];
            Array.Copy(this.RawData, start, result, 0, result.Length);
            return result;
        }

        /// <summary>
        /// A PCM RIFF/WAVE image of the recording (without markers) that PlaySound can play.
        /// </summary>
        public byte[] GetPcmWaveData(int bitsPerSample)
        {
            return GetPCMWaveData(this.SamplesPerSecond, bitsPerSample, this.RawData);
        }

        public WaveFileThreadSafeDataSnapshot GetThreadSafeSnapshot()
        {
            // The current array and rate are passed on, with the rate narrowed to int.
            return new WaveFileThreadSafeDataSnapshot(this.RawData, (int)this.SamplesPerSecond);
        }

        /// <summary>
        /// A 16-bit PCM RIFF/WAVE image of the samples; the callers ask for 16 bits per sample.
        /// </summary>
        public static byte[] GetPCMWaveData(uint samplesPerSecond, int bitsPerSample, short[] rawData)
        {
            // The samples are copied in host byte order, which on little-endian machines matches
            // the WAVE layout.
            var data = new byte[rawData.Length * 2];
            Buffer.BlockCopy(rawData, 0, data, 0, data.Length);
            return WriteWave(w =>
            {
                // The fmt fields are tag 1 (PCM), one channel, the rate, byte rate = rate × 2,
                // block align 2 and 16 bits.
                w.Write((short)1);
                w.Write((short)1);
                w.Write(samplesPerSecond);
                w.Write(samplesPerSecond * 2);
                w.Write((short)2);
                w.Write((short)16);
            }, rawData.Length, data, null);
        }

        /// <summary>
        /// A mono IMA-ADPCM RIFF/WAVE image (format 0x11) of the samples; <paramref name="waveMarkers"/>,
        /// when not null, go into "cue " and "LIST"/"adtl"/"labl" chunks.
        /// </summary>
        public static byte[] GetAdpcmWaveData(uint samplesPerSecond, short[] rawData, WaveMarkerCollection waveMarkers)
        {
            // The block sizes Windows uses for these rates.
            var blockAlign = samplesPerSecond <= 11025 ? 256 : samplesPerSecond <= 22050 ? 512 : 1024;
            // The 4-byte block header holds one sample and every further byte holds two. For
            // example, 512-byte blocks hold (512 − 4) × 2 + 1 = 1017 samples.
            var samplesPerBlock = ((blockAlign - 4) * 2) + 1;
            // Ceiling division, so the last block is filled out with encoded zero samples; empty
            // input gives no blocks.
            var blockCount = (rawData.Length + samplesPerBlock - 1) / samplesPerBlock;
            var data = new byte[blockCount * blockAlign];
            // The step index carries across blocks, and each header records it so decoding can
            // restart there.
            var index = 0;
            for (var block = 0; block < blockCount; block++)
            {
                var start = block * samplesPerBlock;
                var offset = block * blockAlign;
                // A block's first sample is stored exactly, little-endian, in the header's first
                // two bytes.
                int predictor = rawData[start];
                data[offset] = (byte)predictor;
                data[offset + 1] = (byte)(predictor >> 8);
                // Byte 3 of the header stays zero.
                data[offset + 2] = (byte)index;
                for (var i = 1; i < samplesPerBlock; i++)
                {
                    // Past the end of the input, the encoder aims at zero.
                    var difference = (start + i < rawData.Length ? rawData[start + i] : 0) - predictor;
                    var step = AdpcmStepTable[index];
                    // The sign goes in bit 3. The magnitude is found by comparing against step,
                    // step/2 and step/4 in turn. For example, with step 16 and difference 21: 21 ≥
                    // 16 sets 4 (5 left), 5 < 8, and 5 ≥ 4 sets 1, so the nibble is 5.
                    var nibble = difference < 0 ? 8 : 0;
                    difference = Math.Abs(difference);
                    for (var bit = 4; bit > 0; bit >>= 1, step >>= 1)
                    {
                        if (difference >= step)
                        {
                            nibble |= bit;
                            difference -= step;
                        }
                    }
                    // Running the decoder on each nibble keeps the encoder's predictor and index
                    // equal to what a decoder will rebuild, so rounding errors do not build up.
                    DecodeAdpcmNibble(nibble, ref predictor, ref index);
                    // Sample i goes into byte (i − 1)/2 after the header, low nibble first, so
                    // samples 1 and 2 share offset + 4. The array starts zeroed, which is what
                    // makes |= correct.
                    data[offset + 4 + ((i - 1) / 2)] |= (byte)(nibble << ((i - 1) % 2 * 4));
                }
            }

            return WriteWave(w =>
            {
                w.Write(AdpcmFormat);
                w.Write((short)1);
                w.Write(samplesPerSecond);
                // The average byte rate is rate × block size / samples per block.
                w.Write((uint)(samplesPerSecond * blockAlign / samplesPerBlock));
                w.Write((short)blockAlign);
                // Bits per sample is 4, followed by 2 extra bytes that hold the samples per block.
                w.Write((short)4);
                w.Write((short)2);
                w.Write((short)samplesPerBlock);
            }, rawData.Length, data, waveMarkers);
        }

        /// <summary>
        /// The chunks joined in order (the flag is ignored).
        /// </summary>
        public static short[] CombineRawWaveData(short[][] rawChunks, bool unknownBool)
        {
            // For example, chunks of 3 and 2 samples give 5 samples, with the first chunk first.
            return rawChunks.SelectMany(chunk => chunk).ToArray();
        }

        /// <summary>
        /// The samples played <paramref name="tempo"/> times as fast (1.25 = 25 % faster, so
        /// 1/1.25 of the length) at the same pitch, by a waveform-similarity overlap-add time
        /// stretch; every marker position in <paramref name="waveMarkers"/> is scaled the same way.
        /// The int argument is ignored.
        /// </summary>
        public static short[] GetChangedSpeedRawWaveData(short[] rawData, uint samplesPerSecond, float tempo, int unknownInt, WaveMarkerCollection waveMarkers)
        {
            // The markers are changed in place, before any audio work. For example, position 1000
            // at tempo 1.25 becomes 800.
            foreach (var marker in waveMarkers)
            {
                marker.Position = (int)(marker.Position / tempo);
            }

            // 40 ms Hann windows at half overlap (they sum to 1); each next window is taken from
            // within 10 ms of its nominal place where it best continues the previous one
            // (normalised cross-correlation; the nominal place wins a tie).
            int frame = (int)samplesPerSecond / 50 * 2, hop = frame / 2, seek = hop / 2;
            // At 22050 Hz, frame = 22050 / 50 × 2 = 882, hop 441 and seek 220. The output length
            // is the input divided by tempo, so 10000 samples at 1.25 give 8000.
            var length = (int)Math.Round(rawData.Length / tempo);
            // One extra frame of room lets the last window be added without bounds checks; it is
            // cut off at the end.
            var output = new float[length + frame];
            // Reads outside the input count as silence, so windows may start before 0 or run past
            // the end.
            float Sample(int i) => i >= 0 && i < rawData.Length ? rawData[i] : 0f;
            var previous = 0;
            // The score correlates the hop samples that follow the previous window's midpoint with
            // the candidate's first hop. Energy starts at 1 so a silent candidate does not divide
            // by zero.
            double Score(int candidate)
            {
                double product = 0, energy = 1;
                for (var n = 0; n < hop; n++)
                {
                    product += Sample(previous + hop + n) * Sample(candidate + n);
                    energy += Sample(candidate + n) * Sample(candidate + n);
                }
                return product / Math.Sqrt(energy);
            }
            // The loop starts one hop early so output [0, hop) gets the falling half of a window;
            // together with the rising half of the window at 0, the weights sum to 1.
            for (var position = -hop; position < length; position += hop)
            {
                // This is the input place that matches this output position; for example, 441 at
                // tempo 1.25 gives 551.
                var nominal = (int)Math.Round(position * tempo);
                var best = nominal;
                var bestScore = Score(nominal);
                // The search is skipped for the first window, which has no earlier window to
                // match.
                for (var candidate = nominal - seek; position > -hop && candidate <= nominal + seek; candidate++)
                {
                    var score = Score(candidate);
                    if (score > bestScore)
                    {
                        bestScore = score;
                        best = candidate;
                    }
                }
                // Starting n at −position leaves out window samples that would land before output
                // 0.
                for (var n = Math.Max(0, -position); n < frame; n++)
                {
                    output[position + n] += Sample(best + n) * (float)(0.5 - (0.5 * Math.Cos(2 * Math.PI * n / frame)));
                }
                // The next Score continues from the chosen start, not from the nominal one.
                previous = best;
            }
            // Values are rounded and clamped to the 16-bit range, and the extra tail is dropped.
            return output.Take(length).Select(v => (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, Math.Round(v)))).ToArray();
        }

        private static short[] DecodeAdpcm(byte[] data, int blockAlign, int sampleCount)
        {
            // Two samples per byte is an upper bound, so the list never grows.
            var samples = new List<short>(data.Length * 2);
            for (var offset = 0; offset < data.Length; offset += blockAlign)
            {
                // The block header is the first sample (little-endian int16) followed by the step
                // index in byte 2; byte 3 is skipped.
                int predictor = BitConverter.ToInt16(data, offset);
                int index = data[offset + 2];
                samples.Add((short)predictor);
                // The last block may be shorter than blockAlign, and the Min stops the loop at the
                // end of the data.
                for (var i = offset + 4; i < Math.Min(offset + blockAlign, data.Length); i++)
                {
                    // The low nibble comes first, matching the encoder's packing.
                    samples.Add(DecodeAdpcmNibble(data[i] & 15, ref predictor, ref index));
                    samples.Add(DecodeAdpcmNibble(data[i] >> 4, ref predictor, ref index));
                }
            }
            // This trims the padding in the last block down to the count from fact.
            return samples.Take(sampleCount).ToArray();
        }

        private static short DecodeAdpcmNibble(int nibble, ref int predictor, ref int index)
        {
            var step = AdpcmStepTable[index];
            // The difference is step/8 plus step, step/2 and step/4 for bits 2, 1 and 0. For
            // example, step 16 and nibble 5 give 2 + 16 + 4 = 22.
            var difference = (step >> 3) + ((nibble & 4) != 0 ? step : 0) + ((nibble & 2) != 0 ? step >> 1 : 0) + ((nibble & 1) != 0 ? step >> 2 : 0);
            // Bit 3 is the sign, and the predictor is clamped to the 16-bit range.
            predictor = Math.Max(short.MinValue, Math.Min(short.MaxValue, predictor + ((nibble & 8) != 0 ? -difference : difference)));
            // The index moves by the index table and stays within the step table.
            index = Math.Max(0, Math.Min(AdpcmStepTable.Length - 1, index + AdpcmIndexTable[nibble & 7]));
            return (short)predictor;
        }

        private static byte[] WriteWave(Action<BinaryWriter> writeFormat, int sampleCount, byte[] data, IList<WaveMarker> waveMarkers)
        {
            // A null marker list means no "cue " or LIST chunk is written.
            var markers = waveMarkers ?? new WaveMarker[0];
            var stream = new MemoryStream();
            // The RIFF size covers "WAVE" and every sub-chunk, because WriteChunk measures the
            // content before writing the header.
            WriteChunk(new BinaryWriter(stream), "RIFF", riff =>
            {
                riff.Write(Encoding.ASCII.GetBytes("WAVE"));
                WriteChunk(riff, "fmt ", writeFormat);
                WriteChunk(riff, "fact", w => w.Write(sampleCount));
                WriteChunk(riff, "data", w => w.Write(data));
                if (markers.Count > 0)
                {
                    WriteChunk(riff, "cue ", w =>
                    {
                        w.Write(markers.Count);
                        for (var i = 0; i < markers.Count; i++)
                        {
                            // Cue ids start at 1 and match the labl ids below, so reading the file
                            // back pairs each name with its position.
                            w.Write(i + 1);
                            w.Write(markers[i].Position);
                            // The layout mirrors what the reader skips: position, "data", then
                            // zero chunk start and block start (the 8-byte long), then the sample
                            // offset.
                            w.Write(Encoding.ASCII.GetBytes("data"));
                            w.Write(0L);
                            w.Write(markers[i].Position);
                        }
                    });
                    WriteChunk(riff, "LIST", list =>
                    {
                        list.Write(Encoding.ASCII.GetBytes("adtl"));
                        for (var i = 0; i < markers.Count; i++)
                        {
                            WriteChunk(list, "labl", w =>
                            {
                                w.Write(i + 1);
                                // The name is stored as UTF-8 with a terminator, which the reader
                                // decodes and trims.
                                w.Write(Encoding.UTF8.GetBytes(markers[i].Name + "\0"));
                            });
                        }
                    });
                }
            });
            return stream.ToArray();
        }

        private static void WriteChunk(BinaryWriter writer, string id, Action<BinaryWriter> writeContent)
        {
            // The content goes to its own stream first so its size is known before the header is
            // written.
            var content = new MemoryStream();
            writeContent(new BinaryWriter(content));
            writer.Write(Encoding.ASCII.GetBytes(id));
            writer.Write((int)content.Length);
            writer.Write(content.ToArray());
            // Odd content gets a pad byte that is not counted in the size, which is what the
            // reader's (size & 1) expects.
            if (content.Length % 2 == 1)
            {
                writer.Write((byte)0);
            }
        }
    }
}
