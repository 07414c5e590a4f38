/*
 * Exposes the installation folders of the global flight simulator instance list as an observable
 * list of strings, through one shared instance held in a static field. Add, Insert and Clear write
 * to the source list, not to the local list. The local list changes only when the source reports a
 * change through the weak list-changed listener, which keeps both lists index-aligned and raises
 * CollectionChanged. Lookups normalize the given path before comparing it with the stored folders.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Jaltavia.EditVoicepack.DataModel;
using Jaltavia.EditVoicepack.DataModel.Collections;
using Jaltavia.EditVoicepack.DomainModel.TroubleShoot;

namespace Jaltavia.EditVoicepack.Client.PresentationModel
{

    public class PModFlightSimulatorInstancePathCollection : IList<string>, INotifyCollectionChanged, IWeakEventListener
    {
        /// <summary>
        /// The global instance list; the local entries mirror it position for position.
        /// </summary>
        readonly EventedList<FlightSimInfo> source;
        readonly List<string> list = new List<string>();

        private PModFlightSimulatorInstancePathCollection(){
            this.source =FlightSimInfo.GetFlightSimulatorInstances();
            // Existing folders are copied before the listener is attached, so later changes arrive
            // as indexed events against this starting content.
            foreach (var fsInfo in this.source) {
                list.Add(fsInfo.FlightSimulatorFolder);
            }
            WeakEvents.WeakListChangedEventManager<Jaltavia.EditVoicepack.DataModel.FlightSimInfo>.AddListener(this.source,
                this);
        }

        public static PModFlightSimulatorInstancePathCollection Instance {
            get { return instance; }
        }
        private static readonly PModFlightSimulatorInstancePathCollection instance = new PModFlightSimulatorInstancePathCollection();

        #region IEnumerable<string> Members

        public IEnumerator<string> GetEnumerator() {
            return this.list.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() {
            return this.GetEnumerator();
        }

        #endregion

        #region ICollection<string> Members

        public void Add(string item) {
            // Appending means inserting at the current count, which is the end of the source list.
            this.Insert(this.Count, item);
        }

        /// <summary>
        /// Refuses when any instance was autodetected. Otherwise it removes the first source entry
        /// repeatedly until none remain, and each removal reaches the local list through the
        /// listener.
        /// </summary>
        void ICollection<string>.Clear() {
            if (this.source.Any(fsInfo => fsInfo.IsAutoDetected)) {
                throw new NotSupportedException("Unable to clear the list, it contains autodetected items");
            }
            while(this.source.Any()) {
                this.source.RemoveAt(0);
            }
        }

        public bool Contains(string item) {
            // Null or empty paths are never contained; other paths are normalized and compared
            // with the stored folder strings as they are.
            if (string.IsNullOrEmpty(item)) {
                return false;
            }
            item = SystemAccess.NormalizePathName(item);
            return this.list.Contains(item);
        }

        void ICollection<string>.CopyTo(string[] array, int arrayIndex) {
            this.list.CopyTo(array, arrayIndex);
        }

        public bool Remove(string item) {
            throw new NotImplementedException(
                "I need to figure out what this means. Can you deselect autodetected onces as well? Do they need to remove modifications when updating (I assume so)"
                );
        }

        public int Count {
            get { return this.list.Count; }
        }

        bool ICollection<string>.IsReadOnly {
            get { return false; }
        }

        #endregion

        #region IList<string> Members

        public int IndexOf(string item) {
            // Returns -1 for null or empty input, otherwise the index of the normalized path.
            if (string.IsNullOrEmpty(item)) {
                return -1;
            }
            return list.IndexOf(SystemAccess.NormalizePathName(item));
        }

        public void Insert(int index, string item) {
            // The path is wrapped in a new FlightSimInfo first, so the duplicate check compares
            // its FlightSimulatorFolder with those already loaded; a duplicate throws before the
            // source changes.
            var fsInfo = new FlightSimInfo(item);
            if(this.source.Any(existing => existing.FlightSimulatorFolder == fsInfo.FlightSimulatorFolder)) {
                throw new Exception("The flight simulator installation at \"" + fsInfo.FlightSimulatorFolder +
                                    "\" is already loaded in EditVoicepack.");
            }
            // The local list and CollectionChanged follow through ReceiveWeakEvent, at the same
            // index.
            this.source.Insert(index, fsInfo);
        }

        public void RemoveAt(int index) {
            this.Remove(this.list[index]);
        }

        public string this[int index] {
            get { return this.list[index]; }
            set { throw new NotImplementedException("Need to find out what this means for autodetected items - they might not be possible to remove, or it flags them as removed or something"); }
        }

        #endregion

        #region INotifyCollectionChanged Members

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        #endregion

        #region IWeakEventListener Members

        bool IWeakEventListener.ReceiveWeakEvent(Type managerType, object sender, EventArgs e) {
            // Only events from this collection's own source list are handled; any other event is
            // ignored and still reported as handled.
            if (managerType == typeof(WeakEvents.WeakListChangedEventManager<FlightSimInfo>)
                && this.source == sender) {
                var ev = e as ListChangedEventArgs<FlightSimInfo>;
                // The index refers to the source list, and it is valid for the local list because
                // both hold their entries in the same order.
                int index = ev.Index;
                switch (ev.Action) {
                    case ListAction.Added:
                        this.list.Insert(index, ev.Item.FlightSimulatorFolder);
                        if (this.CollectionChanged != null) {
                            this.CollectionChanged(
                                this,
                                new NotifyCollectionChangedEventArgs(
                                    NotifyCollectionChangedAction.Add, this.list[index], index));
                        }
                        break;
                    case ListAction.Removed:
                        // The folder is read before removal so the Remove notification can report
                        // the item that was at that index.
                        var removedFolder = this.list[index];
                        this.list.RemoveAt(ev.Index);
                        if (this.CollectionChanged != null) {
                            this.CollectionChanged(
                                this,
                                new NotifyCollectionChangedEventArgs(
                                    NotifyCollectionChangedAction.Remove,
                                    removedFolder,
                                    index));
                        }
                        break;
                    default:
                        throw new NotImplementedException();
                }
            }
            return true;
        }

        #endregion
    }
}
