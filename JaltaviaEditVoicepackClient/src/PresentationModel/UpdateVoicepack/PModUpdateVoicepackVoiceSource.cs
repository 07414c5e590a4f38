/*
 * Shows one voice source of a voice set and edits its playback tempo as a whole-percent increase
 * over normal speed. A Tempo change on the underlying source, from this wrapper or elsewhere,
 * comes back through ReceiveWeakEvent and is raised as changes to DisplayTempo and TempoText.
 */
using Jaltavia.EditVoicepack.DomainModel.UpdateVoicepack;
using System;
using System.ComponentModel;
using System.Windows;

namespace Jaltavia.EditVoicepack.Client.PresentationModel.UpdateVoicepack
{
    public class PModUpdateVoicepackVoiceSource : INotifyPropertyChanged, IWeakEventListener
    {
        private readonly UpdateVoicepackVoiceSource model;

        public PModUpdateVoicepackVoiceSource(UpdateVoicepackVoiceSource voiceSource)
        {
            model = voiceSource;
            Client.WeakEvents.WeakPropertyChangedEventManager.AddListener(voiceSource, this);
        }

        public string Name => model.Name;

        public string DisplayName => model.DisplayName;

        /// <summary>
        /// Converts between the stored multiplier and a percentage. For example, a Tempo of 1.25
        /// gives 0.25 × 100 = 25, and setting 25 stores 25 / 100 + 1 = 1.25. Math.Round removes the
        /// float error before the result becomes an integer.
        /// </summary>
        public int DisplayTempo
        {
            get
            {
                var displayTempo = model.Tempo - 1;
                return (int) Math.Round(displayTempo * 100);
            }
            // The setter raises no PropertyChanged itself. The refresh depends on the source
            // reporting its Tempo change back to ReceiveWeakEvent.
            set => model.Tempo = (value / 100f) + 1;
        }

        /// <summary>
        /// The raw multiplier is used for playback, not the rounded percentage.
        /// </summary>
        public float PlayTempo => model.Tempo;

        public string TempoText
        {
            get
            {
                if (DisplayTempo == 0)
                {
                    return "Default";
                }
                else
                {
                    return "Increased " + DisplayTempo + "%";
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public bool ReceiveWeakEvent(Type managerType, object sender, EventArgs e)
        {
            // Only Tempo changes matter here, because every other exposed property reads values
            // this wrapper never refreshes.
            if (e is PropertyChangedEventArgs pce && pce.PropertyName == nameof(UpdateVoicepackVoiceSource.Tempo))
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DisplayTempo)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TempoText)));
            }

            return true;
        }

        public override string ToString() => Name;
    }
}
