using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Jaltavia.EditVoicepack.DataModel.Collections;

namespace Jaltavia.EditVoicepack.DataModel
{
    /// <summary>
    /// A node of the modification tree: a <see cref="Group"/> or a <see cref="Modification"/>.
    /// Items compare by reference.
    /// </summary>
    public abstract class MyItem : INotifyPropertyChanged
    {
        private Inclusion inclusion;
        private string description;

        internal MyItem(Inclusion inclusion)
        {
            this.inclusion = inclusion;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public Guid Id { get; set; } = Guid.NewGuid();

        /// <summary>
        /// The user's own choice. Setting it raises Inclusion, then IsIncluded for this item and
        /// every item below it whose effective inclusion changed.
        /// </summary>
        public Inclusion Inclusion
        {
            get { return inclusion; }
            set
            {
                if (inclusion == value)
                {
                    return;
                }
                var before = TakeIncluded(InclusionDependents);
                inclusion = value;
                RaisePropertyChanged(nameof(Inclusion));
                RaiseIncludedChanges(before);
            }
        }

        /// <summary>
        /// The effective inclusion: whether the voice pack update applies this item.
        /// </summary>
        public abstract bool IsIncluded { get; }

        public abstract string DisplayTitle { get; }

        public string Description
        {
            get { return description; }
            set { Set(ref description, value); }
        }

        /// <summary>
        /// The ids of the warnings the user chose to ignore for this item.
        /// </summary>
        public EventedList<string> IgnoredWarnings { get; } = new EventedList<string>();

        /// <summary>
        /// The storage whose tree holds this item; null for a group outside any storage.
        /// </summary>
        public abstract DataStorage Storage { get; }

        /// <summary>
        /// The time (UTC) of the last change; property setters update it.
        /// </summary>
        public DateTime Timestamp { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// This item and the items whose effective inclusion follows it.
        /// </summary>
        internal abstract IEnumerable<MyItem> InclusionDependents { get; }

        /// <summary>
        /// The effective inclusion of the given items, to pass to <see cref="RaiseIncludedChanges"/>
        /// after a change.
        /// </summary>
        internal static List<KeyValuePair<MyItem, bool>> TakeIncluded(IEnumerable<MyItem> items)
        {
            return items.Distinct().Select(item => new KeyValuePair<MyItem, bool>(item, item.IsIncluded)).ToList();
        }

        internal static void RaiseIncludedChanges(List<KeyValuePair<MyItem, bool>> before)
        {
            foreach (var pair in before.Where(pair => pair.Key.IsIncluded != pair.Value))
            {
                pair.Key.RaisePropertyChanged(nameof(IsIncluded));
            }
        }

        internal void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Stores a changed value, updates <see cref="Timestamp"/> and raises the property and then
        /// the names in <paramref name="alsoChanged"/>.
        /// </summary>
        internal void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null, params string[] alsoChanged)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return;
            }
            field = value;
            Timestamp = DateTime.UtcNow;
            RaisePropertyChanged(propertyName);
            foreach (var name in alsoChanged)
            {
                RaisePropertyChanged(name);
            }
        }
    }
}
