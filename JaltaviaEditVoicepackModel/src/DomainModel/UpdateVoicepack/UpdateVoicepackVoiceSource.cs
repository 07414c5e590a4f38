using System.ComponentModel;
using Jaltavia.EditVoicepack.DataModel;

namespace Jaltavia.EditVoicepack.DomainModel.UpdateVoicepack
{
    /// <summary>
    /// One voice of a voice pack and the tempo the update gives it.
    /// </summary>
    public class UpdateVoicepackVoiceSource : INotifyPropertyChanged
    {
        private float tempo;

        internal UpdateVoicepackVoiceSource(string name, float tempo)
        {
            Name = name;
            this.tempo = tempo;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The voice pack's name of the voice.
        /// </summary>
        public string Name { get; }

        public string DisplayName => Name;

        /// <summary>
        /// How many times as fast the voice speaks: 1 is the recorded speed, 1.25 a quarter faster.
        /// </summary>
        public float Tempo
        {
            get { return tempo; }
            set { PropertyChange.Set(this, PropertyChanged, ref tempo, value); }
        }
    }
}
