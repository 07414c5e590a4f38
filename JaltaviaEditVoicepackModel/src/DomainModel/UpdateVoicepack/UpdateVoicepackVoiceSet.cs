using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Linq;
using Jaltavia.EditVoicepack.DataModel;
using Jaltavia.EditVoicepack.DataModel.Collections;
using Jaltavia.EditVoicepack.DataModel.Gvp;

namespace Jaltavia.EditVoicepack.DomainModel.UpdateVoicepack
{
    /// <summary>
    /// The voices of one voice pack content family: the installations they come from, the ones
    /// that use them, their tempos and how many extra variations the update adds to each voice.
    /// </summary>
    public class UpdateVoicepackVoiceSet : INotifyPropertyChanged
    {
        private int numberOfVariationsFor32BitSimulators;
        private int numberOfVariationsFor64BitSimulators;

        /// <param name="saved">The voice set's element of the saved settings, or null.</param>
        internal UpdateVoicepackVoiceSet(GvpHandler gvpHandler, XElement saved)
        {
            GvpHandler = gvpHandler;
            var instances = FlightSimInfo.GetFlightSimulatorInstances()
                .Where(fsi => fsi.FlightSimulatorDefinition.GvpContentIdentifier == gvpHandler.GvpContentIdentifier).ToList();
            SourceFlightSimulators.AddRange(instances.Where(fsi => fsi.FlightSimulatorDefinition.IsGvpSource));
            var targets = saved?.Elements("Target").Select(target => (string)target.Attribute("folder")).ToList();
            TargetFlightSimulators.AddRange(targets == null ? instances : FlightSimInfo.GetFlightSimulatorInstances().Where(fsi => targets.Contains(fsi.FlightSimulatorFolder)));
            numberOfVariationsFor32BitSimulators = (int?)saved?.Attribute("variations32") ?? 0;
            numberOfVariationsFor64BitSimulators = (int?)saved?.Attribute("variations64") ?? 0;
            VoiceSources = gvpHandler.Voices.Select(name => new UpdateVoicepackVoiceSource(name,
                (float?)saved?.Elements("Voice").FirstOrDefault(voice => (string)voice.Attribute("name") == name)?.Attribute("tempo") ?? 1f)).ToList();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public GvpHandler GvpHandler { get; }

        /// <summary>
        /// The installations whose voice pack holds these voices.
        /// </summary>
        public EventedList<FlightSimInfo> SourceFlightSimulators { get; } = new EventedList<FlightSimInfo>();

        /// <summary>
        /// The installations that are to use these voices.
        /// </summary>
        public EventedList<FlightSimInfo> TargetFlightSimulators { get; } = new EventedList<FlightSimInfo>();

        /// <summary>
        /// One per voice, in the voice pack's order.
        /// </summary>
        public IEnumerable<UpdateVoicepackVoiceSource> VoiceSources { get; }

        public int NumberOfVariationsFor32BitSimulators
        {
            get { return numberOfVariationsFor32BitSimulators; }
            set { PropertyChange.Set(this, PropertyChanged, ref numberOfVariationsFor32BitSimulators, value); }
        }

        /// <summary>
        /// The extra variations per voice for 64-bit simulators; the update uses at most 10.
        /// </summary>
        public int NumberOfVariationsFor64BitSimulators
        {
            get { return numberOfVariationsFor64BitSimulators; }
            set { PropertyChange.Set(this, PropertyChanged, ref numberOfVariationsFor64BitSimulators, value); }
        }

        internal XElement ToXml()
        {
            return new XElement("VoiceSet",
                new XAttribute("gvpContentIdentifier", GvpHandler.GvpContentIdentifier),
                new XAttribute("variations32", NumberOfVariationsFor32BitSimulators),
                new XAttribute("variations64", NumberOfVariationsFor64BitSimulators),
                TargetFlightSimulators.Select(fsi => new XElement("Target", new XAttribute("folder", fsi.FlightSimulatorFolder))),
                VoiceSources.Select(voice => new XElement("Voice", new XAttribute("name", voice.Name), new XAttribute("tempo", voice.Tempo))));
        }
    }
}
