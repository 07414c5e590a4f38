using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Jaltavia.EditVoicepack.DataModel
{
    /// <summary>
    /// The setter of the model's notifying properties.
    /// </summary>
    internal static class PropertyChange
    {
        /// <summary>
        /// Stores a changed value and raises <paramref name="propertyChanged"/> for the property.
        /// </summary>
        internal static void Set<T>(object sender, PropertyChangedEventHandler propertyChanged, ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (!EqualityComparer<T>.Default.Equals(field, value))
            {
                field = value;
                propertyChanged?.Invoke(sender, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
