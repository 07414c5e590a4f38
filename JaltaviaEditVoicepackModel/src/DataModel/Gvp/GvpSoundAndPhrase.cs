using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Jaltavia.EditVoicepack.DomainModel.TroubleShoot;

namespace Jaltavia.EditVoicepack.DataModel.Gvp
{
    /// <summary>
    /// What one voice says for one variation of an identifier: the phrase text (may hold "{...}"
    /// tokens) and the recording, read from the voice pack when asked for.
    /// </summary>
    public class GvpSoundAndPhrase
    {
        private readonly GvpHandler gvpHandler;
        private readonly byte[] waveData;

        /// <summary>
        /// An entry for a voice pack that <see cref="GvpHandler.Write"/> is to write; a null
        /// <paramref name="waveFile"/> means no recording. The recording is kept as its
        /// IMA-ADPCM image, with its markers.
        /// </summary>
        public GvpSoundAndPhrase(string phrase, WaveFile waveFile)
        {
            this.Phrase = phrase;
            if (waveFile != null)
            {
                this.waveData = WaveFile.GetAdpcmWaveData(waveFile.SamplesPerSecond, waveFile.RawData, waveFile.WaveMarkers);
                this.SoundOffset = -1;
                using (var sha1 = SHA1.Create())
                {
                    this.WaveFileHash = string.Concat(sha1.ComputeHash(this.waveData).Select(b => b.ToString("x2")));
                }
            }
        }

        internal GvpSoundAndPhrase(GvpHandler gvpHandler, string phrase, long soundOffset, string waveFileHash)
        {
            this.gvpHandler = gvpHandler;
            this.Phrase = phrase;
            this.SoundOffset = soundOffset;
            this.WaveFileHash = waveFileHash;
        }

        public string Phrase { get; }

        /// <summary>
        /// Where the recording lies in the voice pack file; 0 = no recording, -1 = a recording
        /// held in memory (an entry not read from a file).
        /// </summary>
        public long SoundOffset { get; }

        /// <summary>
        /// The hex SHA-1 of the stored recording's bytes (empty without a recording).
        /// </summary>
        public string WaveFileHash { get; } = string.Empty;

        /// <summary>
        /// A new instance of the recording (an empty one when there is none); safe to call from
        /// any thread.
        /// </summary>
        public WaveFile GetWaveFile()
        {
            var data = this.GetWaveData();
            return data == null ? new WaveFile() : new WaveFile(data);
        }

        /// <summary>
        /// The stored WAVE image, or null without a recording.
        /// </summary>
        internal byte[] GetWaveData()
        {
            if (this.SoundOffset <= 0)
            {
                return this.waveData;
            }
            using (var reader = new BinaryReader(SystemAccess.CreateFileStream(this.gvpHandler.Path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.None)))
            {
                reader.BaseStream.Position = this.SoundOffset;
                return reader.ReadBytes(reader.ReadInt32());
            }
        }
    }
}
