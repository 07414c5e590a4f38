/*
 * Lets the user pick one ATC phraseology variant, shown as a list of three choice items. Each item
 * is an AtcPhraseologyBinding that wraps the same shared settings object and a single variant. An
 * item is selected when the settings' AtcPhraseology equals its variant, and choosing an item
 * writes that variant into the settings. When the settings report an AtcPhraseology change, every
 * item hears it through a weak listener and re-raises "Selected", so all the choices refresh
 * together. Logos come from page resources named after the variant.
 */
using Jaltavia.EditVoicepack.Client.PresentationModel.UpdateVoicepack;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Jaltavia.EditVoicepack.DataModel;
using Jaltavia.EditVoicepack.Client.WeakEvents;
using System.ComponentModel;

namespace Jaltavia.EditVoicepack.Client.UpdateVoicepackWizard
{
    // ------------------------------------------------------------------

    public partial class UpdateVoicepackPhraseologyPage
    {
        // ------------------------------------------------------------------

        public UpdateVoicepackPhraseologyPage()
        {
            InitializeComponent();
        }

        // ------------------------------------------------------------------

        public UpdateVoicepackPhraseologyPage(PModUpdateVoicepackSettings settings) : this()
        {
            DataContext = settings;

            // The order of this array is the order the choices appear on the page; the underscore
            // in each title marks its access key.
            itemsControl.ItemsSource = new[] {
                new AtcPhraseologyBinding(this, settings, AtcPhraseologyVariant.LeaveUnchanged, "_Leave the ATC Phraseology unchanged") {
                    Description = "The default Flight Simulator ATC phraseology is a simplified version of the phraseology specified by the FAA.", 
                },
                new AtcPhraseologyBinding(this, settings, AtcPhraseologyVariant.Icao, "Use _ICAO phraseology") {
                    Description = "The International Civil Aviation Organization (ICAO) establishes the ATC phraseology used as a baseline throughout the world.",
                    RecommendedUseDescription = "Recommended if you mainly fly outside the United States of America."
                },
                new AtcPhraseologyBinding(this, settings, AtcPhraseologyVariant.Faa, "Use _FAA phraseology") {
                    Description = "The Federal Aviation Administration (FAA) authorized and regulate all aspects of civil aviation in the United States. The phraseology has a number of noticeable deviations from the standard ICAO phraseology.",
                    RecommendedUseDescription = "Recommended if you mainly fly in the United States of America."
                },
            };
        }

        // ------------------------------------------------------------------

        public class AtcPhraseologyBinding : INotifyPropertyChanged, IWeakEventListener
        {
            /// <summary>
            /// Used only to look up logo resources.
            /// </summary>
            private readonly UpdateVoicepackPhraseologyPage page;
            private readonly PModUpdateVoicepackSettings settings;
            private readonly AtcPhraseologyVariant variant;

            public event PropertyChangedEventHandler PropertyChanged;
            public string Title{ get; set; }
            public string RecommendedUseDescription{ get; set; }
            public string Description { get; set; }

            public AtcPhraseologyBinding(UpdateVoicepackPhraseologyPage page, PModUpdateVoicepackSettings settings,
                AtcPhraseologyVariant variant, string title)
            {
                Title = title;

                this.page = page;
                this.settings = settings;
                this.variant = variant;

                // Registers through the weak event manager rather than subscribing to
                // settings.PropertyChanged directly, so the settings object does not hold these
                // items through a normal event handler.
                WeakPropertyChangedEventManager.AddListener(settings, this);
            }

            // ------------------------------------------------------------------

            public bool Selected
            {
                get
                {
                    return settings.AtcPhraseology == variant;
                }

                set
                {
                    // A false value is ignored, so unchecking never leaves the settings without a
                    // variant. Switching from Icao to Faa writes Faa here; the settings then
                    // report the change and all three items raise "Selected", after which the Icao
                    // item reads false.
                    if (value) settings.AtcPhraseology = variant;
                }
            }

            // ------------------------------------------------------------------

            public bool ShowRecommendedUsage
            {
                get
                {
                    // Fixed after initialization, so it raises no change notification; it is false
                    // for the LeaveUnchanged item, which sets no recommendation.
                    return !string.IsNullOrEmpty(RecommendedUseDescription);
                }
            }

            // ------------------------------------------------------------------

            public ImageSource Logo
            {
                get
                {
                    if (variant == AtcPhraseologyVariant.LeaveUnchanged) return null;
                    // Builds a resource key such as "IcaoLogo"; FindResource throws if the page
                    // has no resource with that key.
                    return (DrawingImage)page.FindResource(variant.ToString()+"Logo");
                }
            }

            // ------------------------------------------------------------------

            public bool HasLogo
            {
                get
                {
                    // Matches the null case in Logo, so the view can hide the logo for
                    // LeaveUnchanged.
                    return variant != AtcPhraseologyVariant.LeaveUnchanged;
                }
            }

            // ------------------------------------------------------------------

            bool IWeakEventListener.ReceiveWeakEvent(Type managerType, object sender, EventArgs e)
            {
                PropertyChangedEventArgs pcea = e as PropertyChangedEventArgs;

                // Ignores any other property and any other sender, so only a phraseology change
                // refreshes the selection.
                if (pcea != null && sender == settings && pcea.PropertyName == "AtcPhraseology")
                {
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Selected"));
                }

                // Reports the event as handled even when it was ignored.
                return true;
            }
        }
    }
}
