/*
 * Gathers diagnostic material and streams it as one zip archive into an Azure block blob. The
 * material is files and folders registered by other code, registry values, telemetry lines, fixed
 * text content, the failing exception, loaded assemblies and special folder paths. Static Collect
 * methods register items under a shared lock at any time, and the static Run hands a snapshot to a
 * fresh CollectionContext. The context requests an upload token from the backend while it expands
 * folders into files on a worker thread, then compresses the resolved items in order into a
 * ZipArchive. The archive writes to an AzureUploadStream, which uploads fixed-size blocks
 * concurrently and commits them only when the archive was written without error.
 */
using Jaltavia.EditVoicepack.BackendData;
using Jaltavia.EditVoicepack.Client.Exceptions;
using Jaltavia.EditVoicepack.DataModel;
using Jaltavia.EditVoicepack.DomainModel;
using Jaltavia.EditVoicepack.DomainModel.TroubleShoot;
using Jaltavia.EditVoicepack.InstallerApi;
using Microsoft.WindowsAzure.Storage.Blob;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Jaltavia.EditVoicepack.Client
{
    static class TroubleshootDataCollector
    {
        /// <summary>
        /// Reference point for the timeAfterStart value of each telemetry line; taken when the
        /// class's static fields are initialized, not when Run is called.
        /// </summary>
        private static DateTime startTime = DateTime.UtcNow;

        /// <summary>
        /// Lowercased keys of registered files and folders, plus CollectContent file names, so
        /// repeated registration of the same item is ignored. Guarded by lockObject, like
        /// dataToCollect and registryValues.
        /// </summary>
        private static HashSet<string> alreadyCollected = new HashSet<string>();
        /// <summary>
        /// Registered items in registration order; GetResolved copies this list under the lock, so
        /// items registered during a run wait for the next one.
        /// </summary>
        private static List<DataToCollect> dataToCollect = new List<DataToCollect>();
        private static Object lockObject = new Object();
        /// <summary>
        /// Latest value per registry path, written out as Registry.txt lines of the form path, tab,
        /// value.
        /// </summary>
        private static Dictionary<string, string> registryValues = new Dictionary<string, string>();
        /// <summary>
        /// Shared across runs and never cleared, so each upload holds all telemetry since start.
        /// Prefix, separator and postfix make the file a JSON array with one compact object per
        /// line; with no lines it is still an empty array.
        /// </summary>
        private static StringListToCollect telemetryCollector = new StringListToCollect("Telemetry.json", ",\r\n  ", "[\r\n  ", "\r\n]");

        /// <summary>
        /// State of one collection and upload: the two report files that Resolve calls fill in, and
        /// the upload ID set on success. Create one per run, since the reports accumulate.
        /// </summary>
        internal class CollectionContext
        {
            private string uploadId;
            private Action<double> progressCallback;

            /// <summary>
            /// Each failure met while resolving, measuring or writing an item, as its path followed
            /// by the exception text, entries separated by a row of asterisks.
            /// </summary>
            private StringListToCollect collectionExceptionsCollector = new StringListToCollect("CollectionExceptions.txt", "\r\n\r\n***************************\r\n\r\n");
            private StringListToCollect missingPathsCollector = new StringListToCollect("PathsNotFound.txt", "\r\n");

            /// <summary>
            /// Called by FileToCollect.Resolve when a registered file does not exist; the line ends
            /// up in PathsNotFound.txt.
            /// </summary>
            public void ReportFileNotFound(string path)
            {
                this.missingPathsCollector.AddLine("File: " + path);
            }

            /// <summary>
            /// Called by FolderToCollect.Resolve when the folder does not exist.
            /// </summary>
            public void ReportFolderNotFound(string path)
            {
                this.missingPathsCollector.AddLine("Folder: " + path);
            }

            /// <summary>
            /// Called when a registered folder path names a file; that file is still collected.
            /// </summary>
            public void ReportFolderPathIsFile(string path)
            {
                this.missingPathsCollector.AddLine("FolderAsFile:\t" + path);
            }

            /// <summary>
            /// The token request starts first so its network round trip overlaps the file-system
            /// scan in GetResolved. The telemetry collector is queued after deduplication, so no
            /// resolved file can displace it. A non-blank deny message aborts before any blob is
            /// touched. Any exception from resolving or uploading propagates and leaves uploadId
            /// unset.
            /// </summary>
            internal async Task Run(Exception error, DataToCollect telemetryCollector, CancellationToken cancellationToken, Action<double> progressCallback)
            {
                this.progressCallback = progressCallback;

                var uploadResponseTask = BackendConnection.GetAsync<GetUploadErrorDetailsTokenResponse>("/UploadErrorDetailsToken", cancellationToken);

                var resolved = await Task.Run(() => GetResolved(error, cancellationToken));
                resolved.Enqueue(telemetryCollector);

                var uploadResponse = await uploadResponseTask;

                if (!string.IsNullOrWhiteSpace(uploadResponse.DenyUploadMessage))
                    throw new UploadTroubleshootDataDeniedException(uploadResponse.DenyUploadMessage.Trim());

                var blob = new CloudBlockBlob(new Uri(uploadResponse.BlobUri));

                await Task.Run(() => Upload(resolved, blob, cancellationToken));

                // Set only after Upload returned, so UploadId throws for a failed or cancelled
                // run.
                this.uploadId = uploadResponse.Id;
            }

            public string UploadId
            {
                get { return this.uploadId ?? throw new InvalidOperationException("The upload ID is only available after completed upload."); }
            }

            /// <summary>
            /// Progress runs from 0 to 0.95 while compressing, weighted by file size, and from 0.95
            /// to 0.99 while the last blocks upload. Per-item failures go to
            /// CollectionExceptions.txt and leave an empty or partial entry, so one unreadable file
            /// does not stop the upload. The queue is emptied as items are written.
            /// </summary>
            private void Upload(Queue<DataToCollect> resolved, CloudBlockBlob blob, CancellationToken cancellationToken)
            {
                // One timestamp for every entry whose modification time cannot be read.
                DateTime defaultLastWriteTime = DateTime.UtcNow;

                // Denominator for compression progress. String lists report no length and count as
                // zero; a file whose length can't be read, e.g. deleted after resolving, is logged
                // and also counts as zero.
                long knownLength = 0;
                foreach (var dataToUpload in resolved)
                {
                    try
                    {
                        knownLength += dataToUpload.ResolvedLength ?? 0;
                    }
                    catch (Exception ex)
                    {
                        collectionExceptionsCollector.AddLine(dataToUpload.Path + "\r\n\r\n" + ex.ToString());
                    }
                }

                long compressionCompletedLength = 0;
                double lastProgress = -1;

                void ReportProgress(long extraProgress)
                {
                    // Example: knownLength 1,000,000, 400,000 bytes of earlier items done and
                    // 100,000 of the current one give 0.95 × 500,000 / 1,000,000 = 0.475. The
                    // callback fires only when progress rose by more than 0.001.
                    double progress = 0.95 * (extraProgress + compressionCompletedLength) / knownLength;
                    if (progress - lastProgress > 0.001)
                    {
                        lastProgress = progress;
                        progressCallback?.Invoke(progress);
                    }
                }

                // Reused for every file copy, 128 KiB per read.
                var uploadBuffer = new byte[128 * 1024];

                using (var azureStream = new AzureUploadStream(blob, cancellationToken))
                {
                    // Stays true until the archive is fully written and flushed, so any exception
                    // leaving these using blocks makes Close cancel pending uploads and commit no
                    // block list.
                    azureStream.AbortOnClose = true;

                    using (ZipArchive archive = new ZipArchive(azureStream, ZipArchiveMode.Create))
                    {
                        while (resolved.Count > 0)
                        {
                            var data = resolved.Dequeue();
                            // Entry name is the item's TargetPath; GetResolved already dropped
                            // duplicates by lowercased TargetPath.
                            var entry = archive.CreateEntry(data.TargetPath, CompressionLevel.Optimal);

                            DateTime? lastWriteTime = null;
                            try
                            {
                                lastWriteTime = data.LastModified;
                            }
                            catch (Exception ex)
                            {
                                // Failures of the exceptions file itself go to telemetry, since
                                // adding to it here could not reach the archive once its entry is
                                // being written.
                                if (data != this.collectionExceptionsCollector)
                                    this.collectionExceptionsCollector.AddLine(data.Path + "\r\n\r\n" + ex.ToString());
                                else
                                    Telemetry.TrackException(ex);
                            }

                            // Must be set before Open; in Create mode an entry's time can't be
                            // changed once it has been opened for writing.
                            entry.LastWriteTime = lastWriteTime ?? defaultLastWriteTime;

                            using (var stream = entry.Open())
                            {
                                try
                                {
                                    // Per-entry progress is capped at the length measured earlier,
                                    // so a file that grew since then cannot push the total past
                                    // its share.
                                    data.Write(stream, uploadBuffer, written => ReportProgress(Math.Min(written, data.ResolvedLength.GetValueOrDefault())));
                                }
                                catch (Exception ex)
                                {
                                    // Same routing as above: when the exceptions file's own write
                                    // fails, its entry is already partly written, so the failure
                                    // is sent to telemetry.
                                    if (data != this.collectionExceptionsCollector)
                                        this.collectionExceptionsCollector.AddLine(data.Path + "\r\n\r\n" + ex.ToString());
                                    else
                                        Telemetry.TrackException(ex);
                                }
                            }

                            // Advances by the measured length, not the bytes written, keeping
                            // progress consistent with knownLength even when a write stopped
                            // partway.
                            compressionCompletedLength += data.ResolvedLength.GetValueOrDefault();
                        }

                        // All entries are written, but blocks may still be uploading; this count
                        // sets the scale for the 0.95 to 0.99 phase.
                        int blocksToFinish = azureStream.NumberOfBlocksInMemory;
                        azureStream.Flush(() =>
                        {
                            // Example: 8 blocks pending at the start and 6 still held now give
                            // 0.95 + 0.04 × 2 / 8 = 0.96; the clamps keep the value between 0.95
                            // and 0.99.
                            int numberOfBlocksFinished = blocksToFinish - azureStream.NumberOfBlocksInMemory;

                            double progress = 0.95 + (0.04 * numberOfBlocksFinished) / blocksToFinish;

                            if (progress < 0.95)
                                progress = 0.95;

                            if (progress > 0.99)
                                progress = 0.99;

                            this.progressCallback?.Invoke(progress);
                        }, 
                        cancellationToken);

                        // Reached only when every pending block finished. The central directory
                        // that ZipArchive writes on disposal still passes through the stream, and
                        // Close then uploads the last partial block and commits all blocks in
                        // order.
                        azureStream.AbortOnClose = false;
                    }
                }
            }

            /// <summary>
            /// Queue order: the exception report if any, then each registered item expanded by
            /// Resolve, then every file under the running assembly's folder, then the five report
            /// files so they hold everything noted while resolving. A resolved item whose
            /// lowercased TargetPath was already queued is skipped, so the first occurrence wins. A
            /// failing item is logged and the scan goes on; only cancellation aborts it.
            /// </summary>
            private Queue<DataToCollect> GetResolved(Exception error, CancellationToken cancellationToken)
            {
                var collectedTargetPaths = new HashSet<string>();
                var resolved = new Queue<DataToCollect>();

                var registryCollector = new StringListToCollect("Registry.txt");
                var assembliesCollector = new StringListToCollect("AssemblyVersions.txt");
                var specialFoldersCollector = new StringListToCollect("SpecialFolders.txt");

                try
                {
                    // Sorted by full name so the list reads the same between runs.
                    foreach (var asm in AppDomain.CurrentDomain.GetAssemblies().OrderBy(a => a.FullName))
                        assembliesCollector.AddLine(asm.FullName);
                }
                catch (Exception ex)
                {
                    collectionExceptionsCollector.AddLine(assembliesCollector.Path + "\r\n\r\n" + ex.ToString());
                }

                try
                {
                    // Each line is the folder name, a colon and its path; folders with no location
                    // on this machine give an empty path.
                    foreach (Environment.SpecialFolder folder in Enum.GetValues(typeof(Environment.SpecialFolder)))
                        specialFoldersCollector.AddLine(String.Format("{0}: {1}", folder, Environment.GetFolderPath(folder)));
                }
                catch (Exception ex)
                {
                    collectionExceptionsCollector.AddLine(specialFoldersCollector.Path + "\r\n\r\n" + ex.ToString());
                }

                if (error != null)
                {
                    // Sections are separated by a row of equals signs: the exception text first,
                    // then debug information when the exception carries it.
                    var exceptionCollector = new StringListToCollect("Exception.txt", "\r\n\r\n=================\r\n\r\n");
                    exceptionCollector.AddLine(error.ToString());
                    resolved.Enqueue(exceptionCollector);

                    var updateVoicepackException = error as UpdateVoicepackException;
                    if (updateVoicepackException != null)
                        exceptionCollector.AddLine(updateVoicepackException.DebugInformation);
                }

                Queue<DataToCollect> queue;

                // Snapshot under the shared lock, so Collect calls on other threads cannot change
                // the list during the scan.
                lock (lockObject)
                {
                    queue = new Queue<DataToCollect>(dataToCollect);

                    foreach (var kvp in TroubleshootDataCollector.registryValues)
                    {
                        registryCollector.AddLine(kvp.Key + ":\t" + kvp.Value);
                    }
                }

                // The running assembly's folder is collected recursively on every run, after all
                // registered items, so registered items win a name clash.
                queue.Enqueue(new FolderToCollect(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "*.*", recursive: true));

                while (queue.Count > 0)
                {
                    var itemToCollect = queue.Dequeue();
                    // Checked before each item and outside the try, so cancellation propagates
                    // instead of being logged as a collection failure.
                    cancellationToken.ThrowIfCancellationRequested();

                    try
                    {
                        foreach (var resolvedItem in itemToCollect.Resolve(this))
                        {
                            // Case-insensitive deduplication: C:\Logs\A.log and c:\logs\a.log both
                            // become the target c\logs\a.log.
                            var pathLowerCase = resolvedItem.TargetPath.ToLowerInvariant();
                            if (collectedTargetPaths.Contains(pathLowerCase))
                                continue;

                            collectedTargetPaths.Add(pathLowerCase);
                            resolved.Enqueue(resolvedItem);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A folder that fails partway keeps the files it yielded before the
                        // failure.
                        collectionExceptionsCollector.AddLine(itemToCollect.Path + "\r\n\r\n" + ex.ToString());
                    }
                }

                // Queued after resolution so they contain every report and failure noted above;
                // the exceptions file also gathers failures from Upload until its own entry is
                // written.
                resolved.Enqueue(this.missingPathsCollector);
                resolved.Enqueue(this.collectionExceptionsCollector);
                resolved.Enqueue(registryCollector);
                resolved.Enqueue(assembliesCollector);
                resolved.Enqueue(specialFoldersCollector);
                return resolved;
            }
        }

        /// <summary>
        /// The lowercased path is the key, so registering the same file twice, in any letter case,
        /// has no effect. Existence is checked only when resolving.
        /// </summary>
        public static void CollectFile(string path)
        {
            var itemToCollect = new FileToCollect(path);
            var key = itemToCollect.Key.ToLowerInvariant();

            lock (lockObject)
            {
                if (alreadyCollected.Contains(key))
                    return;

                alreadyCollected.Add(key);
                dataToCollect.Add(itemToCollect);
            }
        }

        /// <summary>
        /// The key combines path, pattern and recursion flag, so the same folder with another
        /// pattern is a separate item; overlapping files are later deduplicated by target path.
        /// </summary>
        public static void CollectFolder(string path, string pattern, bool recursive)
        {
            var itemToCollect = new FolderToCollect(path, pattern, recursive);
            var key = itemToCollect.Key.ToLowerInvariant();

            lock (lockObject)
            {
                if (alreadyCollected.Contains(key))
                    return;

                alreadyCollected.Add(key);
                dataToCollect.Add(itemToCollect);
            }
        }

        /// <summary>
        /// A later call for the same path overwrites the earlier value.
        /// </summary>
        public static void CollectRegistryValue(string path, string value)
        {
            lock (lockObject)
            {
                registryValues[path] = value;
            }
        }

        /// <summary>
        /// Adds the fields common to all telemetry lines: UTC time to hundredths of a second, time
        /// since startTime (1 day 2 h 3 min 4.5 s gives 1.02:03:04.50), and properties and metrics
        /// objects only when non-empty.
        /// </summary>
        private static void AddPropertiesAndMetrics(JObject jObject, IDictionary<string, string> properties, IDictionary<string, double> metrics)
        {
            jObject.Add(new JProperty("utc", DateTime.UtcNow.ToString(@"yyyy-MM-dd\THH:mm:ss.ff\Z", CultureInfo.InvariantCulture)));

            jObject.Add(new JProperty("timeAfterStart", (DateTime.UtcNow - startTime).ToString(@"d\.hh\:mm\:ss\.ff")));


            if (properties != null && properties.Count > 0)
            {
                var jsonProperties = new JObject();
                jObject.Add("properties", jsonProperties);

                foreach (var kvp in properties)
                {
                    jsonProperties.Add(kvp.Key, kvp.Value);
                }
            }

            if (metrics != null && metrics.Count > 0)
            {
                var jsonMetrics = new JObject();
                jObject.Add("metrics", jsonMetrics);
                foreach (var kvp in metrics)
                {
                    jsonMetrics.Add(kvp.Key, kvp.Value);
                }
            }
        }

        /// <summary>
        /// Telemetry lines are only stored in memory and echoed to the console until a run uploads
        /// them.
        /// </summary>
        public static void CollectTelemetryEvent(string eventName, IDictionary<string, string> properties, IDictionary<string, double> metrics)
        {
            var jsonLine = new JObject();
            jsonLine.Add("type", "event");
            jsonLine.Add("name", eventName);

            AddPropertiesAndMetrics(jsonLine, properties, metrics);

            telemetryCollector.AddLine(jsonLine.ToString(Formatting.None));
        }

        /// <summary>
        /// Same shape as an event, with type trace, the given level and the message.
        /// </summary>
        public static void CollectTelemetryTrace(string traceMessage, string level, IDictionary<string, string> properties, IDictionary<string, double> metrics)
        {
            var jsonLine = new JObject();
            jsonLine.Add("type", "trace");
            jsonLine.Add("level", level);
            jsonLine.Add("message", traceMessage);

            AddPropertiesAndMetrics(jsonLine, properties, metrics);

            telemetryCollector.AddLine(jsonLine.ToString(Formatting.None));
        }

        /// <summary>
        /// duration uses the same day.hh:mm:ss.ff format as timeAfterStart.
        /// </summary>
        public static void CollectTelemetryPageView(string name, TimeSpan duration, IDictionary<string, string> properties, IDictionary<string, double> metrics)
        {
            var jsonLine = new JObject();
            jsonLine.Add("type", "pageview");
            jsonLine.Add("name", name);
            jsonLine.Add("duration", duration.ToString(@"d\.hh\:mm\:ss\.ff"));
            AddPropertiesAndMetrics(jsonLine, properties, metrics);

            telemetryCollector.AddLine(jsonLine.ToString(Formatting.None));
        }

        /// <summary>
        /// Records type name, message and full ToString text; a scan exception also adds its log
        /// and, when present, its stack of file paths as a JSON array.
        /// </summary>
        public static void CollectTelemetryException(Exception ex, IDictionary<string, string> properties, IDictionary<string, double> metrics)
        {
            var jsonLine = new JObject();
            jsonLine.Add("type", "exception");
            jsonLine.Add("exceptionType", ex.GetType().FullName);
            jsonLine.Add("message", ex.Message);
            jsonLine.Add("toString", ex.ToString());

            if (ex is ScanFlightSimulatorInstallationException scanException)
            {
                jsonLine.Add("log", scanException.Log);

                if (scanException.FileNamePathsStack != null)
                {
                    var jsonFileNamePathsStack = new JArray();
                    foreach (var stackItem in scanException.FileNamePathsStack)
                    {
                        jsonFileNamePathsStack.Add(stackItem);
                    }
                    jsonLine.Add("fileNamePathsStack", jsonFileNamePathsStack);
                }
            }

            AddPropertiesAndMetrics(jsonLine, properties, metrics);

            telemetryCollector.AddLine(jsonLine.ToString(Formatting.None));
        }

        /// <summary>
        /// Stores fixed text as its own archive file. The file name is the key exactly as given,
        /// not lowercased, and the first content registered under a name is kept; later calls are
        /// ignored.
        /// </summary>
        public static void CollectContent(string filename, string content)
        {
            var itemToCollect = new StringListToCollect(filename, "\r\n");
            itemToCollect.AddLine(content);

            lock (lockObject)
            {
                if (alreadyCollected.Contains(filename))
                    return;

                alreadyCollected.Add(filename);
                dataToCollect.Add(itemToCollect);
            }
        }

        /// <summary>
        /// Registers the temp folder's matching log files, runs one CollectionContext and returns
        /// the backend's upload ID. progressCallback is invoked from worker threads.
        /// </summary>
        public static async Task<string> Run(Exception error, CancellationToken cancellationToken, Action<double> progressCallback)
        {
            // Repeating this on every run adds nothing after the first, since the folder key is
            // already registered.
            TroubleshootDataCollector.CollectFolder(Path.GetTempPath(), "EditVoicepack_XL_2*.log", recursive: false);
            var context = new CollectionContext();
            await context.Run(error, telemetryCollector, cancellationToken, progressCallback);

            return context.UploadId;
        }

        /// <summary>
        /// Write-only stream that cuts its input into 2 MiB blocks and uploads each as an Azure
        /// block while the caller keeps writing. Close commits the blocks as one block list in
        /// write order, unless AbortOnClose is set.
        /// </summary>
        private class AzureUploadStream : Stream
        {
            private CloudBlockBlob blob;
            private CancellationToken cancellationToken;
            private long position;

            /// <summary>
            /// At most four block uploads run at once.
            /// </summary>
            private const int maxConcurrentUploads = 4;

            /// <summary>
            /// At most eight filled blocks wait or upload at a time, about 16 MiB plus the block
            /// being filled; Write blocks when the limit is reached.
            /// </summary>
            private const int maxBlocksInMemory = 8;
            /// <summary>
            /// 4 × 1024 × 1024 / 2 = 2,097,152 bytes per block.
            /// </summary>
            private const int blockSize = 4 * 1024 * 1024 / 2;

            /// <summary>
            /// Counter turned into block IDs; Azure needs all block IDs of a blob to have the same
            /// length, which the fixed four-byte encoding gives.
            /// </summary>
            private int blockId = 1;
            /// <summary>
            /// Cancelled by Close when aborting, to stop uploads still in flight.
            /// </summary>
            private CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();


            public AzureUploadStream(CloudBlockBlob blob, CancellationToken cancellationToken)
            {
                this.blob = blob;

                // Linked token: uploads stop on either the caller's cancellation or an abort in
                // Close.
                this.cancellationToken = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, this.cancellationTokenSource.Token).Token;
            }

            private SemaphoreSlim uploadThrottle = new SemaphoreSlim(maxConcurrentUploads);
            private SemaphoreSlim memoryThrottle = new SemaphoreSlim(maxBlocksInMemory);
            /// <summary>
            /// One task per block in write order; Close reads their IDs in this order for the block
            /// list, so it must match the byte order of the stream.
            /// </summary>
            private List<Task<string>> blockIdTasks = new List<Task<string>>();


            private byte[] currentBuffer = new byte[blockSize];
            private int currentBufferUsage = 0;

            public bool AbortOnClose { get; internal set; }

            public override bool CanRead { get { return false; } }

            public override bool CanSeek { get { return false; } }

            public override bool CanWrite { get { return true; } }

            public override long Length
            {
                get
                {
                    throw new NotSupportedException();
                }
            }

            public override long Position
            {
                get
                {
                    return position;
                }

                set
                {
                    throw new NotSupportedException();
                }
            }

            /// <summary>
            /// Blocks holding a memoryThrottle slot, i.e. waiting or uploading.
            /// </summary>
            public int NumberOfBlocksInMemory
            {
                get { return maxBlocksInMemory - this.memoryThrottle.CurrentCount; }
            }

            /// <summary>
            /// Invoked on Dispose. Uploads any partial last block, waits for all blocks, then
            /// commits the block list only when not aborting. When aborting, the token is cancelled
            /// first so pending uploads end quickly.
            /// </summary>
            public override void Close()
            {
                if (this.AbortOnClose)
                {
                    this.cancellationTokenSource.Cancel();
                }

                if (this.currentBufferUsage > 0)
                    this.blockIdTasks.Add(this.UploadCurrentBuffer());

                try
                {
                    Flush();
                }
                catch (AggregateException) when (this.AbortOnClose)
                {
                    // The cancelled uploads must not replace the error or cancellation that
                    // aborted the upload.
                }

                if (!this.AbortOnClose)
                {
                    var blockIdentifiers = new List<string>(this.blockIdTasks.Count);

                    foreach (var task in this.blockIdTasks)
                    {
                        // Every task completed successfully here, since Flush above would have
                        // thrown otherwise; Result only yields the ID.
                        blockIdentifiers.Add(task.Result);
                    }

                    this.blob.PutBlockList(blockIdentifiers);
                }
            }

            /// <summary>
            /// Waits for every block upload and throws an AggregateException if any failed or was
            /// cancelled. The partly filled buffer is not uploaded here.
            /// </summary>
            public override void Flush()
            {
                foreach (var task in this.blockIdTasks)
                    task.Wait();
            }

            /// <summary>
            /// Waits for pending uploads one completion at a time and calls blockUploadedCallback
            /// after each, for progress reporting. Failed or cancelled tasks are not rethrown here;
            /// the Flush in Close surfaces them. Cancelling the given token throws out of WaitAny.
            /// </summary>
            public void Flush(Action blockUploadedCallback, CancellationToken cancellationToken)
            {
                while (true)
                {
                    // Rebuilt on each pass; only Write and Close add tasks, and neither runs
                    // during this wait.
                    Task[] tasksToWaitFor = this.blockIdTasks.Where(t => !t.IsCanceled && !t.IsCompleted && !t.IsFaulted).ToArray();
                    if (!tasksToWaitFor.Any())
                        return;

                    Task.WaitAny(tasksToWaitFor, cancellationToken);
                    blockUploadedCallback?.Invoke();
                }
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                throw new NotSupportedException();
            }

            public override long Seek(long offset, SeekOrigin origin)
            {
                throw new NotSupportedException();
            }

            public override void SetLength(long value)
            {
                throw new NotSupportedException();
            }

            /// <summary>
            /// Copies into the current block buffer; once full, its upload starts and a new buffer
            /// is allocated, as the old one now belongs to that upload. Example: with 1,500,000
            /// bytes buffered, a 1,000,000-byte write fills the block with 597,152, starts its
            /// upload and puts the other 402,848 into a new buffer.
            /// </summary>
            public override void Write(byte[] buffer, int offset, int count)
            {
                while (count > 0)
                {
                    // An abort or caller cancellation stops writing between chunks.
                    this.cancellationToken.ThrowIfCancellationRequested();
                    
                    var currentBytesToWrite = Math.Min(currentBuffer.Length - currentBufferUsage, count);
                    Array.Copy(buffer, offset, currentBuffer, currentBufferUsage, currentBytesToWrite);

                    currentBufferUsage += currentBytesToWrite;
                    offset += currentBytesToWrite;
                    count -= currentBytesToWrite;
                    position += currentBytesToWrite;

                    if (currentBufferUsage == currentBuffer.Length)
                    {
                        // UploadCurrentBuffer hashes and wraps currentBuffer before its first
                        // await, so the buffer can be replaced right after.
                        this.blockIdTasks.Add(this.UploadCurrentBuffer());

                        currentBuffer = new byte[currentBuffer.Length];
                        currentBufferUsage = 0;
                    }
                }
            }

            /// <summary>
            /// Runs synchronously up to the first await: takes the next ID, computes the MD5 that
            /// the service checks the block against, wraps the used part of the buffer and waits
            /// for a memory slot, which is what blocks Write at eight blocks. The rest runs without
            /// the captured context, at most four uploads at a time.
            /// </summary>
            private async Task<string> UploadCurrentBuffer()
            {
                string blockId = Convert.ToBase64String(BitConverter.GetBytes(this.blockId++));

                var md5 = Convert.ToBase64String(MD5.Create().ComputeHash(currentBuffer, 0, currentBufferUsage));

                var ms = new MemoryStream(currentBuffer);
                ms.SetLength(currentBufferUsage);

                this.memoryThrottle.Wait(this.cancellationToken);

                // Records whether an upload slot was taken, so a cancelled wait releases none; the
                // memory slot is held at this point and is released in every case.
                bool uploadThottleAwaited = false;
                try
                {
                    await this.uploadThrottle.WaitAsync(this.cancellationToken).ConfigureAwait(false);
                    uploadThottleAwaited = true;


                    await this.blob.PutBlockAsync(blockId, ms, md5, this.cancellationToken).ConfigureAwait(false);

                    return blockId;
                }
                finally
                {
                    if (uploadThottleAwaited)
                        this.uploadThrottle.Release();

                    this.memoryThrottle.Release();
                }
            }
        }

        /// <summary>
        /// Base for anything that can go into the archive. Registered items are expanded by Resolve
        /// into concrete items, which then supply length, timestamp and content through Write.
        /// </summary>
        internal abstract class DataToCollect
        {
            protected DataToCollect(string path)
            {
                this.Path = path;
            }

            public abstract void Write(Stream stream, byte[] buffer, Action<long> bytesWrittenCallback);

            /// <summary>
            /// A fresh GUID per instance unless overridden, so such items never match another by
            /// key.
            /// </summary>
            public virtual string Key { get; } = System.Guid.NewGuid().ToString();

            public string Path { get; }
            /// <summary>
            /// Archive entry name: the path without colons and without leading or trailing
            /// backslashes, e.g. C:\Logs\a.log becomes C\Logs\a.log, while a bare name like
            /// Registry.txt stays at the archive root.
            /// </summary>
            public string TargetPath
            {
                get
                {
                    return this.Path.Replace(":", "").Trim('\\');
                }
            }

            /// <summary>
            /// Yields nothing unless overridden, so such an item contributes no entry.
            /// </summary>
            public virtual IEnumerable<DataToCollect> Resolve(CollectionContext context)
            {
                return Enumerable.Empty<DataToCollect>();
            }

            public override string ToString()
            {
                return this.Path;
            }

            /// <summary>
            /// Null means unknown; such items add nothing to compression progress.
            /// </summary>
            public virtual long? ResolvedLength
            {
                get
                {
                    return null;
                }
            }

            /// <summary>
            /// The time of the call, used as the entry timestamp for generated content.
            /// </summary>
            public virtual DateTime? LastModified
            {
                get
                {
                    return DateTime.UtcNow;
                }
            }
        }

        private class FileToCollect : DataToCollect
        {
            public FileToCollect(string path) : base(path)
            {
            }

            public override string Key
            {
                get { return this.Path; }
            }

            /// <summary>
            /// Cached after the first read. The flag is set before reading, so if FileInfo throws,
            /// later reads give null, counted as zero by Upload, instead of throwing again.
            /// </summary>
            private long? resolvedLength;
            private Boolean resolvedLengthInitialized;

            public override long? ResolvedLength
            {
                get
                {
                    if (!this.resolvedLengthInitialized)
                    {
                        this.resolvedLengthInitialized = true;
                        this.resolvedLength = new FileInfo(this.Path).Length;
                    }
                    return this.resolvedLength;
                }
            }
            public override DateTime? LastModified
            {
                get
                {
                    return System.IO.File.GetLastWriteTimeUtc(this.Path);
                }
            }

            /// <summary>
            /// Yields itself when the file exists; otherwise notes it in PathsNotFound.txt and
            /// yields nothing.
            /// </summary>
            public override IEnumerable<DataToCollect> Resolve(CollectionContext context)
            {
                if (SystemAccess.FileExists(this.Path))
                {
                    yield return this;
                }
                else
                {
                    context.ReportFileNotFound(this.Path);
                }
            }

            /// <summary>
            /// Copies the file in chunks of the shared buffer's size, reporting the running total
            /// after each chunk.
            /// </summary>
            public override void Write(Stream stream, byte[] buffer, Action<long> bytesWrittenCallback)
            {
                using (var fileStream = SystemAccess.CreateFileStream(Path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.None))
                {
                    int bytesRead;
                    int bytesWrittenTotal = 0;
                    while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) != 0)
                    {
                        stream.Write(buffer, 0, bytesRead);
                        bytesWrittenTotal += bytesRead;

                        bytesWrittenCallback?.Invoke(bytesWrittenTotal);
                    }
                }
            }
        }

        /// <summary>
        /// Registration-only item: Resolve expands it into one FileToCollect per matching file, and
        /// it is never written itself.
        /// </summary>
        private class FolderToCollect : DataToCollect
        {
            private string pattern;
            private Boolean recursive;

            public FolderToCollect(string path, string pattern = "*.*", bool recursive = false) : base(path)
            {
                this.pattern = pattern;
                this.recursive = recursive;
            }

            public override string Key
            {
                // Path, pattern and recursion flag joined with a vertical bar, e.g.
                // C:\Temp|*.log|False.
                get { return String.Format("{0}|{1}|{2}", this.Path, this.pattern, this.recursive); }
            }

            /// <summary>
            /// A path that names a file is reported and still collected as that file. Files listed
            /// from the folder are queued directly, without another existence check.
            /// </summary>
            public override IEnumerable<DataToCollect> Resolve(CollectionContext context)
            {
                if (SystemAccess.FileExists(this.Path))
                {
                    context.ReportFolderPathIsFile(this.Path);
                    yield return new FileToCollect(this.Path);
                }

                var dir = new DirectoryInfo(this.Path);
                if (dir.Exists)
                {
                    foreach (var file in dir.GetFiles(pattern, this.recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly))
                    {
                        yield return new FileToCollect(file.FullName);
                    }
                }
                else
                {
                    context.ReportFolderNotFound(this.Path);
                }
            }

            /// <summary>
            /// Readable form such as C:\Temp\*.log /s; GetResolved logs Path, not this.
            /// </summary>
            public override string ToString()
            {
                return this.Path + "\\" + this.pattern + (recursive ? " /s" : "");
            }

            public override void Write(Stream stream, byte[] buffer, Action<long> bytesWrittenCallback)
            {
                throw new NotSupportedException("Folders should not be resolved, only their content should be included");
            }
        }

        /// <summary>
        /// In-memory text file: lines can be added from any thread and are written UTF-8 encoded as
        /// prefix, lines joined by the separator, then postfix.
        /// </summary>
        private class StringListToCollect : DataToCollect
        {
            private byte[] separator;
            private byte[] postfix;
            private byte[] prefix;
            private List<string> lines = new List<string>();
            private Object lockObject = new Object();

            public StringListToCollect(string path, string separator = "\r\n", string prefix = "", string postfix = "") : base(path)
            {
                this.separator = Encoding.UTF8.GetBytes(separator);
                this.postfix = Encoding.UTF8.GetBytes(postfix);
                this.prefix = Encoding.UTF8.GetBytes(prefix);
            }

            /// <summary>
            /// Also echoes each line to the console with a TDC prefix.
            /// </summary>
            public void AddLine(string line)
            {
                lock (lockObject)
                {
                    this.lines.Add(line);
                }

                Console.Write("TDC: ");
                Console.WriteLine(line);
            }

            public override IEnumerable<DataToCollect> Resolve(CollectionContext context)
            {
                yield return this;
            }

            /// <summary>
            /// Holds the lock while writing, so concurrent AddLine calls wait until the write ends
            /// and the list cannot change mid-enumeration. Progress totals count encoded bytes,
            /// including prefix and separators.
            /// </summary>
            public override void Write(Stream stream, byte[] buffer, Action<long> bytesWrittenCallback)
            {
                Boolean first = true;
                int bytesWrittenTotal = 0;

                if (prefix.Length > 0)
                {
                    stream.Write(this.prefix, 0, this.prefix.Length);
                    bytesWrittenTotal += this.prefix.Length;
                    bytesWrittenCallback?.Invoke(bytesWrittenTotal);
                }

                lock (lockObject)
                {
                    foreach (var line in this.lines)
                    {
                        if (!first)
                        {
                            stream.Write(this.separator, 0, this.separator.Length);
                            bytesWrittenTotal += this.separator.Length;
                        }

                        first = false;

                        var content = Encoding.UTF8.GetBytes(line);
                        stream.Write(content, 0, content.Length);
                        bytesWrittenTotal += content.Length;
                        bytesWrittenCallback?.Invoke(bytesWrittenTotal);
                    }
                }

                if (postfix.Length > 0)
                {
                    stream.Write(this.postfix, 0, this.postfix.Length);
                    bytesWrittenTotal += this.postfix.Length;
                    bytesWrittenCallback?.Invoke(bytesWrittenTotal);
                }
            }
        }
    }
}
