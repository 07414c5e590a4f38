using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Jaltavia.EditVoicepack.DataModel.Collections
{
    /// <summary>
    /// The list type of the model. It raises one <see cref="ListChanged"/> per element inserted or
    /// removed, on the calling thread, after the change is visible in the list.
    /// </summary>
    public class EventedList<T> : IList<T>
    {
        private readonly List<T> items = new List<T>();

        public event EventHandler<ListChangedEventArgs<T>> ListChanged;

        /// <summary>
        /// Setting an element reports the removal of the old one, then the insertion of the new one.
        /// </summary>
        public T this[int index]
        {
            get { return items[index]; }
            set
            {
                RemoveAt(index);
                Insert(index, value);
            }
        }

        public int Count => items.Count;

        public bool IsReadOnly => false;

        public void Add(T item)
        {
            Insert(items.Count, item);
        }

        /// <summary>
        /// Adds the elements one by one; the sequence is copied first, so it may be a list that
        /// the additions change.
        /// </summary>
        public void AddRange(IEnumerable<T> items)
        {
            foreach (var item in items.ToList())
            {
                Add(item);
            }
        }

        public void Insert(int index, T item)
        {
            items.Insert(index, item);
            ListChanged?.Invoke(this, new ListChangedEventArgs<T>(ListAction.Insert, item, index));
        }

        public bool Remove(T item)
        {
            var index = items.IndexOf(item);
            if (index < 0)
            {
                return false;
            }
            RemoveAt(index);
            return true;
        }

        public void RemoveAt(int index)
        {
            var item = items[index];
            items.RemoveAt(index);
            ListChanged?.Invoke(this, new ListChangedEventArgs<T>(ListAction.Remove, item, index));
        }

        /// <summary>
        /// Removes the elements from the last to the first, each with its own event.
        /// </summary>
        public void Clear()
        {
            while (items.Count > 0)
            {
                RemoveAt(items.Count - 1);
            }
        }

        public bool Contains(T item) => items.Contains(item);

        public int IndexOf(T item) => items.IndexOf(item);

        public void CopyTo(T[] array, int arrayIndex) => items.CopyTo(array, arrayIndex);

        /// <summary>
        /// Enumerates a copy, so the list may change while it is enumerated (e.g. removing each
        /// child group in turn).
        /// </summary>
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items.ToArray()).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
