using System.ComponentModel;

namespace Jaltavia.EditVoicepack.DataModel
{
    /// <summary>
    /// A named position (sample index) in a recording where the simulator inserts other speech,
    /// e.g. "callsign".
    /// </summary>
    public class WaveMarker : INotifyPropertyChanged
    {
        private int position;
        private string name;

        /// <summary>
        /// A marker appended to <paramref name="owner"/> when that is not null.
        /// </summary>
        public WaveMarker(int position, string name, WaveMarkerCollection owner)
        {
            this.position = position;
            this.name = name;
            owner?.Add(this);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string Name
        {
            get { return name; }
            set { PropertyChange.Set(this, PropertyChanged, ref name, value); }
        }

        public int Position
        {
            get { return position; }
            set { PropertyChange.Set(this, PropertyChanged, ref position, value); }
        }
    }
}
