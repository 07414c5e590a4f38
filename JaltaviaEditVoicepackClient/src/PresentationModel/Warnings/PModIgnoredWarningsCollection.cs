/*
 * Add and Remove on this wrapper are the path that records undo steps, with the change's index, in
 * the main form's undo buffer. The indexer setter, Clear, Insert and RemoveAt write to the data
 * list without an undo entry. Only insert and remove notifications from the data list become
 * CollectionChanged events.
 */
using Jaltavia.EditVoicepack.Client.WeakEvents;
using Jaltavia.EditVoicepack.DataModel.Collections;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;

namespace Jaltavia.EditVoicepack.Client.PresentationModel.Warnings
{
    /// <summary>
    /// A persistent list of the ignored warnings for a specific item which stores them in the data model
    /// as strings. Wraps the list from the data model and modifies it in a weak event pattern.
    /// </summary>
    public class PModIgnoredWarningsCollection : IList<string>, INotifyCollectionChanged, IWeakEventListener
    {
        private readonly EventedList<string> dataModelList;

        public PModIgnoredWarningsCollection(EventedList<string> dataModelWarningIds)
        {
            dataModelList = dataModelWarningIds;
            WeakListChangedEventManager<string>.AddListener(dataModelWarningIds, this);
        }

        string IList<string>.this[int index] { get => dataModelList[index]; set => dataModelList[index] = value; }

        public int Count => dataModelList.Count();

        public bool IsReadOnly => dataModelList.IsReadOnly;

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        public bool ReceiveWeakEvent(Type managerType, object sender, EventArgs e)
        {
            if (e is ListChangedEventArgs<string> args)
            {
                switch (args.Action)
                {
                    // Each insert or remove carries its single item and index into the standard
                    // Add or Remove event; any other list action is not forwarded.
                    case ListAction.Insert: CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, new string[] { args.Item }, args.Index)); break;
                    case ListAction.Remove: CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, new string[] { args.Item }, args.Index)); break;
                }
            }
            return true;
        }

        public void Add(string item)
        {
            // Adding an identifier that is already present does nothing and records no undo entry.
            if (dataModelList.Contains(item)) { return; }
            dataModelList.Add(item);
            // The item was appended, so its index is the new Count minus one; for example adding
            // to a list of 2 records index 2.
            MainForm.Instance.UndoBuffer.ListItemInserted(this, item, Count - 1);
        }

        void ICollection<string>.Clear() => dataModelList.Clear();

        public bool Contains(string item) => dataModelList.Contains(item);

        public void CopyTo(string[] array, int arrayIndex) => dataModelList.CopyTo(array, arrayIndex);

        public IEnumerator<string> GetEnumerator() => dataModelList.GetEnumerator();

        int IList<string>.IndexOf(string item) => dataModelList.IndexOf(item);

        void IList<string>.Insert(int index, string item) => dataModelList.Insert(index, item);

        public bool Remove(string item)
        {
            // The index is read before removal so the undo entry can restore the identifier at its
            // old position; nothing is recorded when it was absent.
            int index = dataModelList.IndexOf(item);
            bool wasThere = dataModelList.Remove(item);
            if (wasThere)
            {
                MainForm.Instance.UndoBuffer.ListItemRemoved(this, item, index);
            }
            return wasThere;
        }

        void IList<string>.RemoveAt(int index) => dataModelList.RemoveAt(index);

        IEnumerator IEnumerable.GetEnumerator() => dataModelList.GetEnumerator();
    }
}
