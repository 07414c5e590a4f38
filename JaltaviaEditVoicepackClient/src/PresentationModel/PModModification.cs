namespace Jaltavia.EditVoicepack.Client.PresentationModel
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.IO;
    using System.Text;
    using System.Windows;
    using System.Windows.Input;
    using DataModel;
    using DataModel.Gvp;
    using DomainModel;
    using DomainModel.FlightSimulatorDefinitions;
    using Jaltavia.EditVoicepack.Client.BasicUI;
    using Jaltavia.EditVoicepack.Client.ModificationDistribution;
    using Jaltavia.EditVoicepack.Client.PresentationModel.Search;
    using Jaltavia.EditVoicepack.Client.PresentationModel.Warnings;
    using Jaltavia.EditVoicepack.Client.Properties;
    using Jaltavia.EditVoicepack.Client.UploadModificationWizard;
    using Jaltavia.EditVoicepack.Client.WeakEvents;
    using Microsoft.Win32;

    /// <summary>
    /// Represents a <see cref="Modification"/> in the ViewModel hierarchy.
    /// </summary>
    class PModModification: PModMyItem
    {
        #region private fields

        /// <summary>
        /// The dictionary of this <see cref="PModModification"/>'s <see cref="Voice"/>
        /// sound <see cref="PModSoundSegmentCollection"/> objects keyed by Voice.
        /// </summary>
        readonly Dictionary<int, PModSoundSegmentCollection> soundSegmentCollections = new Dictionary<int, PModSoundSegmentCollection>();

        /// <summary>
        /// The <see cref="Modification"/> being represented by this <see cref="PModModification"/>.
        /// </summary>
        readonly Modification modification;

        /// <summary>
        /// The lazy intialized <see cref="ICommand"/> for exporting a modification.
        /// </summary>
        ICommand exportModificationCommand;

        /// <summary>
        /// The lazy intialized <see cref="ICommand"/> for uploading a modification.
        /// </summary>
        ICommand uploadModificationCommand;

        /// <summary>
        /// The copy segment from source view model. Lazy initialized.
        /// </summary>
        PModCopySegmentsFromSource copySegmentsFromSource;

        /// <summary>
        /// Whether the modification is new (was not loaded from disk).
        /// </summary>
        bool isNewlyCreated;

        /// <summary>
        /// Whether this modification's <see cref="Phrase"/> and <see cref="Identifier"/>
        /// are linked. <c>true</c> if the change of one causes the other to update.
        /// </summary>
        bool isPhraseAndIdentifierLinked;

        /// <summary>
        /// The tooltips object.
        /// </summary>
        PModModificationToolTips tooltips;

        #endregion

        #region constructors and destructor

        /// <summary>
        /// Initialize a new instance of the <see cref="PModModification"/> class.
        /// </summary>
        /// <param name="modification">
        /// The <see cref="Modification"/> that this <see cref="PModModification"/>
        /// represents.
        /// </param>
        public PModModification(
            Modification modification,
            PModMyItem parent)
            : base(modification, parent)
        {
            this.modification = modification;
            // Weak listeners keep the model and its translations from holding this view model
            // alive. The "copy from" constructor adds a second listener set to the same model.
            WeakPropertyChangedEventManager.AddListener(modification, this);
            foreach (var translatedText in modification.TranslatedPhrases)
            {
                WeakPropertyChangedEventManager.AddListener(translatedText, this);
            }

            this.DuplicationWarning = new PModDuplicateWarning(this);
            this.TelephonyDesignatorPhraseNotAsIdentifierWarning =
                new PModTelephonyDesignatorPhraseNotAsIdentifierWarning(this);
            this.ForceVariationUnknownIdentifierWarning = new PModForceVariationUnknownIdentifierWarning(this);
            this.ForceVariationUnknownVariationWarning = new PModForceVariationUnknownVariationWarning(this);
            // One no-sound warning is made per voice, based on the voice count at construction
            // time; voices added later get no warning.
            this.NoSoundSegmentWarnings = Enumerable.Range(0, modification.GvpHandler.Voices.Count)
                .Select(i => new PModNoSoundSegmentsWarning(this, i))
                .Cast<PModWarning>()
                .ToList()
                .AsReadOnly();
        }

        /// <summary>
        /// Initialize a new instance of the <see cref="PModModification"/> class
        /// that represents the given <see cref="Modification"/> but where the
        /// given <see cref="PModModification"/> is the ViewModel parent of it.
        /// </summary>
        /// <param name="modification">
        /// The <see cref="Modification"/> that this <see cref="PModModification"/>
        /// represents.
        /// </param>
        /// <param name="parent">
        /// The <see cref="PModMyItem"/> ViewModel object that this <see cref="PModModification"/>
        /// should indicate as its parent in the ViewModel hierarchy.
        /// </param>
        /// <remarks>
        /// Use this constructor when the given <see cref="Modification"/> already has another
        /// ViewModel instance.  Used by "copy from" functionality.
        /// </remarks>
        internal PModModification(
            PModModification modification,
            PModMyItem parent)
            : this(modification.modification, parent)
        {
        }
        #endregion

        #region properties

        internal new Modification Item => this.modification;

        #region data bound properties

        /// <summary>
        /// Gets or sets the identifier.
        /// </summary>
        public string Identifier
        {
            get
            {
                return this.modification.Identifier;
            }

            set
            {
                if (this.Identifier != value)
                {
                    // Record the old value in the undo buffer before the model changes, so an undo
                    // can restore it; the later steps of this setter are not recorded separately.
                    MainForm.Instance.UndoBuffer.PropertyChanging(this, value);

                    this.modification.Identifier = value;
                    if (this.isPhraseAndIdentifierLinked)
                    {
                        // While linked, the phrase follows the identifier in title case, e.g.
                        // "SPEEDBIRD" becomes "Speedbird". The model's own Phrase is set directly,
                        // so the Phrase setter's unlinking check never runs here.
                        this.modification.Phrase =
                            CultureInfo.InvariantCulture.TextInfo.ToTitleCase(value.ToLowerInvariant());
                    }

                    // Both values depend on the identifier through the GVP lookup, so they must be
                    // raised after the model is updated.
                    RaisePropertyChanged("IsForceVariationEnabled");
                    RaisePropertyChanged("MaximumVariationIndex");
                    // If the new identifier (with its prefix) is unknown to the GVP handler, force
                    // variation is switched off. This goes through the property setter, so the
                    // switch-off gets its own undo entry.
                    if (this.ForceVariation && GvpHandler.Identifiers[this.GetFullIdentifier()] == null)
                    {
                        this.ForceVariation = false;
                    }
                }
            }
        }

        /// <summary>
        /// Gets the identifier prefix.
        /// </summary>
        /// <remarks>
        /// This is used for the grouping control header text.
        /// </remarks>
        public string IdentifierPrefix
        {
            get
            {
                // Underscores are doubled because the grouping header treats a single underscore
                // as an access-key marker, e.g. "MODEL_ANIM" is shown as "MODEL__ANIM". A null
                // prefix stays null.
                return this.modification.IdentifierPrefix?.Replace("_", "__");
            }
        }

        /// <summary>
        /// Gets the GvpHandler associated with this modification.
        /// </summary>
        public GvpHandler GvpHandler
        {
            get
            {
                return this.modification.GvpHandler;
            }
        }

        /// <summary>
        /// Gets the unique identity of the <see cref="Modification"/>.
        /// </summary>
        public Guid Id
        {
            get { return this.modification.Id; }
        }

        /// <summary>
        /// Gets the gvpContentId associated with the modification.
        /// </summary>
        public GvpContentIdentifier GvpContentIdentifier
        {
            get
            {
                return this.modification.GvpContentIdentifier;
            }
        }

        /// <summary>
        /// Gets the <see cref="ModificationType"/> of the modification.
        /// </summary>
        public ModificationType ModificationType => this.modification.ModificationType;

        /// <summary>
        /// Gets the display text of the giventype.
        /// </summary>
        /// <param name="modificationType">The modification type.</param>
        /// <returns>The display text.</returns>
        public static string GetModificationTypeDisplayText(ModificationType modificationType)
        {
            switch (modificationType)
            {
                case ModificationType.Aircraft:
                    return "Aircraft Model";
                case ModificationType.Manufacturer:
                    return "Aircraft Manufacturer";
                case ModificationType.Telephony:
                    return "Telephony Designator";
                default:
                    return modificationType.ToString();
            }
        }

        /// <summary>
        /// Gets the display text for the modification type.
        /// </summary>
        public string ModificationTypeDisplayText => GetModificationTypeDisplayText(this.ModificationType);

        /// <summary>
        /// Gets the searchable fields associated with this object.
        /// </summary>
        /// <returns>A collection of search fields.</returns>
        protected internal override IEnumerable<SearchField> GetSearchFields()
        {
            // Union removes duplicate fields, so equal base and local entries appear once.
            return base.GetSearchFields().Union(this.GetSearchFieldsFromThislevel());
        }

        /// <summary>
        /// Gets the sort order of this view model.
        /// </summary>
        internal override PModMyItemSortOrder SortOrder => PModMyItemSortOrder.Modification;

        IEnumerable<SearchField> GetSearchFieldsFromThislevel()
        {
            yield return new SearchField("ModificationType", this.ModificationType.ToString(), SearchFieldOptions.None);
            yield return new SearchField("Comment", this.Comment, SearchFieldOptions.Index);
            yield return new SearchField("Identifier", this.Identifier, SearchFieldOptions.Index);
            yield return new SearchField("Phrase", this.Phrase, SearchFieldOptions.Index);
            yield return new SearchField("Author", this.Author, SearchFieldOptions.Index);

            // The full identifier is for matching only and is not indexed, unlike the plain fields
            // above.
            yield return new SearchField("FullIdentifier", this.GetFullIdentifier(), SearchFieldOptions.None);
        }

        /// <summary>
        /// Gets or sets the modification author.
        /// </summary>
        public string Author
        {
            get
            {
                return this.modification.Author;
            }

            set
            {
                if (value != this.Author)
                {
                    MainForm.Instance.UndoBuffer.PropertyChanging(this, value);

                    this.modification.Author = value;
                    // Only a newly created modification stores its author as the default for the
                    // next new one; editing a loaded modification leaves the setting alone.
                    if (this.IsNewlyCreated)
                    {
                        Settings.Default.LastUsedModAuther = value;
                        Settings.Default.Save();
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets a comment describing the nature of the modification.
        /// </summary>
        public string Comment
        {
            get
            {
                return this.modification.Comment;
            }

            set
            {
                if (value != this.Comment)
                {
                    MainForm.Instance.UndoBuffer.PropertyChanging(this, value);
                    this.modification.Comment = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the variation index should be forced for this modification.
        /// </summary>
        public bool ForceVariation
        {
            get
            {
                return this.modification.ForceVariation;
            }

            set
            {
                if (value != this.ForceVariation)
                {
                    MainForm.Instance.UndoBuffer.PropertyChanging(this, value);
                    this.modification.ForceVariation = value;
                    this.RaisePropertyChanged("CanSetVariation");
                    this.RaisePropertyChanged("IsForceVariationEnabled");
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether force variation can be enabled.
        /// </summary>
        public bool IsForceVariationEnabled => IsWritable &&
            (GvpHandler.Identifiers[this.GetFullIdentifier()] != null || this.ForceVariation);

        /// <summary>
        /// Gets or sets the selected sound variation (sound index).
        /// </summary>
        public decimal Variation
        {
            get
            {
                return this.modification.Variation;
            }

            set
            {
                // Variation is bound as a decimal, such as from a numeric spinner, but stored as
                // an int. The comparison uses the truncated value, so 2.7 against a stored 2
                // counts as no change.
                if (this.modification.Variation != (int)value)
                {
                    MainForm.Instance.UndoBuffer.PropertyChanging(this, value);
                    this.modification.Variation = (int)value;
                    this.RaisePropertyChanged("MaximumVariationIndex");
                }
            }
        }

        /// <summary>
        /// Gets the maximum variation index.
        /// </summary>
        public decimal MaximumVariationIndex => Math.Max(
            modification.Variation,
            (GvpHandler.Identifiers[GetFullIdentifier()]?.Count ?? 1) - 1);

        /// <summary>
        /// Gets or sets the pilot's command being simulated.
        /// </summary>
        public string Phrase
        {
            get
            {
                return this.modification.Phrase;
            }

            set
            {
                if (this.Phrase != value)
                {
                    MainForm.Instance.UndoBuffer.PropertyChanging(this, value);

                    this.modification.Phrase = value;
                    // Typing a phrase that no longer matches the identifier, ignoring case, breaks
                    // the link for good. The link can only be set again when IsNewlyCreated
                    // changes.
                    if (value.ToUpperInvariant() != this.Identifier && this.isPhraseAndIdentifierLinked)
                    {
                        this.isPhraseAndIdentifierLinked = false;
                        this.RaisePropertyChanged("IsPhraseAndIdentifierLinked");
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets the German translation of <see cref="Phrase"/>.
        /// </summary>
        public string PhraseGerman
        {
            get
            {
                // This assumes the model always holds "de", "fr" and "es" entries. A missing key
                // fails here in the getter and in ReceiveWeakEvent.
                return this.modification.TranslatedPhrases["de"].Text;
            }

            set
            {
                if (this.PhraseGerman != value)
                {
                    MainForm.Instance.UndoBuffer.PropertyChanging(this, value);

                    this.modification.TranslatedPhrases["de"].Text = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets the French translation of <see cref="Phrase"/>.
        /// </summary>
        public string PhraseFrench
        {
            get
            {
                return this.modification.TranslatedPhrases["fr"].Text;
            }

            set
            {
                if (this.PhraseFrench != value)
                {
                    MainForm.Instance.UndoBuffer.PropertyChanging(this, value);

                    this.modification.TranslatedPhrases["fr"].Text = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets the Spanish translation of <see cref="Phrase"/>.
        /// </summary>
        public string PhraseSpanish
        {
            get
            {
                return this.modification.TranslatedPhrases["es"].Text;
            }

            set
            {
                if (this.PhraseSpanish != value)
                {
                    MainForm.Instance.UndoBuffer.PropertyChanging(this, value);

                    this.modification.TranslatedPhrases["es"].Text = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this modification
        /// was newly created as opposed to loaded from disk.
        /// </summary>
        public bool IsNewlyCreated
        {
            get
            {
                return this.isNewlyCreated;
            }

            set
            {
                if (this.isNewlyCreated != value)
                {
                    this.isNewlyCreated = value;

                    // Linking only applies to new call-sign and telephony modifications with an
                    // empty phrase, so text the user has already typed is never overwritten.
                    // Clearing IsNewlyCreated also breaks the link.
                    this.isPhraseAndIdentifierLinked = value &&
                        string.IsNullOrEmpty(this.Phrase) &&
                        (this.modification.ModificationType == ModificationType.CallSign ||
                        this.modification.ModificationType == ModificationType.Telephony);

                    this.RaisePropertyChanged("IsNewlyCreated");
                    if (this.isPhraseAndIdentifierLinked)
                    {
                        // The phrase is filled from the identifier at once when the link starts,
                        // using the same title-case rule as the Identifier setter.
                        this.modification.Phrase = CultureInfo.InvariantCulture.TextInfo.ToTitleCase(this.Identifier.ToLowerInvariant());
                    }
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether <see cref="Phrase"/> and <see cref="Identifier"/>
        /// are linked.
        /// </summary>
        public bool IsPhraseAndIdentifierLinked => this.isPhraseAndIdentifierLinked;

        /// <summary>
        /// Gets the visibility of the translated phrases UI.
        /// </summary>
        public Visibility TranslatedPhrasesVisibility => this.ModificationType == ModificationType.Phraseology ?
            Visibility.Visible :
            Visibility.Collapsed;

        /// <summary>
        /// Gets the visibility of the link used to improve the translated phrases when
        /// this modification is read only.
        /// </summary>
        public Visibility ImproveTranslatedPhraseLinkVisibility => this.IsReadOnly ?
            Visibility.Visible :
            Visibility.Collapsed;

        #endregion

        #region not databound properties

        /// <summary>
        /// Gets the view model for copying segments from a source.
        /// </summary>
        public PModCopySegmentsFromSource CopySegmentsFromSource
        {
            get
            {
                if (this.copySegmentsFromSource == null)
                {
                    this.copySegmentsFromSource = new PModCopySegmentsFromSource(this);
                }

                return this.copySegmentsFromSource;
            }
        }
        #endregion

        #region databinding oriented common

        /// <summary>
        /// Gets whether this <see cref="PModModification"/> can be edited.
        /// </summary>
        public bool IsWritable
        {
            get
            {
                // An administrator in review mode may edit any modification. Everyone else may
                // only edit modifications under the MyModifications group.
                if (EditVoicepackLicense.Instance.IsAdministrator && FileDataMapper.IsReview)
                {
                    return true;
                }

                return this.IsInMyModificationsBranch;
            }
        }

        /// <summary>
        /// Gets whether this <see cref="PModModification"/> is located in the branch of items
        /// that are anywhere within the MyModifications special group.
        /// </summary>
        /// <value>
        /// <c>true</c> if this <see cref="PModModification"/> is located in the MyModifications
        /// hierarchy branch; otherwise, <c>false</c>.
        /// </value>
        public bool IsInMyModificationsBranch
        {
            get
            {
                bool isInMyModificationsBranch = false;

                Guid myModificationsGroupId = this.Item.Storage.GetSpecialGroup(
                    SpecialGroupType.MyModifications).Id;

                // This walks up the visual parents until it finds the MyModifications group or
                // runs out of parents. A parent that is not an IHasVisualParent ends the walk as
                // false.
                for (IHasVisualParent parent = this.Parent; parent != null;
                    parent = parent.VisualParent as IHasVisualParent)
                {
                    if (parent is PModGroup group && myModificationsGroupId == group.Item.Id)
                    {
                        isInMyModificationsBranch = true;
                        break;
                    }
                }

                return isInMyModificationsBranch;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this <see cref="PModModification"/> is read only.
        /// </summary>
        public bool IsReadOnly
        {
            get
            {
                return !this.IsWritable;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this <see cref="PModModification"/> can be uploaded
        /// to a storage repository.
        /// </summary>
        public bool CanUpload => this.IsWritable;

        /// <summary>
        /// Gets whether the markers of this modification's waveform can be edited.
        /// </summary>
        public bool CanEditMarkers => this.IsWritable && this.modification.ModificationType == ModificationType.Phraseology;

        /// <summary>
        /// Gets a value indicating whether the variation index can be set for this modification.
        /// </summary>
        public bool CanSetVariation => this.IsWritable && this.ForceVariation;

        /// <summary>
        /// Gets whether this <c>PModModification</c> can be deleted
        /// by calling the <see cref="PModMyItem.Delete"/> method.
        /// </summary>
        public override bool CanDelete
        {
            get
            {
                // A modification with no group parent, such as a copy-from view, can never be
                // deleted.
                if (!(this.Parent is PModGroup pmodGroup))
                {
                    return false;
                }

                bool diskAssignedModificationRestiction = pmodGroup.CanCreateChildModifiation;

                // Review mode overrides the parent group's child-creation restriction.
                return (FileDataMapper.IsReview ?
                    true :
                    diskAssignedModificationRestiction);
            }
        }

        /// <summary>
        /// Removes this <c>PModModification</c> from its parent and records
        /// the removal in the undo buffer.
        /// </summary>
        public override void Delete()
        {
            if (!this.CanDelete)
                throw new NotSupportedException("This modification can not be deleted.");

            // A modification that is no longer in its parent's list is ignored, with nothing sent
            // to the undo buffer. The removal index is recorded so an undo can reinsert the item
            // at the same position.
            var index = this.Parent.Items.IndexOf(this);
            if (index >= 0)
            {
                this.Parent.Items.RemoveAt(index);
                MainForm.Instance.UndoBuffer.ListItemRemoved(
                    this.Parent.Items, this, index);
            }
        }

        /// <summary>
        /// Gets The waveform file object for this <see cref="PModModification"/>.
        /// </summary>
        /// <returns>
        /// The <see cref="WaveFile"/> object.
        /// </returns>
        internal PModWaveFile GetWaveFile(int voice)
        {
            // A new wave-file wrapper is built on every call, but the segment collection is cached
            // per voice by GetSoundSegments.
            return new PModWaveFile(
                        new ModificationWaveFile(this.modification, voice, false),
                        this.GetSoundSegments(voice));
        }

        /// <summary>
        /// Gets the <see cref="PModSoundSegment"/> collection for this modification
        /// for the given sound <paramref name="voice"/>.
        /// </summary>
        /// <param name="voice">
        /// The voice by which the sound segment collection is identified
        /// (such as <c>Voice.Pilots</c>).
        /// </param>
        /// <returns>
        /// The collection of sound segment objects.
        /// </returns>
        internal PModSoundSegmentCollection GetSoundSegments(int voice)
        {
            // One collection is kept per voice for the lifetime of this view model. Its read-only
            // flag is fixed when it is created and does not follow later changes to IsWritable.
            if (!this.soundSegmentCollections.TryGetValue(
                voice, out PModSoundSegmentCollection soundSegmentCollection))
            {
                soundSegmentCollection = new PModSoundSegmentCollection(
                    this.modification.GvpHandler,
                    voice,
                    this.modification.GetSoundSegments(voice),
                    this,
                    IsReadOnly);

                this.soundSegmentCollections.Add(voice, soundSegmentCollection);
            }

            return soundSegmentCollection;
        }
        #endregion

        #region databinding oriented from base

        /// <summary>
        /// Gets the resource (usually <c>&lt;Path></c>) key within the UI system
        /// for the icon overlay to be attached to the image provided by <see cref="IconResourceKey"/>.
        /// </summary>
        /// <remarks>
        /// Such an icon is used for <see cref="PModModification"/> objects
        /// because we want the audio speaker indicator in the corner.
        /// </remarks>
        protected override string IconOverlayResourceKey => "SpeakerIcon";

        /// <summary>
        /// Gets the resource (usually <c>&lt;Path></c>) key within the UI system
        /// for the icon to be drawn by the <see cref="PModMyItem.Header"/> view.
        /// </summary>
        public override string IconResourceKey
        {
            get
            {
                switch (this.modification.ModificationType)
                {
                    case ModificationType.CallSign:
                        return "AgentIcon";
                    case ModificationType.Manufacturer:
                        return "ManufacturerIcon";
                    case ModificationType.Aircraft:
                        return "AircraftTypeIcon";
                    case ModificationType.Airport:
                        return "AirportIcon";
                    case ModificationType.Phraseology:
                        return "PhraseologyIcon";
                    case ModificationType.Telephony:
                        return "TelephonyIcon";
                    default:
                        return null;

                }
            }
        }

        /// <summary>
        /// Gets the offset margin used by the <see cref="PModMyItem.Header"/> to properly
        /// draw the <see cref="PModMyItem.IconResourceKey"/> icon.
        /// </summary>
        public override Thickness IconMargin
        {
            get
            {
                double offset = 0.0;
                // The margin is keyed on the icon name. "MyModificationsIcon" is never returned by
                // IconResourceKey here, so that case has no effect for this class.
                switch (this.IconResourceKey)
                {
                    case "AirportIcon":
                        offset = 1.5;
                        break;
                    case "ManufacturerIcon":
                        offset = 1.0;
                        break;
                    case "MyModificationsIcon":
                        offset = 1.1;
                        break;
                    case "PhraseologyIcon":
                        offset = 0.2;
                        break;
                    default:
                        break;
                }

                return new Thickness(offset);
            }
        }
        #endregion

        #endregion
        #region methods

        /// <summary>
        /// Publish the given modifications to a file
        /// selected by the user with a "Save As" dialog.
        /// </summary>
        /// <param name="pmodModifications">
        /// The enumeration of <see cref="PModModification"/> objects to be exported.
        /// </param>
        public static void ExportModifications(IEnumerable<PModModification> pmodModifications)
        {
            string fileName = null;
            // A single modification gets a suggested file name: the identifier when it has no
            // prefix, otherwise the phrase. For example "SPEEDBIRD" gives "SPEEDBIRD.evpmod". An
            // empty name leaves the dialog without a suggestion.
            if (pmodModifications.Count() == 1)
            {
                var pmod = pmodModifications.Single();
                fileName = string.IsNullOrEmpty(pmod.IdentifierPrefix) ? pmod.Identifier : pmod.Phrase;
                if (!string.IsNullOrEmpty(fileName))
                {
                    fileName += ".evpmod";
                }
                else
                {
                    fileName = null;
                }
            }

            var dialog = new SaveFileDialog()
            {
                AddExtension = true,
                DefaultExt = ".evpmod",
                FileName = fileName,
                Filter = "EditVoicepack Modifications (*.evpmod)|*.evpmod|All Files (*.*)|*.*"
            };

            // ShowDialog returns a nullable bool, so cancel and close both count as "not true" and
            // nothing is written.
            if (dialog.ShowDialog(Application.Current.MainWindow) == true)
            {
                var mapper = new FileDataMapper();
                File.WriteAllText(dialog.FileName, mapper.GetModificationsXml(pmodModifications.Select(pmodMod => pmodMod.Item)), Encoding.UTF8);
            }
        }

        /// <summary>
        /// Upload this <see cref="PModModification"/> to the server.
        /// </summary>
        public void Upload()
        {
            // Any failure in the wizard goes to the application's exception handler rather than to
            // the command caller.
            try
            {
                var uploadModificationWizardWindow = new UploadModificationWizardWindow(
                    this,
                    typeof(MainForm))
                {
                    Owner = ApplicationWindow.CurrentTopLevelWindow,
                };
                uploadModificationWizardWindow.ShowDialog();
            }
            catch (Exception exception)
            {
                ApplicationWindow.OnException(exception);
            }
        }

        /// <summary>
        /// Gets the modifications that are applicable for exporting.
        /// </summary>
        internal override IEnumerable<PModModification> ExportableModifications
        {
            get
            {
                // A single modification exports only itself; group view models supply more.
                yield return this;
            }
        }
        #endregion

        /// <summary>
        /// Gets the visibility of the checkbox.
        /// </summary>
        public override Visibility CheckboxVisibility =>
            // Uses the parent's visibility.
            this.Parent.CheckboxVisibility;

        /// <summary>
        /// Gets the warning about this <see cref="PModModification"/> being a duplicate, if any.
        /// </summary>
        public PModWarning DuplicationWarning { get; }

        /// <summary>
        /// Gets the warning about the phrase not acting as the identifier for telephony designator
        /// modifications, if any.
        /// </summary>
        public PModWarning TelephonyDesignatorPhraseNotAsIdentifierWarning { get;  }

        /// <summary>
        /// Gets the warning about the 'force variation' identifier not being valid, if any.
        /// </summary>
        public PModWarning ForceVariationUnknownIdentifierWarning { get; }

        /// <summary>
        /// Gets the warning about the 'force variation' new number not being valid, if any.
        /// </summary>
        public PModWarning ForceVariationUnknownVariationWarning { get; }

        /// <summary>
        /// Gets the warnings about sound segments not being assigned, if any.  There is one for each voice
        /// of the GVP handler.
        /// </summary>
        public IList<PModWarning> NoSoundSegmentWarnings { get; }

        /// <summary>
        /// Gets the <see cref="PModWarning"/> objects created as a child of this <see cref="PModMyItem"/>.
        /// </summary>
        public override IEnumerable<PModWarning> AllWarnings => new PModWarning[]
            {
                DuplicationWarning,
                TelephonyDesignatorPhraseNotAsIdentifierWarning,
                ForceVariationUnknownIdentifierWarning,
                ForceVariationUnknownVariationWarning }
                .Union(NoSoundSegmentWarnings);

        /// <summary>
        /// Gets a value indicating whether this modification is a duplicate of another modification.
        /// </summary>
        public bool IsDuplicate => this.modification.IsDuplicate;

        /// <summary>
        /// Gets the <see cref="ICommand"/> for exporting a modification.
        /// </summary>
        public override ICommand ExportModificationCommand
        {
            get
            {
                if (this.exportModificationCommand == null)
                {
                    // Export is always allowed, even for read-only modifications; only upload
                    // checks CanUpload.
                    this.exportModificationCommand = new CommandInnerClass<PModModification>(
                        this,
                        delegate (PModModification mod) { ExportModifications(new PModModification[] { mod }); },
                        delegate (PModModification mod) { return true; });
                }
                return this.exportModificationCommand;
            }
        }

        /// <summary>
        /// Gets the <see cref="ICommand"/> for uploading a modification.
        /// </summary>
        public override ICommand UploadModificationCommand
        {
            get
            {
                if (this.uploadModificationCommand == null)
                {
                    this.uploadModificationCommand = new CommandInnerClass<PModModification>(
                        this,
                        delegate (PModModification mod) { mod.Upload(); },
                        delegate (PModModification mod) { return mod.CanUpload; });
                }
                return this.uploadModificationCommand;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this item is a signed third-party modification.
        /// </summary>
        public bool IsSigned3rdPartyModification => this.modification.IsSigned3rdPartyModification;

        /// <summary>
        /// Gets identifier with the GVP "anim source" prefix, such as <c>MODEL_ANIM_B1900D_pre-Takeoff-checklist_0</c>.
        /// </summary>
        /// <returns>The identifier with GVP "anim source" prefix.</returns>
        public string GetFullIdentifier()
        {
            return this.modification.FullIdentifier;
        }

        /// <summary>
        /// Gets the JSON string for the modification.
        /// </summary>
        /// <param name="replaceId">Whether to write a new id instead of the modification's own.</param>
        /// <returns>The modification JSON.</returns>
        public string GetModificationJson(bool replaceId)
        {
            return JsonSerialization.GetModificationJson(this.modification, replaceId);
        }

        /// <summary>
        /// Gets the tooltips' format strings.
        /// </summary>
        public PModModificationToolTips ToolTips
        {
            get
            {
                if (this.tooltips == null)
                {
                    this.tooltips = new PModModificationToolTips(this.ModificationType);
                }

                return this.tooltips;
            }
        }

        /// <summary>
        /// Gets the visibility of the "edit markers" button.
        /// </summary>
        public Visibility MarkersVisibility => this.ModificationType == ModificationType.Phraseology ?
            Visibility.Visible :
            Visibility.Collapsed;

        /// <summary>
        /// Notifies the view model that watched data has changed.
        /// </summary>
        /// <param name="managerType">The event type.</param>
        /// <param name="sender">The sender object.</param>
        /// <param name="e">The event parameters.</param>
        /// <returns>
        /// <c>true</c> if the listener handled the event; otherwise, <c>false</c>.
        /// </returns>
        public override bool ReceiveWeakEvent(Type managerType, object sender, EventArgs e)
        {
            // Only changes from this view model's own model are forwarded, and only under the
            // names the view binds to. ForceVariation also refreshes CanSetVariation, the same as
            // the setter does.
            if (managerType == typeof(WeakPropertyChangedEventManager) && sender == this.Item)
            {
                switch (((System.ComponentModel.PropertyChangedEventArgs)e).PropertyName)
                {
                    case "Identifier":
                        this.RaisePropertyChanged("Identifier");
                        break;
                    case "Phrase":
                        this.RaisePropertyChanged("Phrase");
                        break;
                    case "Variation":
                        this.RaisePropertyChanged("Variation");
                        break;
                    case "ForceVariation":
                        this.RaisePropertyChanged("ForceVariation");
                        this.RaisePropertyChanged("CanSetVariation");
                        break;
                    case "Author":
                        this.RaisePropertyChanged("Author");
                        break;
                    case "Comment":
                        this.RaisePropertyChanged("Comment");
                        break;
                    case "IsDuplicate":
                        this.RaisePropertyChanged("IsDuplicate");
                        break;
                    default:
                        break;
                }
            }

            // Translation texts were subscribed to in the constructor. Each is matched by
            // reference against the three known language entries.
            if (managerType == typeof(WeakPropertyChangedEventManager) &&
                sender is TranslatableText &&
                ((System.ComponentModel.PropertyChangedEventArgs)e).PropertyName == "Text")
            {
                if (sender == this.modification.TranslatedPhrases["de"])
                {
                    this.RaisePropertyChanged("PhraseGerman");
                    this.RaisePropertyChanged("TranslatedPhrasesVisibility");
                }
                else if (sender == this.modification.TranslatedPhrases["fr"])
                {
                    this.RaisePropertyChanged("PhraseFrench");
                    this.RaisePropertyChanged("TranslatedPhrasesVisibility");
                }
                else if (sender == this.modification.TranslatedPhrases["es"])
                {
                    this.RaisePropertyChanged("PhraseSpanish");
                    this.RaisePropertyChanged("TranslatedPhrasesVisibility");
                }
            }

            // The base class still gets every event, including the ones handled above.
            return base.ReceiveWeakEvent(managerType, sender, e);
        }

        /// <summary>
        /// Force the modification's timestamp to be updated.
        /// </summary>
        public void UpdateTimeStamp()
        {
            this.modification.UpdateTimestamp();
        }

        /// <summary>
        /// Gets the "Identifier (Variation)" format for the modification.
        /// </summary>
        /// <returns>The display text for the modification.</returns>
        public override string ToString()
        {
            string modificationVariation = string.Empty;
            if (this.ForceVariation)
            {
                // The suffix appears only while force variation is on, e.g. "MODEL_ANIM_X_0 (2)".
                modificationVariation = " (" + this.Variation.ToString() + ")";
            }

            return this.GetFullIdentifier() + modificationVariation;
        }
    }
}
