// Stand-in for the simulator's own voice pack layout, which is not public. The program reads
// and writes this plain layout of its own instead (little-endian; a string is UTF-8 after its
// length as a 7-bit encoded integer, as BinaryWriter writes it):
//
//   uint32  magic 0x53505647 ("GVPS"), int32 version 1
//   int64   offset of the table
//   the recordings, each an int32 length and that many bytes of a RIFF/WAVE image (16-bit PCM
//   or IMA-ADPCM, markers as "cue " and "LIST"/"adtl"/"labl" chunks)
//   the table:
//     int32 voice count, the voice names in voice-number order (string each)
//     int32 identifier count, then per identifier:
//       uint32 id, string text, int32 variation count,
//       per variation and per voice: string phrase, int64 offset of the recording's length
//       (0 = no recording), string hash (hex SHA-1 of the recording's bytes, empty without one)
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Jaltavia.EditVoicepack.DomainModel.FlightSimulatorDefinitions;
using Jaltavia.EditVoicepack.DomainModel.TroubleShoot;

namespace Jaltavia.EditVoicepack.DataModel.Gvp
{
    /// <summary>
    /// Read-only access to a simulator's voice pack: its voices and identifiers, each with
    /// variations that hold per voice a phrase and a recording. The table is read once; the
    /// recordings are read from the file when asked for, from any thread. <see cref="Write"/>
    /// writes the same layout.
    /// </summary>
    public class GvpHandler
    {
        private const uint Magic = 0x53505647;
        private const int Version = 1;

        public GvpHandler(string gvpPath, GvpContentIdentifier gvpContentIdentifier)
        {
            this.Path = gvpPath;
            this.GvpContentIdentifier = gvpContentIdentifier;
            using (var reader = new BinaryReader(SystemAccess.CreateFileStream(gvpPath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.None), Encoding.UTF8))
            {
                if (reader.ReadUInt32() != Magic || reader.ReadInt32() != Version)
                {
                    throw new InvalidDataException("Not a voice pack: " + gvpPath);
                }
                reader.BaseStream.Position = reader.ReadInt64();
                this.Voices = new GvpVoiceNameCollection(Enumerable.Range(0, reader.ReadInt32()).Select(i => reader.ReadString()).ToList());
                var identifiers = new List<GvpIdentifier>();
                for (var count = reader.ReadInt32(); count > 0; count--)
                {
                    var id = reader.ReadUInt32();
                    var text = reader.ReadString();
                    var variations = Enumerable.Range(0, reader.ReadInt32()).Select(v => new GvpVariation(
                        this.Voices.Select(voice => new GvpSoundAndPhrase(this, reader.ReadString(), reader.ReadInt64(), reader.ReadString())).ToList())).ToList();
                    identifiers.Add(new GvpIdentifier(id, text, variations));
                }
                this.Identifiers = new GvpIdentifierCollection(identifiers);
            }
        }

        /// <summary>
        /// The voice pack file the recordings are read from.
        /// </summary>
        public string Path { get; private set; }

        public GvpContentIdentifier GvpContentIdentifier { get; }

        public GvpIdentifierCollection Identifiers { get; }

        public GvpVoiceNameCollection Voices { get; }

        /// <summary>
        /// Reads the recordings from another file of the same content from now on (the original
        /// voice pack after the updater has replaced the installation's one).
        /// </summary>
        public void SetPath(string path)
        {
            this.Path = path;
        }

        /// <summary>
        /// Writes a voice pack: the voice names in voice-number order and the identifiers, whose
        /// variations hold one entry per voice. Recordings of entries read from a voice pack are
        /// copied unchanged.
        /// </summary>
        public static void Write(string path, IEnumerable<string> voiceNames, IEnumerable<GvpIdentifier> identifiers)
        {
            var identifierList = identifiers.ToList();
            IEnumerable<GvpSoundAndPhrase> Entries(GvpIdentifier identifier) => Enumerable.Range(0, identifier.Count).SelectMany(v => identifier[v].Voices);
            using (var stream = SystemAccess.CreateFileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 65536, FileOptions.None))
            using (var writer = new BinaryWriter(stream, Encoding.UTF8))
            {
                writer.Write(Magic);
                writer.Write(Version);
                writer.Write(0L);
                var offsets = new Queue<long>();
                foreach (var entry in identifierList.SelectMany(Entries))
                {
                    var data = entry.GetWaveData();
                    offsets.Enqueue(data == null ? 0L : stream.Position);
                    if (data != null)
                    {
                        writer.Write(data.Length);
                        writer.Write(data);
                    }
                }

                var tableOffset = stream.Position;
                var names = voiceNames.ToList();
                writer.Write(names.Count);
                names.ForEach(writer.Write);
                writer.Write(identifierList.Count);
                foreach (var identifier in identifierList)
                {
                    writer.Write(identifier.Id);
                    writer.Write(identifier.Text);
                    writer.Write(identifier.Count);
                    foreach (var entry in Entries(identifier))
                    {
                        writer.Write(entry.Phrase);
                        writer.Write(offsets.Dequeue());
                        writer.Write(entry.WaveFileHash);
                    }
                }
                stream.Position = 8;
                writer.Write(tableOffset);
            }
        }
    }
}
