using System;
using System.Collections.Generic;
using System.ComponentModel;
using Jaltavia.EditVoicepack.DataModel.Collections;

namespace Jaltavia.EditVoicepack.DataModel
{
    /// <summary>
    /// A live view of the keys of a storage's modifications that pass a filter: <see cref="List"/>
    /// gains a key when its first passing modification appears and loses it with its last. A
    /// modification counts while any group of the storage's tree holds it.
    /// </summary>
    public abstract class ModificationGroupMonitor<T> : IDisposable
    {
        private readonly DataStorage dataStorage;
        /// <summary>The number of watched groups holding each modification.</summary>
        private readonly Dictionary<Modification, int> holders = new Dictionary<Modification, int>();
        /// <summary>The key of each passing modification.</summary>
        private readonly Dictionary<Modification, T> keys = new Dictionary<Modification, T>();
        private readonly Dictionary<T, ModificationGroupMonitorEntry<T>> entries = new Dictionary<T, ModificationGroupMonitorEntry<T>>();

        /// <summary>
        /// Stores the storage only; the derived class calls <see cref="InitializeBase"/> once its
        /// filter is set.
        /// </summary>
        protected ModificationGroupMonitor(DataStorage dataStorage)
        {
            this.dataStorage = dataStorage;
        }

        public EventedList<ModificationGroupMonitorEntry<T>> List { get; } = new EventedList<ModificationGroupMonitorEntry<T>>();

        /// <summary>
        /// Starts watching the storage's tree and fills <see cref="List"/>.
        /// </summary>
        protected void InitializeBase()
        {
            Watch(dataStorage, true);
        }

        protected abstract bool IsIncluded(Modification mod);

        protected abstract T GetGroupKey(Modification mod);

        public void Dispose()
        {
            Watch(dataStorage, false);
        }

        private void Watch(Group group, bool watch)
        {
            foreach (var descendent in group.Descendents)
            {
                if (watch)
                {
                    descendent.Groups.ListChanged += GroupsChanged;
                    descendent.Modifications.ListChanged += ModificationsChanged;
                }
                else
                {
                    descendent.Groups.ListChanged -= GroupsChanged;
                    descendent.Modifications.ListChanged -= ModificationsChanged;
                }
                foreach (var modification in descendent.Modifications)
                {
                    Hold(modification, watch);
                }
            }
        }

        private void GroupsChanged(object sender, ListChangedEventArgs<Group> e)
        {
            Watch(e.Item, e.Action == ListAction.Insert);
        }

        private void ModificationsChanged(object sender, ListChangedEventArgs<Modification> e)
        {
            Hold(e.Item, e.Action == ListAction.Insert);
        }

        private void Hold(Modification modification, bool hold)
        {
            holders.TryGetValue(modification, out var count);
            count += hold ? 1 : -1;
            if (count == 0)
            {
                holders.Remove(modification);
                modification.PropertyChanged -= ModificationPropertyChanged;
            }
            else
            {
                holders[modification] = count;
                if (hold && count == 1)
                {
                    modification.PropertyChanged += ModificationPropertyChanged;
                }
            }
            Evaluate(modification);
        }

        private void ModificationPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            Evaluate((Modification)sender);
        }

        /// <summary>
        /// Moves the modification to the entry of its current key, or out of the entries when it
        /// no longer counts or passes.
        /// </summary>
        private void Evaluate(Modification modification)
        {
            var passes = holders.ContainsKey(modification) && IsIncluded(modification);
            var key = passes ? GetGroupKey(modification) : default(T);
            if (keys.TryGetValue(modification, out var oldKey))
            {
                if (passes && EqualityComparer<T>.Default.Equals(oldKey, key))
                {
                    return;
                }
                keys.Remove(modification);
                var entry = entries[oldKey];
                entry.Modifications.Remove(modification);
                if (entry.Modifications.Count == 0)
                {
                    entries.Remove(oldKey);
                    List.Remove(entry);
                }
            }
            if (passes)
            {
                keys[modification] = key;
                var isNewKey = !entries.TryGetValue(key, out var entry);
                if (isNewKey)
                {
                    entries[key] = entry = new ModificationGroupMonitorEntry<T>(key);
                }
                entry.Modifications.Add(modification);
                if (isNewKey)
                {
                    List.Add(entry);
                }
            }
        }
    }
}
