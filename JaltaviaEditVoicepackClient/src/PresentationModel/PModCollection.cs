/*
 * Keeps a list of presentation-model wrappers in step with a data-model list, so WPF can bind to
 * it as an observable collection. Reads such as the indexer, Count, Contains and enumeration use
 * the wrapper list. Writes go only to the data-model list, and they reach the wrapper list only
 * when an EventedList reports the insert or remove back through ReceiveWeakEvent. Each inserted
 * item is wrapped by the derived class's Create and subscribed to weakly for property changes. The
 * insert is then announced with CollectionChanged and a Count change.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Jaltavia.EditVoicepack.Client.WeakEvents;
using Jaltavia.EditVoicepack.DataModel.Collections;

namespace Jaltavia.EditVoicepack.Client.PresentationModel
{
    public abstract class PModCollection<D, P> : IList<P>, INotifyCollectionChanged, INotifyPropertyChanged, IWeakEventListener, IHasVisualParent
        where P : IWrapDataModelObject<D>
    {
        private readonly IList<D> dataModelList;
        private readonly List<P> presentationModelList;
        /// <summary>
        /// When true, a property change on any member is raised again as this collection's own
        /// PropertyChanged.
        /// </summary>
        private bool relayMemberPropertyChanged = false;

        public event NotifyCollectionChangedEventHandler CollectionChanged;
        public event PropertyChangedEventHandler PropertyChanged;

        protected PModCollection(IList<D> dataModelList, object visualParent) : this(dataModelList, visualParent, false)
        {
        }

        /// <summary>
        /// With delayInitialization set, the derived class must call Initialize itself. This lets
        /// its constructor first set any fields that Create needs, before the first items are
        /// wrapped.
        /// </summary>
        protected PModCollection(IList<D> dataModelList, object visualParent, bool delayInitialization)
        {
            this.dataModelList = dataModelList;
            this.presentationModelList = new List<P>(dataModelList.Count);
            VisualParent = visualParent;
            if(!delayInitialization) Initialize();
        }

        //Properties

        public object VisualParent { get; private set; }
        protected IList<D> DataModelList => dataModelList;

        //Services

        protected abstract P Create(D item);

        protected void Initialize()
        {
            // Wraps all existing data items at index 0 before subscribing, so the starting content
            // shows up as a single Add notification.
            DataModelItemsInserted(dataModelList, 0);

            if (dataModelList is EventedList<D> eventedList)
            {
                // The listener is held weakly, so the data list does not keep this collection
                // alive.
                WeakListChangedEventManager<D>.AddListener(eventedList, this);
            }
        }

        //Publics

        public bool RelayMemberPropertyChanged
        {
            get => relayMemberPropertyChanged;
            set
            {
                if (relayMemberPropertyChanged == value) return;
                relayMemberPropertyChanged = value;
                RaisePropertyChanged(nameof(RelayMemberPropertyChanged));
            }
        }

        //Privates

        private void DataModelItemsInserted(System.Collections.IEnumerable dataModelItems, int index)
        {
            var presentationModelItems = new List<P>();
            foreach (D item in dataModelItems)
            {
                var p = Create(item);
                if (p is INotifyPropertyChanged notify) WeakPropertyChangedEventManager.AddListener(notify, this);
                presentationModelItems.Add(p);
            }
            // An empty batch changes nothing and raises no events.
            if (presentationModelItems.Count == 0) return;

            // The batch is inserted at the data list's index, so positions match the data list:
            // two items inserted at index 3 end up as wrappers 3 and 4.
            this.presentationModelList.InsertRange(index, presentationModelItems);
            RaiseCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add,
                presentationModelItems, index));
            RaisePropertyChanged(nameof(Count));
        }

        private void DataModelItemsRemoved(int index, int count)
        {
            if (count == 0) return;

            var removedPresentationModelItems = new List<P>(count);
            for (int i = 0; i < count; i++)
            {
                // The weak subscription is dropped before the wrapper leaves the list, so changes
                // on a removed item are no longer relayed.
                if (presentationModelList[index + i] is INotifyPropertyChanged notify) WeakPropertyChangedEventManager.RemoveListener(notify, this);
                removedPresentationModelItems.Add(presentationModelList[index + i]);
            }
            presentationModelList.RemoveRange(index, count);
            RaiseCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove,
                removedPresentationModelItems, index));
            RaisePropertyChanged(nameof(Count));
        }

        private void RaiseCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (CollectionChanged != null) CollectionChanged(this, e);
        }

        private void RaisePropertyChanged(string propertyName)
        {
            RaisePropertyChanged(new PropertyChangedEventArgs(propertyName));
        }

        private void RaisePropertyChanged(PropertyChangedEventArgs propertyChangedEventArgs)
        {
            if (PropertyChanged == null) return;
            PropertyChanged(this, propertyChangedEventArgs);
        }

        #region IList<P> Members

        public IEnumerator<P> GetEnumerator() => presentationModelList.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// Only the data list is changed here. The wrapper that ends up in the list is a new one
        /// from Create, made when the insert event comes back, not the item passed in.
        /// </summary>
        public void Add(P item) => dataModelList.Add(item.DataModelItem);

        public void Clear() => dataModelList.Clear();

        public bool Contains(P item) => presentationModelList.Contains(item);

        void ICollection<P>.CopyTo(P[] array, int arrayIndex) => presentationModelList.CopyTo(array, arrayIndex);

        public bool Remove(P item) => dataModelList.Remove(item.DataModelItem);

        public int Count => presentationModelList.Count;

        bool ICollection<P>.IsReadOnly => dataModelList.IsReadOnly;

        public int IndexOf(P item) => presentationModelList.IndexOf(item);

        public void Insert(int index, P item) => dataModelList.Insert(index, item.DataModelItem);

        public void RemoveAt(int index) => dataModelList.RemoveAt(index);

        public P this[int index]
        {
            get => presentationModelList[index];
            set => dataModelList[index] = value.DataModelItem;
        }

        #endregion

        bool IWeakEventListener.ReceiveWeakEvent(Type managerType, object sender, EventArgs e)
        {
            if (managerType == typeof(WeakListChangedEventManager<D>))
            {
                // Only single-item Remove and Insert actions are mirrored; any other action is
                // ignored.
                var listChangedEventArgs = (Jaltavia.EditVoicepack.DataModel.Collections.ListChangedEventArgs<D>)e;

                if (listChangedEventArgs.Action == Jaltavia.EditVoicepack.DataModel.Collections.ListAction.Remove)
                {
                    DataModelItemsRemoved(listChangedEventArgs.Index, 1);
                }
                if (listChangedEventArgs.Action == Jaltavia.EditVoicepack.DataModel.Collections.ListAction.Insert)
                {
                    DataModelItemsInserted(new D[] {listChangedEventArgs.Item}, listChangedEventArgs.Index);
                }
            }
            else if (managerType == typeof(WeakPropertyChangedEventManager))
            {
                // The member's event args are passed on unchanged, so listeners see this
                // collection as the sender together with the member's property name.
                if(relayMemberPropertyChanged) RaisePropertyChanged((PropertyChangedEventArgs) e);
            }
            return true;
        }
    }
}
