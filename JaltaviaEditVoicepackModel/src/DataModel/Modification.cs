using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Jaltavia.EditVoicepack.DataModel.Gvp;
using Jaltavia.EditVoicepack.DomainModel.FlightSimulatorDefinitions;

namespace Jaltavia.EditVoicepack.DataModel
{
    /// <summary>
    /// One ATC speech entry: a voice pack identifier, its phrase and translations, and per voice
    /// the audio spliced from segments of the voice pack's own recordings, with its markers.
    /// </summary>
    public class Modification : MyItem
    {
        /// <summary>
        /// The voice pack's identifier prefix of each type that has one.
        /// </summary>
        private static readonly Dictionary<ModificationType, string> Prefixes = new Dictionary<ModificationType, string>
        {
            { ModificationType.CallSign, "AGENT " },
            { ModificationType.Airport, "AIRPORT " },
            { ModificationType.Aircraft, "AC_MODEL " },
            { ModificationType.Manufacturer, "ATC_NAME " },
            { ModificationType.Telephony, "AIRLINE " },
        };

        private readonly DataStorage storage;
        private readonly Dictionary<int, SoundSegmentCollection> soundSegments = new Dictionary<int, SoundSegmentCollection>();
        private readonly Dictionary<int, WaveMarkerCollection> waveMarkers = new Dictionary<int, WaveMarkerCollection>();
        private string identifier;
        private string phrase = string.Empty;
        private string author;
        private string comment;
        private bool forceVariation;
        private int variation;
        private bool isDuplicate;

        /// <summary>
        /// A new, enabled modification in no group, with empty de/fr/es translations.
        /// </summary>
        public Modification(ModificationType modificationType, string identifier, DataStorage storage, GvpContentIdentifier gvpContentIdentifier)
            : base(Inclusion.Enabled)
        {
            ModificationType = modificationType;
            this.identifier = identifier;
            this.storage = storage;
            GvpContentIdentifier = gvpContentIdentifier;
        }

        /// <summary>
        /// The type of a voice pack identifier, by its prefix; identifiers without a known prefix
        /// are phraseology.
        /// </summary>
        public static ModificationType GetModificationTypeFromFullIdentifier(string fullIdentifier)
        {
            return Prefixes.Where(prefix => fullIdentifier.StartsWith(prefix.Value, StringComparison.Ordinal))
                .Select(prefix => prefix.Key).DefaultIfEmpty(ModificationType.Phraseology).First();
        }

        public override DataStorage Storage => storage;

        public GvpHandler GvpHandler => storage.GvpHandler;

        public ModificationType ModificationType { get; }

        public GvpContentIdentifier GvpContentIdentifier { get; }

        /// <summary>
        /// The identifier without its prefix, e.g. SPEEDBIRD.
        /// </summary>
        public string Identifier
        {
            get { return identifier; }
            set { Set(ref identifier, value, nameof(Identifier), nameof(DisplayTitle), nameof(FullIdentifier)); }
        }

        public override string DisplayTitle => identifier;

        /// <summary>
        /// The voice pack's prefix of this type, separator included (e.g. "AIRLINE "), or null.
        /// </summary>
        public string IdentifierPrefix => Prefixes.TryGetValue(ModificationType, out var prefix) ? prefix : null;

        /// <summary>
        /// The voice pack identifier: prefix and identifier, e.g. AIRLINE SPEEDBIRD.
        /// </summary>
        public string FullIdentifier => IdentifierPrefix + identifier;

        public string Phrase
        {
            get { return phrase; }
            set { Set(ref phrase, value ?? string.Empty); }
        }

        /// <summary>
        /// The phrase in other languages, by language code ("de", "fr", "es").
        /// </summary>
        public KeyedCollection<string, TranslatableText> TranslatedPhrases { get; } =
            new Translations { new TranslatableText("de"), new TranslatableText("fr"), new TranslatableText("es") };

        public string Author
        {
            get { return author; }
            set { Set(ref author, value); }
        }

        public string Comment
        {
            get { return comment; }
            set { Set(ref comment, value); }
        }

        /// <summary>
        /// Replace the voice pack's variation <see cref="Variation"/> of the identifier instead of
        /// adding a variation.
        /// </summary>
        public bool ForceVariation
        {
            get { return forceVariation; }
            set { Set(ref forceVariation, value); }
        }

        public int Variation
        {
            get { return variation; }
            set { Set(ref variation, value); }
        }

        /// <summary>
        /// Another included modification of the storage has the same identifier; kept by the storage.
        /// </summary>
        public bool IsDuplicate
        {
            get { return isDuplicate; }
            internal set
            {
                if (isDuplicate != value)
                {
                    isDuplicate = value;
                    RaisePropertyChanged(nameof(IsDuplicate));
                }
            }
        }

        public bool IsSigned3rdPartyModification { get; internal set; }

        public bool ImportedFromUnknownFsVersion { get; internal set; }

        /// <summary>
        /// The add-on file a third-party modification comes from.
        /// </summary>
        public string FilePath { get; internal set; }

        /// <summary>
        /// The voices that have segments or markers.
        /// </summary>
        public ICollection<int> DefinedVoiceNumbers => soundSegments.Keys.Union(waveMarkers.Keys).ToList();

        /// <summary>
        /// <see cref="Inclusion.Enabled"/>, or <see cref="Inclusion.NotIncluded"/> in an included group.
        /// </summary>
        public override bool IsIncluded =>
            Inclusion == Inclusion.Enabled || Inclusion == Inclusion.NotIncluded && Groups.Any(group => group.IsIncluded);

        /// <summary>
        /// The groups whose <see cref="Group.Modifications"/> hold this modification.
        /// </summary>
        internal List<Group> Groups { get; } = new List<Group>();

        internal override IEnumerable<MyItem> InclusionDependents => new[] { this };

        /// <summary>
        /// The voice's segments in playback order; the same collection on every call.
        /// </summary>
        public SoundSegmentCollection GetSoundSegments(int voice)
        {
            if (!soundSegments.TryGetValue(voice, out var segments))
            {
                soundSegments[voice] = segments = new SoundSegmentCollection(this);
            }
            return segments;
        }

        /// <summary>
        /// The voice's markers; the same collection on every call.
        /// </summary>
        public WaveMarkerCollection GetWaveMarkers(int voice)
        {
            if (!waveMarkers.TryGetValue(voice, out var markers))
            {
                waveMarkers[voice] = markers = new WaveMarkerCollection(null);
            }
            return markers;
        }

        /// <summary>
        /// Moves the voice's markers into its audio: from 0 to the last sample of its segments.
        /// </summary>
        public void CoerceMarkerPositions(int voice)
        {
            var length = GetSoundSegments(voice).Sum(segment => segment.SampleEnd - segment.SampleStart);
            foreach (var marker in GetWaveMarkers(voice))
            {
                marker.Position = Math.Max(0, Math.Min(marker.Position, length - 1));
            }
        }

        public void UpdateTimestamp()
        {
            Timestamp = DateTime.UtcNow;
        }

        private sealed class Translations : KeyedCollection<string, TranslatableText>
        {
            protected override string GetKeyForItem(TranslatableText item) => item.Language;
        }
    }
}
