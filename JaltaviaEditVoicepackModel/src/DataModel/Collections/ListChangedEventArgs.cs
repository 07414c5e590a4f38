using System;

namespace Jaltavia.EditVoicepack.DataModel.Collections
{
    /// <summary>
    /// One element inserted into or removed from an <see cref="EventedList{T}"/>.
    /// </summary>
    public class ListChangedEventArgs<T> : EventArgs
    {
        internal ListChangedEventArgs(ListAction action, T item, int index)
        {
            Action = action;
            Item = item;
            Index = index;
        }

        public ListAction Action { get; }

        public T Item { get; }

        /// <summary>
        /// The element's index after an insertion, or its former index before a removal.
        /// </summary>
        public int Index { get; }
    }
}
