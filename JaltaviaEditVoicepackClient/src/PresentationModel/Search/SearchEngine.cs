/*
 * Keeps a concurrent map from each record's key to a SearchRecord built by the fields delegate,
 * and answers free-text or pre-parsed queries against it on the thread pool. The constructor hooks
 * every record in the source collection and subscribes weakly to that collection's change events.
 * ReceiveWeakEvent keeps the map in step: a property change rebuilds one entry, adds hook items,
 * removes unhook them, and a Reset rebuilds everything from the sender. Searches read the map's
 * values in parallel while these events may be writing to it, which the ConcurrentDictionary
 * tolerates.
 */
using Jaltavia.EditVoicepack.Client.WeakEvents;
using Jaltavia.EditVoicepack.DataModel.Collections;
using Jaltavia.EditVoicepack.DomainModel;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Jaltavia.EditVoicepack.Client.PresentationModel.Search
{
	public class SearchEngine<TRecord, TId> : IWeakEventListener
	{
		/// <summary>
		/// Two records with the same key share one map slot, so whichever was hooked last replaces
		/// the other.
		/// </summary>
		private readonly Func<TRecord, TId> keyFunc;
		private readonly Func<TRecord, IEnumerable<SearchField>> fieldsFunc;
		private readonly ConcurrentDictionary<TId, SearchRecord<TRecord>> searchCollection = new ConcurrentDictionary<TId, SearchRecord<TRecord>>();
		/// <summary>
		/// Leaves two cores free but never drops below 2: 8 processors give 6, and 2 or 3
		/// processors give 2.
		/// </summary>
		private static readonly int MaxConcurrent = Math.Max(2, Environment.ProcessorCount - 2);
		/// <summary>
		/// The source is not stored anywhere, so nothing can cancel this token.
		/// </summary>
		private static readonly CancellationToken NeverCancellingToken = new CancellationTokenSource().Token;

		public SearchEngine(IEnumerable<TRecord> collection, Func<TRecord, TId> keyFunc, Func<TRecord, IEnumerable<SearchField>> fieldsFunc)
		{
			this.keyFunc = keyFunc;
			this.fieldsFunc = fieldsFunc;

			if (collection == null)
				throw new ArgumentNullException("collection");

			foreach (TRecord item in collection)
			{
				this.HookItem(item);
			}

			// A collection that is both kinds is only watched through INotifyCollectionChanged,
			// because the branches below are exclusive.
			var notifyCollection = collection as INotifyCollectionChanged;
			var eventedList = collection as EventedList<TRecord>;
			if (notifyCollection != null)
			{
				WeakCollectionChangedEventManager.AddListener(notifyCollection, this);
			}
			else if (eventedList != null)
			{
				WeakListChangedEventManager<TRecord>.AddListener(eventedList, this);
			}

			// startup performance is atrocious, so we pre-load all the lazy loaded
			// properties on a background thread
			ThreadPool.QueueUserWorkItem(o =>
			{
				// Reading DoubleMetaphones forces each field's lazy normalization and phonetic
				// encoding ahead of the first search, and ToList drives the enumeration. A failure
				// is only reported, so it does not escape the pool thread.
				try
				{
					// ReSharper disable once ReturnValueOfPureMethodIsNotUsed
					searchCollection.Values.SelectMany(record => record.Fields, (record, field) => field.DoubleMetaphones).ToList();
				}
				catch (Exception ex)
				{
					Telemetry.TrackException(ex);
				}
			});
		}

		public Task<IEnumerable<TRecord>> Search(string searchTerm)
		{
			return this.Search(searchTerm, NeverCancellingToken);
		}

		public Task<IEnumerable<TRecord>> Search(string searchTerm, CancellationToken cancellationToken)
		{
			// The string is parsed once and materialized so every record is scored against the
			// same parts.
			return this.Search(SearchQueryPart.GetQuery(searchTerm).ToList(), cancellationToken);
		}

		public Task<IEnumerable<TRecord>> Search(IEnumerable<SearchQueryPart> queryParts)
		{
			return this.Search(queryParts, NeverCancellingToken);
		}

		public async Task<IEnumerable<TRecord>> Search(IEnumerable<SearchQueryPart> queryParts, CancellationToken cancellationToken)
		{
			var searchThreadCompletionTask = new TaskCompletionSource<IEnumerable<TRecord>>();
			// Enumerated once on the caller's thread, so the worker and every record share one
			// list.
			var queryPartList = queryParts.ToList();
			// The TaskCompletionSource carries the worker's outcome back to the awaiting caller.
			ThreadPool.QueueUserWorkItem(o =>
			{
				try
				{
					// Records scoring zero are dropped. The rest are sorted descending, so the
					// best matches come first.
					var results = searchCollection.Values
												  .AsParallel()
												  .WithDegreeOfParallelism(MaxConcurrent)
												  .WithCancellation(cancellationToken)
												  .Select(record => new
												  {
													  record,
													  match = record.GetMatch(queryPartList)
												  })
												  .Where(a => a.match > 0)
												  .OrderByDescending(a => a.match)
												  .Select(a => a.record.SourceItem);
					// ToList runs the whole parallel query inside the try, so cancellation and
					// errors raised while scoring reach the catch blocks below.
					searchThreadCompletionTask.TrySetResult(results.ToList().AsReadOnly());
				}
				catch (OperationCanceledException)
				{
					// WithCancellation reports a cancelled token this way, and the awaited task
					// ends cancelled instead of faulted.
					searchThreadCompletionTask.TrySetCanceled();
				}
				catch (Exception ex)
				{
					searchThreadCompletionTask.TrySetException(ex);
				}
			});

			return await searchThreadCompletionTask.Task;
		}

		bool IWeakEventListener.ReceiveWeakEvent(Type managerType, object sender, EventArgs e)
		{
			var prop = e as PropertyChangedEventArgs;
			if (prop != null)
			{
				// The sender is assumed to be a TRecord. Its SearchRecord is rebuilt with fresh
				// fields, which drops any lazily cached normalized text or metaphones.
				var record = (TRecord)sender;
				searchCollection[this.keyFunc(record)] = new SearchRecord<TRecord>(record, this.fieldsFunc(record));
			}

			var coll = e as NotifyCollectionChangedEventArgs;
			if (coll != null)
			{
				// The map is cleared right after unhooking, so entries are not removed one by one.
				// The sender must enumerate as TRecord for the rehook.
				if (coll.Action == NotifyCollectionChangedAction.Reset)
				{
					foreach (var item in this.searchCollection)
					{
						this.UnhookItem(item.Value.SourceItem, removeFromList: false);
					}

					this.searchCollection.Clear();

					foreach (TRecord item in (IEnumerable<TRecord>)sender)
					{
						this.HookItem(item);
					}
				}
				else
				{
					// Replace and Move carry both lists, so old items are removed before new ones
					// are added; a moved item is removed and then hooked again.
					if (coll.OldItems != null)
					{
						foreach (TRecord item in coll.OldItems)
						{
							this.UnhookItem(item, removeFromList: true);
						}
					}

					if (coll.NewItems != null)
					{
						foreach (TRecord item in coll.NewItems)
						{
							this.HookItem(item);
						}
					}
				}
			}

			var list = e as ListChangedEventArgs<TRecord>;
			if (list != null)
			{
				// Only Add and Remove are handled for EventedList changes; any other action
				// throws.
				switch (list.Action)
				{
					case ListAction.Add:
						HookItem(list.Item);
						break;

					case ListAction.Remove:
						this.UnhookItem(list.Item, removeFromList: true);
						break;

					default:
						throw new NotSupportedException("Unknown list operation: " + list.Action);
				}
			}

			// Returning true tells the weak event manager the event was handled.
			return true;
		}

		private void HookItem(TRecord item)
		{
			// An existing entry with the same key is overwritten, not duplicated.
			searchCollection[this.keyFunc(item)] = new SearchRecord<TRecord>(item, this.fieldsFunc(item));
			var notifyPropertyChangedItem = item as INotifyPropertyChanged;
			if (notifyPropertyChangedItem != null)
			{
				WeakPropertyChangedEventManager.AddListener(notifyPropertyChangedItem, this);
			}
		}

		private void UnhookItem(TRecord item, bool removeFromList)
		{
			// Reset passes false because it clears the whole map itself.
			if (removeFromList)
			{
				SearchRecord<TRecord> _;
				this.searchCollection.TryRemove(this.keyFunc(item), out _);
			}

			var notifyPropertyChangedItem = item as INotifyPropertyChanged;
			if (notifyPropertyChangedItem != null)
			{
				WeakPropertyChangedEventManager.RemoveListener(notifyPropertyChangedItem, this);
			}
		}
	}
}
