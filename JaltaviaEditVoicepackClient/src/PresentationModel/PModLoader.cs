/*
 * Loads flight simulator data storages for the presentation layer on a background thread and
 * publishes each stage through task completion sources, so callers can await single pieces: the
 * simulator list, whether an edit voicepack is applied, the storages, the modification count and
 * load completion. The constructor finds simulator instances and starts the loader thread, or
 * faults the tasks when none exist. Load waits while any simulator is running, then builds the
 * data storages, downloading updates for review when that mode is on. Failures go to SetException,
 * which faults the stage tasks and raises LoadError; Cancel signals the token and waits for load
 * completion.
 */
using Jaltavia.EditVoicepack.Client.Exceptions;
using Jaltavia.EditVoicepack.Client.ModificationDistribution;
using Jaltavia.EditVoicepack.DataModel;
using Jaltavia.EditVoicepack.DomainModel;
using FlightSimulatorDefinitions = Jaltavia.EditVoicepack.DomainModel.FlightSimulatorDefinitions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Jaltavia.EditVoicepack.Client.PresentationModel
{
    public class PModLoader
    {
        public delegate void LoadErrorHandler(PModLoader sender, Exception ex);


        private readonly bool isReviewEnabled;
        private IEnumerable<FlightSimInfo> flightSimInstances;

        /// <summary>
        /// Each stage result is set once through Try* setters, so the first outcome wins and a
        /// later SetException leaves already completed tasks unchanged.
        /// </summary>
        private readonly TaskCompletionSource<bool> isEvalAppliedCompletionSource = new TaskCompletionSource<bool>();
        private readonly TaskCompletionSource<IEnumerable<PModFlightSimInfo>> flightSimInfoCompletionSource = new TaskCompletionSource<IEnumerable<PModFlightSimInfo>>();
        private readonly TaskCompletionSource<int> totalNumberOfModificationsCompletionSource = new TaskCompletionSource<int>();
        private readonly TaskCompletionSource<IEnumerable<DataStorage>> dataStoragesCompletionSource = new TaskCompletionSource<IEnumerable<DataStorage>>();
        private readonly TaskCompletionSource<bool> loadFinishedCompletionSource = new TaskCompletionSource<bool>();
        private readonly TaskCompletionSource<DownloadUpdatesForReviewResult> downloadUpdatesForReviewCompletionSource = new TaskCompletionSource<DownloadUpdatesForReviewResult>();
        private readonly CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();


        public event LoadErrorHandler LoadError;

        public PModLoader(bool isReviewEnabled)
        {
            this.isReviewEnabled = isReviewEnabled;
            // The navigation root receives the tasks before any of them completes and so can await
            // them itself.
            NavigationRoot = new PModNavigationRoot(loadFinishedCompletionSource.Task, dataStoragesCompletionSource.Task, downloadUpdatesForReviewCompletionSource.Task, flightSimInfoCompletionSource.Task);

            try
            {
                FlightSimInfo.ReloadFlightSimulatorInstances();
                flightSimInstances = new List<FlightSimInfo>(FlightSimInfo.GetFlightSimulatorInstances()).AsReadOnly();

                if (flightSimInstances == null || !flightSimInstances.Any())
                {
                    // Thrown and caught at once so the exception carries a stack trace. The caller
                    // learns of it through the tasks; no load thread is started.
                    try { throw new FlightSimulatorNotFoundException(); }
                    catch (FlightSimulatorNotFoundException ex) { SetException(ex); }
                    return;
                }

                // A background thread does not keep the process alive, and its lower priority
                // keeps the loader from competing with the caller's thread.
                Thread loadThread = new Thread(Load);
                loadThread.Priority = ThreadPriority.BelowNormal;
                loadThread.IsBackground = true;
                // The static counter gives each loader a distinct name, for example Loader0 and
                // then Loader1.
                loadThread.Name = "Loader" + (threadNameSequencer++);
                loadThread.Start();
            }
            catch (Exception ex)
            {
                SetException(ex);
            }
        }

        public PModNavigationRoot NavigationRoot { get; private set; }

        public async Task Cancel()
        {
            // Cancelling stops the running-simulator poll and, through the registration in Load,
            // asks storage creation to stop.
            cancellationTokenSource.Cancel();

            NavigationRoot.Dispose();

            // A cancelled load ends in SetException, which faults the load-finished task, so
            // awaiting it here throws; that exception is only reported to telemetry.
            try
            {
                await loadFinishedCompletionSource.Task;
            }
            catch (Exception ex)
            {
                Telemetry.TrackException(ex);
            }
        }

        public async Task<Boolean> GetIsEvalApplied()
        {
            return await isEvalAppliedCompletionSource.Task;
        }

        public async Task<int> GetTotalNumberOfModifications()
        {
            return await totalNumberOfModificationsCompletionSource.Task;
        }

        public async Task<IEnumerable<DataStorage>> GetDataStorages()
        {
            return await dataStoragesCompletionSource.Task;
        }


        /// <summary>
        /// Runs as the thread's start method, so it must catch everything itself; after the first
        /// await, its continuations run without that thread's context.
        /// </summary>
        private async void Load()
        {
            try
            {
                // The projection is lazy, so each enumeration of the result creates new
                // PModFlightSimInfo objects.
                flightSimInfoCompletionSource.TrySetResult(flightSimInstances.Select(fsi => new PModFlightSimInfo(fsi)));

                if (isReviewEnabled)
                {
                    var downloadTask = ModificationDistribution.DownloadUpdatesForReviewResult.Download(cancellationTokenSource.Token);

                    // The download is not awaited here; this continuation copies its fault,
                    // cancellation or result into the review task, which is awaited before load
                    // completion is signalled.
                    downloadTask.ContinueWith(t => t.IsFaulted ? downloadUpdatesForReviewCompletionSource.TrySetException(t.Exception.InnerExceptions)
                        : t.IsCanceled ? downloadUpdatesForReviewCompletionSource.TrySetCanceled() : downloadUpdatesForReviewCompletionSource.TrySetResult(t.Result));
                }
                else
                {
                    downloadUpdatesForReviewCompletionSource.TrySetResult(null);
                }

                // Pairs every instance with every content identifier and is true if any pair has
                // the E3 edit voicepack applied; with 2 instances and 3 identifiers, up to 6
                // checks are made.
                bool isEvalApplied = flightSimInstances.SelectMany(fsi => Enum.GetValues(typeof(FlightSimulatorDefinitions.GvpContentIdentifier)).Cast<FlightSimulatorDefinitions.GvpContentIdentifier>(), (fsi, contentIdentifier) => new { fsi, contentIdentifier }).Where(a => a.fsi.GetAppliedEditVoicepack(a.contentIdentifier) == AppliedEditVoicepack.E3EditVoicepack).Select(a => a.fsi).Any();
                isEvalAppliedCompletionSource.TrySetResult(isEvalApplied);

                // Throws when cancelled, so the rest of Load is skipped and the catch reports the
                // cancellation.
                await CheckNotCancelledAndLoadAllowed();

                CreateDataStorageProgressCallback progressCallback = (string text, double progress) =>
                {
                    NavigationRoot.LoadStatusText = text;
                };


                // In review mode no distributed updates are started; the null result tells the end
                // callback to do nothing.
                BeginDownloadUpdatesCallback beginDownloadCallback = (FlightSimulatorDefinitions.GvpContentIdentifier gvpContentIdentifier, string lastReceivedUpdatePartitionKey) =>
                {
                    return isReviewEnabled ? null : DownloadDistributedUpdatesResult.BeginDownloadAndApplyUpdates(gvpContentIdentifier, lastReceivedUpdatePartitionKey, null, null);
                };


                EndDownloadUpdatesCallback endDownloadCallback = (IAsyncResult asyncResult, DataStorage dataStorage) =>
                {
                    if (asyncResult == null)
                    {
                        return;
                    }

                    DownloadDistributedUpdatesResult.EndDownloadAndApplyUpdates(asyncResult, dataStorage);
                };


                // Storage creation may publish the storages early through this callback; the later
                // TrySetResult is then ignored.
                DataStoragesAvailableCallback dataStoragesAvailableCallback = (IEnumerable<DataStorage> ds) => dataStoragesCompletionSource.TrySetResult(ds);


                CancelationRequester cancelationRequester = new CancelationRequester();
                // Bridges the token to the requester that storage creation checks.
                cancellationTokenSource.Token.Register(() => cancelationRequester.RequestCancelation());


                IEnumerable<DataStorage> dataStorages = DataStorage.CreateDataStorages(
                    DataStorageLoadType.LoadFromVoicepackAndDatabase,
                    2,
                    dataStoragesAvailableCallback,
                    progressCallback,
                    beginDownloadCallback,
                    endDownloadCallback,
                    cancelationRequester,
                    null);


                dataStoragesCompletionSource.TrySetResult(dataStorages);

                // Sums modifications over all storages; storages with 10 and 5 modifications give
                // 15.
                totalNumberOfModificationsCompletionSource.TrySetResult(dataStorages.Select(ds => ds.AllModifications.Count).Sum());

                // If the review download faulted or was cancelled, this await throws and the catch
                // faults load completion instead.
                await downloadUpdatesForReviewCompletionSource.Task;
                loadFinishedCompletionSource.TrySetResult(true);

                if (NavigationRoot != null)
                {
                    // Clears the progress text once loading has finished.
                    NavigationRoot.LoadStatusText = null;
                }
            }
            catch (Exception ex)
            {
                SetException(ex);
            }
        }


        public Task LoadFinished
        {
            get { return loadFinishedCompletionSource.Task; }
        }

        public Task DataStoragesLoaded
        {
            get { return dataStoragesCompletionSource.Task; }
        }

        /// <summary>
        /// Runs on the constructor's thread or the loader thread, and LoadError handlers run on
        /// that same thread; the review download task is not faulted here.
        /// </summary>
        private void SetException(Exception ex)
        {
            isEvalAppliedCompletionSource.TrySetException(ex);
            flightSimInfoCompletionSource.TrySetException(ex);
            totalNumberOfModificationsCompletionSource.TrySetException(ex);
            dataStoragesCompletionSource.TrySetException(ex);
            loadFinishedCompletionSource.TrySetException(ex);

            LoadError?.Invoke(this, ex);
        }


        private async Task CheckNotCancelledAndLoadAllowed()
        {
            // Polls every 100 ms until no simulator instance is running; a cancelled delay throws
            // at once.
            while (flightSimInstances.Any(fsi => fsi.IsRunning))
            {
                await Task.Delay(100, cancellationTokenSource.Token);
            }

            cancellationTokenSource.Token.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Shared by all loaders, so names keep counting up across instances.
        /// </summary>
        private static int threadNameSequencer;
    }
}
