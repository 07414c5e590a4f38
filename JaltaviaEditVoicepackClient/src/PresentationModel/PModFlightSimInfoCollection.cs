/*
 * Keeps a sorted, read-only, observable view of the flight simulator instances that pass an
 * include filter. Each data-model instance is mapped to a presentation model through the supplied
 * factory. The constructor fills the view from the global instance list and then follows that list
 * through a weak list-changed listener. Every presentation model seen is also watched through a
 * weak property-changed listener, so a change such as selection can move it into or out of the
 * view. Each insert or removal raises CollectionChanged, followed by property notifications for
 * the values derived from the items.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;

namespace Jaltavia.EditVoicepack.Client.PresentationModel
{
    public class PModFlightSimInfoCollection : IList<PModFlightSimInfo>, INotifyCollectionChanged, IWeakEventListener, INotifyPropertyChanged {
        /// <summary>
        /// Decides which data-model instances appear in the view; it is checked again on every item
        /// property change, so its answer can change over time.
        /// </summary>
        private readonly Func<DataModel.FlightSimInfo, bool> include;
        private string warningText;
        private readonly Func<Jaltavia.EditVoicepack.DataModel.FlightSimInfo, PModFlightSimInfo> getOrCreatePresentationModel;
        /// <summary>
        /// Set only by the filter-building constructor; when it stays null, Equals and GetHashCode
        /// fall back to reference identity.
        /// </summary>
        private readonly bool? selectedOnly;

        /// <summary>
        /// Builds the include predicate: an instance passes when selection is not required or its
        /// presentation model IsSelected, and when no definition is given or its definition is that
        /// one. For example, selectedOnly true with a definition D admits only the selected
        /// instances of D.
        /// </summary>
        public PModFlightSimInfoCollection(
            bool selectedOnly,
            DomainModel.FlightSimulatorDefinitions.FlightSimulatorDefinition definitionOrNull,
            Func<Jaltavia.EditVoicepack.DataModel.FlightSimInfo, PModFlightSimInfo> getOrCreatePresentationModel) : this(
                fsInfo => (!selectedOnly || getOrCreatePresentationModel(fsInfo).IsSelected) &&
                    (definitionOrNull == null || fsInfo.FlightSimulatorDefinition == definitionOrNull),
                getOrCreatePresentationModel) {
            // Assigned after the chained constructor has already filled the view; the field feeds
            // only Equals and GetHashCode.
            this.selectedOnly = selectedOnly;
        }

        public string FlightSimulatorFullTitle {
            get {
                // Title of the first item's definition, or null when the view is empty.
                return list.Select(fsi => fsi.FlightSimInfo.FlightSimulatorDefinition.FullTitle).FirstOrDefault();
            }
        }

        public bool IsExperimental {
            get {
                // False for an empty view.
                return list.Any(fsi => fsi.FlightSimInfo.FlightSimulatorDefinition.IsExperimental);
            }
        }

        public bool IsEvaluation {
            get {
                return EditVoicepackLicense.Instance.IsEvaluation;
            }
        }

        public string WarningText {
            get {
                return this.warningText;
            }
            set {
                if (this.warningText != value) {
                    this.warningText = value;
                    // IsWarningTextVisible is derived from the same field, so both notifications
                    // go out together.
                    this.OnPropertyChanged("WarningText");
                    this.OnPropertyChanged("IsWarningTextVisible");
                }
            }
        }

        public bool IsWarningTextVisible {
            get {
                return !string.IsNullOrEmpty(this.warningText);
            }
        }

        public string FlightSimulatorMainExecutableFilename {
            get {
                // Null unless the items share exactly one executable name: an empty view gives
                // zero names, and a mixed view gives two or more.
                var names = list.Select(fsi => fsi.FlightSimInfo.FlightSimulatorDefinition.MainExecutableFilename).Distinct().ToList();
                if (names.Count != 1) {
                    return null;
                }
                return names.First();
            }
        }

        public string FlightSimulatorId {
            get {
                // Same rule as the executable name: one distinct id, or null. Equals and
                // GetHashCode use this value.
                var ids = list.Select(fsi => fsi.FlightSimInfo.FlightSimulatorDefinition.Id).Distinct().ToList();
                if (ids.Count != 1) {
                    return null;
                }
                return ids.First();
            }
        }

        /// <summary>
        /// Items currently in the view, kept in the order of the default comparer for
        /// PModFlightSimInfo so BinarySearch can find insertion points.
        /// </summary>
        readonly List<PModFlightSimInfo> list = new List<PModFlightSimInfo>();
        /// <summary>
        /// Every presentation model this collection has subscribed to, including ones the filter
        /// excluded, so that each is subscribed once and a later property change can still bring it
        /// in.
        /// </summary>
        readonly List<PModFlightSimInfo> flightSimInfosListenedTo = new List<PModFlightSimInfo>();

        public PModFlightSimInfoCollection(Func<Jaltavia.EditVoicepack.DataModel.FlightSimInfo, bool> include,
            Func<Jaltavia.EditVoicepack.DataModel.FlightSimInfo, PModFlightSimInfo> getOrCreatePresentationModel) {
            this.getOrCreatePresentationModel = getOrCreatePresentationModel;
            this.include = include;
            // Filling runs before the listener is attached; each instance goes through
            // SourceAdded, which applies the filter and the ordering.
            var simInfos = Jaltavia.EditVoicepack.DataModel.FlightSimInfo.GetFlightSimulatorInstances();
            foreach (var fsInfo in simInfos) {
                this.SourceAdded(fsInfo);
            }
            WeakEvents.WeakListChangedEventManager<Jaltavia.EditVoicepack.DataModel.FlightSimInfo>.AddListener(simInfos,
                this);
        }

        public int Count {
            get { return list.Count; }
        }

        public bool IsEmpty {
            get { return this.Count == 0; }
        }

        public bool ContainItems {
            get { return this.Count > 0; }
        }

        #region IEnumerable<FlightSimInfo> Members

        public IEnumerator<PModFlightSimInfo> GetEnumerator() {
            return this.list.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() {
            return GetEnumerator();
        }

        #endregion

        #region ICollection<FlightSimInfo> Members

        /// <summary>
        /// Every mutator throws; the contents change only through source events.
        /// </summary>
        public void Add(PModFlightSimInfo item) {
            throw new NotSupportedException("The collection is read only");
        }

        public void Clear() {
            throw new NotSupportedException("The collection is read only");
        }

        public bool Contains(PModFlightSimInfo item) {
            return list.Contains(item);
        }

        public void CopyTo(PModFlightSimInfo[] array, int arrayIndex) {
            list.CopyTo(array, arrayIndex);
        }

        public bool Remove(PModFlightSimInfo item) {
            throw new NotSupportedException("The collection is read only");
        }

        public bool IsReadOnly {
            get { return true; }
        }

        #endregion

        #region IList<FlightSimInfo> Members

        public int IndexOf(PModFlightSimInfo item) {
            return list.IndexOf(item);
        }

        public void Insert(int index, PModFlightSimInfo item) {
            throw new NotSupportedException("The collection is read only");
        }

        public void RemoveAt(int index) {
            throw new NotSupportedException("The collection is read only");
        }

        public PModFlightSimInfo this[int index] {
            get { return list[index]; }
            set { throw new NotSupportedException("The collection is read only"); }
        }

        #endregion

        #region INotifyCollectionChanged Members

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        #endregion

        #region IWeakEventListener Members

        /// <summary>
        /// Handles two kinds of events: additions and removals on the global instance list, and
        /// property changes on any watched presentation model. Any other list action throws
        /// NotImplementedException.
        /// </summary>
        bool IWeakEventListener.ReceiveWeakEvent(Type managerType, object sender, EventArgs e) {
            if (managerType == typeof(WeakEvents.WeakListChangedEventManager<Jaltavia.EditVoicepack.DataModel.FlightSimInfo>)) {
                var ev = e as Jaltavia.EditVoicepack.DataModel.Collections.ListChangedEventArgs<Jaltavia.EditVoicepack.DataModel.FlightSimInfo>;
                switch (ev.Action) {
                    case Jaltavia.EditVoicepack.DataModel.Collections.ListAction.Added:
                        this.SourceAdded(ev.Item);
                        break;

                    case Jaltavia.EditVoicepack.DataModel.Collections.ListAction.Removed:
                        this.SourceRemoved(ev.Item);
                        break;
                    default:
                        throw new NotImplementedException();
                }
            }
            else if (managerType == typeof(WeakEvents.WeakPropertyChangedEventManager)) {
                if (sender is PModFlightSimInfo) {
                    // Item property changes are passed on to ListItemPropertyChanged before the
                    // filter is checked again.
                    this.ListItemPropertyChanged?.Invoke(sender, (PropertyChangedEventArgs)e);
                    this.SourceChanged((PModFlightSimInfo)sender);
                }
            }
            return true;
        }

        private void SourceAdded(Jaltavia.EditVoicepack.DataModel.FlightSimInfo item) {
            this.SourceAdded(this.getOrCreatePresentationModel(item));
        }

        private void SourceAdded(PModFlightSimInfo fsInfo) {
            int oldCount = this.Count;

            // Subscription comes before the filter check, so an instance excluded now, for example
            // an unselected one in a selected-only view, is still watched and can be added once
            // its properties change.
            if (!this.flightSimInfosListenedTo.Contains(fsInfo)) {
                WeakEvents.WeakPropertyChangedEventManager.AddListener(fsInfo, this);
                this.flightSimInfosListenedTo.Add(fsInfo);
            }

            if (!this.include(fsInfo.FlightSimInfo)) {
                return;
            }
            // A non-negative result means the item is already in the view, so repeated calls from
            // SourceChanged change nothing.
            var index = this.list.BinarySearch(fsInfo);
            if (index >= 0)
                return;
            // A negative result is the bitwise complement of the insertion point: for example -3
            // becomes 2, and inserting there keeps the list sorted.
            index = ~index;
            this.list.Insert(index, fsInfo);

            this.CollectionChanged?.Invoke(
                this,
                new NotifyCollectionChangedEventArgs(
                    NotifyCollectionChangedAction.Add,
                    fsInfo,
                    index));

            if (oldCount != this.Count) {
                this.OnPropertyChanged("Count");
                // Emptiness changes only when the view goes from empty to non-empty; the
                // properties read from the items can change with any item.
                if (oldCount == 0) {
                    this.OnPropertyChanged("IsEmpty");
                    this.OnPropertyChanged("ContainItems");
                }
                this.OnPropertyChanged("IsExperimental");
                this.OnPropertyChanged("FlightSimulatorFullTitle");
                this.OnPropertyChanged("FlightSimulatorId");
            }
        }

        private void SourceRemoved(Jaltavia.EditVoicepack.DataModel.FlightSimInfo item) {
            var oldCount = this.Count;

            // Walks backwards so that removing an entry does not shift the positions still to be
            // visited, and each Remove notification carries the index the entry had at that
            // moment.
            for (int i = this.list.Count - 1; i >= 0; i--) {
                // Matches by folder rather than by reference, so any entry for the same
                // installation folder is dropped.
                if (this.list[i].FlightSimulatorFolder != item.FlightSimulatorFolder)
                    continue;
                var fsInfo = this.list[i];
                this.list.RemoveAt(i);
                this.CollectionChanged?.Invoke(
                    this,
                    new NotifyCollectionChangedEventArgs(
                        NotifyCollectionChangedAction.Remove, fsInfo, i));
            }

            if (oldCount != this.Count) {
                this.OnPropertyChanged("Count");
                // Emptiness is raised again only once the view is empty.
                if (this.Count == 0) {
                    this.OnPropertyChanged("IsEmpty");
                    this.OnPropertyChanged("ContainItems");
                }
                this.OnPropertyChanged("IsExperimental");
                this.OnPropertyChanged("FlightSimulatorFullTitle");
                this.OnPropertyChanged("FlightSimulatorId");
            }
        }

        /// <summary>
        /// Called for every property change of a watched item. If the filter now admits it,
        /// SourceAdded inserts it, or does nothing when it is already there. Otherwise it is
        /// removed by folder, which does nothing when it is absent.
        /// </summary>
        private void SourceChanged(PModFlightSimInfo item) {
            if (this.include(item.FlightSimInfo))
                this.SourceAdded(item);
            else
                this.SourceRemoved(item.FlightSimInfo);
        }

        #endregion

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Relays property changes of individual items, whether or not the item is currently in the
        /// view.
        /// </summary>
        public event PropertyChangedEventHandler ListItemPropertyChanged;


        protected virtual void OnPropertyChanged(string propertyName) {
            if (this.PropertyChanged != null) {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion

        /// <summary>
        /// Only collections made by the filter-building constructor compare by value: two are equal
        /// when they have the same selection flag and the same FlightSimulatorId. Two empty
        /// collections with the same flag are therefore equal, since both ids are null.
        /// </summary>
        public override bool Equals(object obj) {
            if (!selectedOnly.HasValue) {
                return base.Equals(obj);
            }
            var other = obj as PModFlightSimInfoCollection;
            return other != null &&
                this.selectedOnly == other.selectedOnly &&
                this.FlightSimulatorId == other.FlightSimulatorId;
        }

        public override int GetHashCode() {
            if (!selectedOnly.HasValue) {
                return base.GetHashCode();
            }
            // A null id hashes as the empty string. For example, an id hashing to 5 gives 15, plus
            // 1 when selectedOnly is true.
            int hashCode = (FlightSimulatorId ?? "").GetHashCode() * 3;
            hashCode += selectedOnly.Value ? 1 : 0;
            return hashCode;
        }
    }
}
