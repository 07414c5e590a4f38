using System.ComponentModel;
using Jaltavia.EditVoicepack.DataModel;

namespace Jaltavia.EditVoicepack.DomainModel.MonitoredFlightSimInstances
{
    /// <summary>
    /// One [fltsim.N] section of an aircraft.cfg file: an aircraft variation.
    /// </summary>
    public class AircraftCfgEntry : INotifyPropertyChanged
    {
        private string title;
        private string atcAirline;

        internal AircraftCfgEntry(MonitoredAircraftCfgFile owner, string categoryName, int index)
        {
            Owner = owner;
            CategoryName = categoryName;
            Index = index;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public MonitoredAircraftCfgFile Owner { get; }

        /// <summary>
        /// The section name as the file writes it, e.g. fltsim.0.
        /// </summary>
        public string CategoryName { get; }

        /// <summary>
        /// The N of fltsim.N.
        /// </summary>
        public int Index { get; }

        public string Title
        {
            get { return title; }
            internal set { PropertyChange.Set(this, PropertyChanged, ref title, value); }
        }

        /// <summary>
        /// The airline call sign (atc_airline), or null.
        /// </summary>
        public string AtcAirline
        {
            get { return atcAirline; }
            internal set { PropertyChange.Set(this, PropertyChanged, ref atcAirline, value); }
        }
    }
}
