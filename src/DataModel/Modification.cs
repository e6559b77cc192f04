using System;
using System.Collections.Generic;
using Jaltavia.EditVoicepack.DataModel.Gvp;
using Jaltavia.EditVoicepack.DomainModel.FlightSimulatorDefinitions;

namespace Jaltavia.EditVoicepack.DataModel
{
    internal class Modification : MyItem
    {
        private const string Issue = "Modifications, groups and the data file: Modification, ModificationMonitor, MyItem's rules, load, save, import and export";

        public Modification(GvpIdentifier gvpIdentifier, int variation, DataStorage storage, GvpContentIdentifier gvpContentIdentifier) { throw new NotImplementedException(Issue); }
        public Modification(ModificationType modificationType, string identifier, DataStorage storage, GvpContentIdentifier gvpContentIdentifier) { throw new NotImplementedException(Issue); }

        public static bool IsDemoSoundIdentifier(string identifier) { throw new NotImplementedException(Issue); }
        public static ModificationType GetModificationTypeFromFullIdentifier(string fullIdentifier) { throw new NotImplementedException(Issue); }
        public static ModificationType? TryGetModificationTypeFromFullIdentifier(string fullIdentifier) { throw new NotImplementedException(Issue); }
        public static string GetIdentifierFromFullIdentifier(string fullIdentifier) { throw new NotImplementedException(Issue); }

        public ModificationType ModificationType { get { throw new NotImplementedException(Issue); } }
        public string Identifier { get { throw new NotImplementedException(Issue); } }
        public string FullIdentifier { get { throw new NotImplementedException(Issue); } }
        public bool ForceVariation { get; set; }
        public int Variation { get; set; }
        public override bool IsIncluded { get { throw new NotImplementedException(Issue); } }
        public override DataStorage Storage { get { throw new NotImplementedException(Issue); } }
        public override string DisplayTitle { get { throw new NotImplementedException(Issue); } }
        public GvpContentIdentifier GvpContentIdentifier { get { throw new NotImplementedException(Issue); } }
        public GvpHandler GvpHandler { get { throw new NotImplementedException(Issue); } }
        public string Phrase { get; set; }
        public string Author { get; set; }
        public string Comment { get; set; }
        public bool ImportedFromUnknownFsVersion { get; set; }
        public ModificationImportResult ImportResult { set { throw new NotImplementedException(Issue); } }
        public TranslatableTextCollection TranslatedPhrases { get { throw new NotImplementedException(Issue); } }
        public IList<string> IgnoredWarnings { get { throw new NotImplementedException(Issue); } }
        public IEnumerable<int> DefinedVoiceNumbers { get { throw new NotImplementedException(Issue); } }
        public SoundSegmentCollection GetSoundSegments(int voiceNumber) { throw new NotImplementedException(Issue); }
        public WaveMarkerCollection GetWaveMarkers(int voiceNumber) { throw new NotImplementedException(Issue); }
        public Modification AsEvaluation(Group evaluationGroup) { throw new NotImplementedException(Issue); }
        public void SetIsDublicateFromMonitor(bool isDublicate) { throw new NotImplementedException(Issue); }
        public void OnNodeIsIncludedMightBeChanged(IEnumerable<Group> includedGroups) { throw new NotImplementedException(Issue); }
    }
}
