using System;
using System.Collections.Generic;
using System.Linq;
using Jaltavia.EditVoicepack.DataModel.Gvp;
using Jaltavia.EditVoicepack.DomainModel.FlightSimulatorDefinitions;

namespace Jaltavia.EditVoicepack.DataModel
{
    /// <summary>
    /// A new phrase and new audio for one identifier of a voice pack, made of sound segments of the
    /// voice pack's own audio, per voice.
    /// </summary>
    internal class Modification : MyItem
    {
        /// <summary>
        /// Joins the type and the identifier in a full identifier, for example "Phrase_AIRLINE FOO".
        /// </summary>
        private const string TypeSeparator = "_";

        /// <summary>
        /// The voice pack's demo sounds are its identifiers of this category, for example "DEMO 1".
        /// </summary>
        private const string DemoSoundCategory = "DEMO ";

        private readonly ModificationType modificationType;
        private readonly string identifier;
        private readonly DataStorage storage;
        private readonly GvpContentIdentifier gvpContentIdentifier;
        private readonly TranslatableTextCollection translatedPhrases = new TranslatableTextCollection();
        private readonly List<string> ignoredWarnings = new List<string>();
        private readonly SortedDictionary<int, SoundSegmentCollection> soundSegments = new SortedDictionary<int, SoundSegmentCollection>();
        private readonly Dictionary<int, WaveMarkerCollection> waveMarkers = new Dictionary<int, WaveMarkerCollection>();
        private bool forceVariation;
        private int variation;
        private bool isDublicate;
        private bool? lastIsIncludedRaised;

        /// <summary>
        /// The voice pack's own sound of one variation of an identifier as a modification: each
        /// voice's whole audio as one segment, forced to that variation.
        /// </summary>
        public Modification(GvpIdentifier gvpIdentifier, int variation, DataStorage storage, GvpContentIdentifier gvpContentIdentifier)
            : this(ModificationType.Phrase, gvpIdentifier.Text, storage, gvpContentIdentifier)
        {
            this.ForceVariation = true;
            this.Variation = variation;

            GvpVariation stock = gvpIdentifier[variation];
            this.Phrase = stock[0].Phrase;
            for (int voiceNumber = 0; voiceNumber < stock.Count; voiceNumber++)
            {
                WaveFile waveFile = stock[voiceNumber].GetWaveFile();
                if (waveFile != null)
                {
                    this.GetSoundSegments(voiceNumber).Add(new SoundSegment(gvpIdentifier.Text, variation, stock[voiceNumber].WaveFileHash)
                    {
                        SampleEnd = (int)waveFile.SampleLength
                    });
                }
            }
        }

        public Modification(ModificationType modificationType, string identifier, DataStorage storage, GvpContentIdentifier gvpContentIdentifier)
        {
            this.modificationType = modificationType;
            this.identifier = identifier;
            this.storage = storage;
            this.gvpContentIdentifier = gvpContentIdentifier;
        }

        public static bool IsDemoSoundIdentifier(string identifier)
        {
            return identifier.StartsWith(DemoSoundCategory, StringComparison.OrdinalIgnoreCase);
        }

        /// <exception cref="System.ArgumentException">The full identifier does not start with a type.</exception>
        public static ModificationType GetModificationTypeFromFullIdentifier(string fullIdentifier)
        {
            ModificationType? type = TryGetModificationTypeFromFullIdentifier(fullIdentifier);
            if (type == null)
            {
                throw new ArgumentException("Not a modification identifier: " + fullIdentifier, "fullIdentifier");
            }

            return type.Value;
        }

        /// <summary>
        /// Null when the full identifier does not start with the name of a type and the separator.
        /// </summary>
        public static ModificationType? TryGetModificationTypeFromFullIdentifier(string fullIdentifier)
        {
            foreach (ModificationType type in Enum.GetValues(typeof(ModificationType)))
            {
                if (type != ModificationType.Undefined
                    && fullIdentifier.StartsWith(type + TypeSeparator, StringComparison.OrdinalIgnoreCase))
                {
                    return type;
                }
            }

            return null;
        }

        public static string GetIdentifierFromFullIdentifier(string fullIdentifier)
        {
            return fullIdentifier.Substring((GetModificationTypeFromFullIdentifier(fullIdentifier) + TypeSeparator).Length);
        }

        public ModificationType ModificationType
        {
            get { return this.modificationType; }
        }

        public string Identifier
        {
            get { return this.identifier; }
        }

        public string FullIdentifier
        {
            get { return this.modificationType + TypeSeparator + this.identifier; }
        }

        /// <summary>
        /// True limits the modification to the one variation given by <see cref="Variation"/>.
        /// </summary>
        public bool ForceVariation
        {
            get { return this.forceVariation; }
            set
            {
                if (this.forceVariation != value)
                {
                    this.forceVariation = value;
                    UpdateTimestamp();
                    RaisePropertyChanged("ForceVariation");
                }
            }
        }

        public int Variation
        {
            get { return this.variation; }
            set
            {
                if (this.variation != value)
                {
                    this.variation = value;
                    UpdateTimestamp();
                    RaisePropertyChanged("Variation");
                }
            }
        }

        /// <summary>
        /// Include and Exclude decide; otherwise the modification is included while an included
        /// group holds it.
        /// </summary>
        public override bool IsIncluded
        {
            get { return this.IsIncludedWith(this.storage.GetIncludedGroups()); }
        }

        /// <summary>
        /// Set by the storage's duplication monitor: another included modification changes the same
        /// identifier and variation.
        /// </summary>
        public bool IsDublicate
        {
            get { return this.isDublicate; }
        }

        public override DataStorage Storage
        {
            get { return this.storage; }
        }

        public override string DisplayTitle
        {
            get { return this.identifier; }
        }

        public GvpContentIdentifier GvpContentIdentifier
        {
            get { return this.gvpContentIdentifier; }
        }

        public GvpHandler GvpHandler
        {
            get { return this.storage.GvpHandler; }
        }

        public string Phrase { get; set; }
        public string Author { get; set; }
        public string Comment { get; set; }
        public bool ImportedFromUnknownFsVersion { get; set; }
        public ModificationImportResult ImportResult { get; set; }

        public TranslatableTextCollection TranslatedPhrases
        {
            get { return this.translatedPhrases; }
        }

        public IList<string> IgnoredWarnings
        {
            get { return this.ignoredWarnings; }
        }

        /// <summary>
        /// The voices that have a segment list, in ascending order.
        /// </summary>
        public IEnumerable<int> DefinedVoiceNumbers
        {
            get { return this.soundSegments.Keys; }
        }

        /// <summary>
        /// The live segment list of a voice, made empty on first use.
        /// </summary>
        public SoundSegmentCollection GetSoundSegments(int voiceNumber)
        {
            SoundSegmentCollection segments;
            if (!this.soundSegments.TryGetValue(voiceNumber, out segments))
            {
                segments = new SoundSegmentCollection(this);
                this.soundSegments.Add(voiceNumber, segments);
            }

            return segments;
        }

        /// <summary>
        /// The live marker list of a voice, made empty on first use.
        /// </summary>
        public WaveMarkerCollection GetWaveMarkers(int voiceNumber)
        {
            WaveMarkerCollection markers;
            if (!this.waveMarkers.TryGetValue(voiceNumber, out markers))
            {
                markers = new WaveMarkerCollection();
                this.waveMarkers.Add(voiceNumber, markers);
            }

            return markers;
        }

        /// <summary>
        /// A copy with the same id in the evaluation group. Its inclusion is set to what this
        /// modification's is now, so it no longer depends on the groups.
        /// </summary>
        public Modification AsEvaluation(Group evaluationGroup)
        {
            Modification copy = new Modification(this.modificationType, this.identifier, this.storage, this.gvpContentIdentifier)
            {
                Id = this.Id,
                ForceVariation = this.ForceVariation,
                Variation = this.Variation,
                Inclusion = this.IsIncluded ? Inclusion.Include : Inclusion.Exclude,
                Phrase = this.Phrase,
                Author = this.Author,
                Description = this.Description,
                Comment = this.Comment,
                ImportedFromUnknownFsVersion = this.ImportedFromUnknownFsVersion
            };
            foreach (TranslatableText translation in this.translatedPhrases.NonEmpty)
            {
                copy.TranslatedPhrases.SetIfAvailable(translation.LanguageCode, translation.Text);
            }

            copy.ignoredWarnings.AddRange(this.ignoredWarnings);
            foreach (KeyValuePair<int, SoundSegmentCollection> voice in this.soundSegments)
            {
                copy.GetSoundSegments(voice.Key).AddRange(voice.Value.Clone(true));
            }

            foreach (KeyValuePair<int, WaveMarkerCollection> voice in this.waveMarkers)
            {
                foreach (WaveMarker marker in voice.Value)
                {
                    // ReSharper disable once ObjectCreationAsStatement
                    new WaveMarker(marker.Position, marker.Name, copy.GetWaveMarkers(voice.Key));
                }
            }

            copy.Timestamp = this.Timestamp;
            evaluationGroup.Modifications.Add(copy);
            return copy;
        }

        public void SetIsDublicateFromMonitor(bool isDublicate)
        {
            if (this.isDublicate != isDublicate)
            {
                this.isDublicate = isDublicate;
                RaisePropertyChanged("IsDublicate");
            }
        }

        /// <summary>
        /// Raises "IsIncluded" when the value that follows from the included groups differs from
        /// the one raised last.
        /// </summary>
        public void OnNodeIsIncludedMightBeChanged(IEnumerable<Group> includedGroups)
        {
            bool isIncluded = this.IsIncludedWith(includedGroups);
            if (this.lastIsIncludedRaised != isIncluded)
            {
                this.lastIsIncludedRaised = isIncluded;
                RaisePropertyChanged("IsIncluded");
            }
        }

        protected override void OnNodeIsIncludedChanged()
        {
            this.lastIsIncludedRaised = this.IsIncluded;
            base.OnNodeIsIncludedChanged();
        }

        private bool IsIncludedWith(IEnumerable<Group> includedGroups)
        {
            switch (this.Inclusion)
            {
                case Inclusion.Include:
                    return true;
                case Inclusion.Exclude:
                    return false;
                default:
                    return includedGroups.Any(group => group.Modifications.Contains(this));
            }
        }
    }
}
