/*
 * Stores a table entity whose Payload holds GZip-compressed UTF-8 text, and PayloadDecompressed
 * converts between that text and the bytes on each get or set. IgnoreProperty keeps the text form
 * out of table storage, so only the compressed bytes are persisted.
 */
using Microsoft.WindowsAzure.Storage.Table;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace Jaltavia.EditVoicepack.BackendData.ModificationDistribution
{
    public class DataUpdate : TableEntity
    {
        public string Version { get; set; }

        public string EntityType { get; set; }

        public string Operation { get; set; }

        public byte[] Payload { get; set; }

        [IgnoreProperty]
        public string PayloadDecompressed
        {
            get
            {
                // Reading requires Payload to hold a complete GZip stream, and the whole text is
                // inflated again on every access because nothing is cached.
                using(MemoryStream compressedStream = new MemoryStream(Payload, writable: false))
                using(GZipStream decompressor = new GZipStream(compressedStream, CompressionMode.Decompress))
                using (StreamReader reader = new StreamReader(decompressor, Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
            set
            {
                // A null value clears Payload rather than compressing an empty string.
                if(value == null)
                {
                    Payload = null;
                    return;
                }

                using(MemoryStream uncompressedStream = new MemoryStream(Encoding.UTF8.GetBytes(value), writable: false))
                using(MemoryStream compressedStream = new MemoryStream())
                {
                    // The compressor must be disposed before ToArray so its final block and
                    // trailer are flushed into compressedStream.
                    using(GZipStream compressor = new GZipStream(compressedStream, CompressionLevel.Optimal))
                    {
                        uncompressedStream.CopyTo(compressor);
                    }
                    Payload = compressedStream.ToArray();
                }
            }
        }
    }
}
