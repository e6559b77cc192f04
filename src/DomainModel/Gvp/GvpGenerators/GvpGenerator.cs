using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Jaltavia.EditVoicepack.DataModel;
using Jaltavia.EditVoicepack.DataModel.Gvp;

namespace Jaltavia.EditVoicepack.DomainModel.Gvp.GvpGenerators
{
    /// <summary>
    /// Writes a simulator's voice pack from a loaded data storage: the storage's voice pack with the
    /// phrase and audio of each applied modification in place of the original. The subclasses give
    /// the format id and change phrases and audio for their simulator.
    /// </summary>
    internal abstract class GvpGenerator
    {
        private readonly CancelationRequester cancelationRequester;

        protected GvpGenerator(CancelationRequester cancelationRequester)
        {
            this.cancelationRequester = cancelationRequester ?? CancelationRequester.None;
        }

        protected abstract string TargetFormatId { get; }

        protected virtual string TransformPhrase(string phrase)
        {
            return phrase;
        }

        /// <summary>
        /// The RIFF chunk of a sound at the tempo and pitch asked for, 16 bits a sample.
        /// </summary>
        protected virtual byte[] GetWaveFileData(WaveFile waveFile, float tempo, float pitchSemitones)
        {
            return waveFile.GetChangedSpeedPwmWaveData(tempo, pitchSemitones, 16);
        }

        /// <summary>
        /// Writes the voice pack to the path. Every identifier, variation and voice of the storage's
        /// voice pack is written, the applied modification that covers one taking the place of the
        /// original; identifiers that only modifications bring are added. The requester is checked
        /// between identifiers.
        /// </summary>
        public void Generate(DataStorage dataStorage, string path, float tempo, float pitchSemitones)
        {
            GvpHandler handler = dataStorage.GvpHandler;
            GvpIdentifierCollection identifiers = handler.Identifiers;
            List<string> voices = new List<string>(handler.Voices);

            // Table entries in the voice pack's own order, aliases included, then the identifiers
            // that only modifications bring.
            List<KeyValuePair<uint, string>> table = new List<KeyValuePair<uint, string>>();
            HashSet<uint> tableIds = new HashSet<uint>();
            foreach (string text in identifiers.LoadedIdentifierTextsInOrder)
            {
                table.Add(new KeyValuePair<uint, string>(identifiers[text].Id, text));
                tableIds.Add(identifiers[text].Id);
            }

            Dictionary<string, Modification> coveringModifications = new Dictionary<string, Modification>();
            Dictionary<string, int> modificationVariationCounts = new Dictionary<string, int>();
            foreach (Modification modification in dataStorage.GetAppliedModifications(false))
            {
                // An identifier added by an earlier generation is in the collection already, and
                // an alias resolves to the identifier it names: the modification is keyed by that
                // identifier's own text, which the write loop looks up.
                GvpIdentifier modified = identifiers[modification.Identifier] ?? identifiers.Add(modification.Identifier);
                string identifierText = modified.Text;
                // A forced variation covers only its variation and wins over a modification of
                // all variations.
                string key = modification.ForceVariation ? identifierText + ":" + modification.Variation : identifierText;
                coveringModifications[key] = modification;
                int count = modification.ForceVariation ? modification.Variation + 1 : 1;
                int known;
                modificationVariationCounts.TryGetValue(identifierText, out known);
                modificationVariationCounts[identifierText] = Math.Max(known, count);
                if (tableIds.Add(modified.Id))
                {
                    table.Add(new KeyValuePair<uint, string>(modified.Id, modified.Text));
                }
            }

            using (MemoryStream soundStream = new MemoryStream())
            using (BinaryWriter soundWriter = new BinaryWriter(soundStream))
            using (MemoryStream tableStream = new MemoryStream())
            using (BinaryWriter tableWriter = new BinaryWriter(tableStream))
            {
                List<KeyValuePair<long, long>> soundOffsets = new List<KeyValuePair<long, long>>();
                HashSet<uint> written = new HashSet<uint>();
                foreach (KeyValuePair<uint, string> entry in table)
                {
                    if (!written.Add(entry.Key))
                    {
                        continue;
                    }

                    this.cancelationRequester.ThrowIfCancelationRequested();
                    GvpIdentifier identifier = identifiers[entry.Key];
                    int modifiedCount;
                    modificationVariationCounts.TryGetValue(identifier.Text, out modifiedCount);
                    int variationCount = Math.Max(identifier.Count, modifiedCount);
                    tableWriter.Write(identifier.Id);
                    tableWriter.Write((uint)variationCount);
                    for (int variation = 0; variation < variationCount; variation++)
                    {
                        tableWriter.Write((uint)variation);
                        Modification modification;
                        if (!coveringModifications.TryGetValue(identifier.Text + ":" + variation, out modification))
                        {
                            coveringModifications.TryGetValue(identifier.Text, out modification);
                        }

                        for (int voice = 0; voice < voices.Count; voice++)
                        {
                            IList<string> phrases;
                            WaveFile wave;
                            if (modification != null && modification.GetSoundSegments(voice).Count > 0)
                            {
                                phrases = new[] { modification.Phrase };
                                wave = this.JoinSegments(identifiers, modification.GetSoundSegments(voice), voice);
                            }
                            else if (variation < identifier.Count)
                            {
                                GvpSoundAndPhrase original = identifier[variation][voice];
                                phrases = original.Phrases;
                                wave = original.GetWaveFile();
                            }
                            else
                            {
                                // A variation that only a forced modification of another variation
                                // or voice brings: no phrase and no sound.
                                phrases = new[] { modification != null ? modification.Phrase : string.Empty };
                                wave = null;
                            }

                            tableWriter.Write((uint)phrases.Count);
                            foreach (string phrase in phrases)
                            {
                                WriteZeroTerminatedString(tableWriter, this.TransformPhrase(phrase));
                            }

                            if (wave == null)
                            {
                                tableWriter.Write(0u);
                                continue;
                            }

                            soundOffsets.Add(new KeyValuePair<long, long>(tableStream.Position, soundStream.Position));
                            tableWriter.Write(0u);
                            soundWriter.Write(this.GetWaveFileData(wave, tempo, pitchSemitones));
                        }
                    }
                }

                this.WriteFile(path, table, voices, tableStream, soundStream, soundOffsets);
            }
        }

        /// <summary>
        /// A modification's audio for a voice: its segments of the original voice pack's audio,
        /// joined in order.
        /// </summary>
        private WaveFile JoinSegments(GvpIdentifierCollection identifiers, SoundSegmentCollection segments, int voice)
        {
            WaveFile format = null;
            List<byte> sampleData = new List<byte>();
            foreach (SoundSegment segment in segments)
            {
                WaveFile source = identifiers[segment.Identifier][segment.Variation][voice].GetWaveFile();
                format = format ?? source;
                sampleData.AddRange(source.GetSampleData(segment.SampleStart, segment.SampleEnd));
            }

            return format.WithSampleData(sampleData.ToArray());
        }

        /// <summary>
        /// Header, identifier table, voice names, then the sound table with the sound offsets made
        /// absolute, then the sounds.
        /// </summary>
        private void WriteFile(string path, List<KeyValuePair<uint, string>> table, List<string> voices, MemoryStream tableStream, MemoryStream soundStream, List<KeyValuePair<long, long>> soundOffsets)
        {
            using (FileStream file = new FileStream(path, FileMode.Create, FileAccess.Write))
            using (BinaryWriter writer = new BinaryWriter(file))
            {
                writer.Write(Encoding.ASCII.GetBytes("GVP1"));
                byte[] formatId = new byte[8];
                Encoding.ASCII.GetBytes(this.TargetFormatId, 0, this.TargetFormatId.Length, formatId, 0);
                writer.Write(formatId);
                writer.Write(Encoding.ASCII.GetBytes(GvpHandler.GeneratorMark));
                writer.Write((uint)table.Count);
                writer.Write((uint)voices.Count);
                foreach (KeyValuePair<uint, string> entry in table)
                {
                    writer.Write(entry.Key);
                    WriteZeroTerminatedString(writer, entry.Value);
                }

                foreach (string voice in voices)
                {
                    WriteZeroTerminatedString(writer, voice);
                }

                long tableStart = file.Position;
                long soundStart = tableStart + tableStream.Length;
                byte[] soundTable = tableStream.ToArray();
                foreach (KeyValuePair<long, long> soundOffset in soundOffsets)
                {
                    BitConverter.GetBytes((uint)(soundStart + soundOffset.Value)).CopyTo(soundTable, (int)soundOffset.Key);
                }

                writer.Write(soundTable);
                soundStream.Position = 0;
                soundStream.CopyTo(file);
            }
        }

        private static void WriteZeroTerminatedString(BinaryWriter writer, string text)
        {
            writer.Write(Encoding.UTF8.GetBytes(text));
            writer.Write((byte)0);
        }
    }
}
