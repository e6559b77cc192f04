// Stand-in for a flight simulator's own ATC voice pack (.gvp): writes a voice pack in the layout
// the README describes, the one this code reads. It is not the simulator's real file format.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Jaltavia.EditVoicepack.Stubs.FlightSimulator
{
    /// <summary>
    /// One voice's entry of a variation: its phrases and its 16-bit mono PCM samples (null: no
    /// sound).
    /// </summary>
    public class GvpSound
    {
        public GvpSound(short[] samples, params string[] phrases)
        {
            this.Samples = samples;
            this.Phrases = phrases;
        }

        public string[] Phrases { get; private set; }

        public short[] Samples { get; private set; }
    }

    /// <summary>
    /// Collects identifiers, aliases and variations, then writes them as a .gvp file.
    /// </summary>
    public class GvpFileWriter
    {
        public const int SampleRate = 22050;

        private readonly string[] voices;
        private readonly List<KeyValuePair<uint, string>> table = new List<KeyValuePair<uint, string>>();
        private readonly Dictionary<uint, GvpSound[][]> variationsById = new Dictionary<uint, GvpSound[][]>();

        public GvpFileWriter(params string[] voices)
        {
            this.voices = voices;
            this.FormatId = "FSX";
            this.VariationNumber = (id, index) => (uint)index;
        }

        public string FormatId { get; set; }

        /// <summary>
        /// True writes the mark of this program's generator into the header.
        /// </summary>
        public bool GeneratorMark { get; set; }

        /// <summary>
        /// The variation number written for an identifier's variation at an index: the index,
        /// unless a caller wants another order.
        /// </summary>
        public Func<uint, int, uint> VariationNumber { get; set; }

        /// <summary>
        /// Adds an identifier; each variation holds one sound per voice.
        /// </summary>
        public void AddIdentifier(uint id, string text, params GvpSound[][] variations)
        {
            this.table.Add(new KeyValuePair<uint, string>(id, text));
            this.variationsById.Add(id, variations);
        }

        /// <summary>
        /// Adds a second text for an identifier already added.
        /// </summary>
        public void AddAlias(uint id, string text)
        {
            this.table.Add(new KeyValuePair<uint, string>(id, text));
        }

        /// <summary>
        /// A tone of the given length in samples; other frequencies give other audio.
        /// </summary>
        public static short[] Tone(int length, double frequency)
        {
            short[] samples = new short[length];
            for (int i = 0; i < length; i++)
            {
                samples[i] = (short)(8000 * Math.Sin(2 * Math.PI * frequency * i / SampleRate));
            }

            return samples;
        }

        public void Save(string path)
        {
            File.WriteAllBytes(path, this.ToArray());
        }

        public byte[] ToArray()
        {
            var offsetPositions = new List<KeyValuePair<long, short[]>>();
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(Encoding.ASCII.GetBytes("GVP1"));
                byte[] formatId = new byte[8];
                Encoding.ASCII.GetBytes(this.FormatId, 0, this.FormatId.Length, formatId, 0);
                writer.Write(formatId);
                writer.Write(this.GeneratorMark ? Encoding.ASCII.GetBytes("EVPG") : new byte[4]);
                writer.Write((uint)this.table.Count);
                writer.Write((uint)this.voices.Length);
                foreach (KeyValuePair<uint, string> entry in this.table)
                {
                    writer.Write(entry.Key);
                    WriteString(writer, entry.Value);
                }

                foreach (string voice in this.voices)
                {
                    WriteString(writer, voice);
                }

                var written = new HashSet<uint>();
                foreach (KeyValuePair<uint, string> entry in this.table)
                {
                    if (!written.Add(entry.Key))
                    {
                        continue;
                    }

                    GvpSound[][] variations = this.variationsById[entry.Key];
                    writer.Write(entry.Key);
                    writer.Write((uint)variations.Length);
                    for (int variation = 0; variation < variations.Length; variation++)
                    {
                        writer.Write(this.VariationNumber(entry.Key, variation));
                        foreach (GvpSound sound in variations[variation])
                        {
                            writer.Write((uint)sound.Phrases.Length);
                            foreach (string phrase in sound.Phrases)
                            {
                                WriteString(writer, phrase);
                            }

                            offsetPositions.Add(new KeyValuePair<long, short[]>(stream.Position, sound.Samples));
                            writer.Write(0u);
                        }
                    }
                }

                foreach (KeyValuePair<long, short[]> sound in offsetPositions)
                {
                    if (sound.Value == null)
                    {
                        continue;
                    }

                    long soundOffset = stream.Position;
                    WriteRiff(writer, sound.Value);
                    long end = stream.Position;
                    stream.Position = sound.Key;
                    writer.Write((uint)soundOffset);
                    stream.Position = end;
                }

                writer.Flush();
                return stream.ToArray();
            }
        }

        /// <summary>
        /// A RIFF/WAVE chunk of 16-bit mono PCM at <see cref="SampleRate"/>.
        /// </summary>
        public static void WriteRiff(BinaryWriter writer, short[] samples)
        {
            int dataLength = samples.Length * 2;
            writer.Write(Encoding.ASCII.GetBytes("RIFF"));
            writer.Write(36 + dataLength);
            writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            writer.Write(16);
            writer.Write((short)1);
            writer.Write((short)1);
            writer.Write(SampleRate);
            writer.Write(SampleRate * 2);
            writer.Write((short)2);
            writer.Write((short)16);
            writer.Write(Encoding.ASCII.GetBytes("data"));
            writer.Write(dataLength);
            foreach (short sample in samples)
            {
                writer.Write(sample);
            }
        }

        private static void WriteString(BinaryWriter writer, string text)
        {
            writer.Write(Encoding.UTF8.GetBytes(text));
            writer.Write((byte)0);
        }
    }
}
