using System.Collections.Generic;

namespace Jaltavia.EditVoicepack.DataModel
{
    /// <summary>
    /// A key of a <see cref="ModificationGroupMonitor{T}"/> and the modifications that have it.
    /// </summary>
    public class ModificationGroupMonitorEntry<T>
    {
        internal ModificationGroupMonitorEntry(T key)
        {
            Key = key;
        }

        public T Key { get; }

        internal HashSet<Modification> Modifications { get; } = new HashSet<Modification>();
    }
}
