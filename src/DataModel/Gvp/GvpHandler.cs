using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Jaltavia.EditVoicepack.DomainModel.FlightSimulatorDefinitions;
using Jaltavia.EditVoicepack.DomainModel.Gvp;
using Jaltavia.EditVoicepack.DomainModel.TroubleShoot;

namespace Jaltavia.EditVoicepack.DataModel.Gvp
{
    /// <summary>
    /// A simulator's voice pack (.gvp) in the layout the README describes. The identifier table,
    /// the voice names and every identifier's variations are read when it is constructed; the
    /// sounds stay in the file until one is opened.
    /// </summary>
    public class GvpHandler
    {
        /// <summary>
        /// The header's mark follows the 4 bytes "GVP1" and the 8-byte format id.
        /// </summary>
        private const int GeneratorMarkPosition = 12;

        internal const string GeneratorMark = "EVPG";

        /// <summary>
        /// The length of the file the table was read from, which holds every sound offset of the
        /// table.
        /// </summary>
        private long fileLength;

        /// <summary>
        /// Reads the table; the variations of each identifier must come in order, or
        /// <see cref="GvpIdentifier.AddVariation(uint, GvpSoundAndPhrase[])"/> throws
        /// FileLoadException.
        /// </summary>
        public GvpHandler(string gvpFilePath, GvpContentIdentifier gvpContentIdentifier)
        {
            this.FileName = gvpFilePath;
            this.GvpContentIdentifier = gvpContentIdentifier;
            using (BinaryReader reader = new BinaryReader(OpenFile(gvpFilePath)))
            {
                this.fileLength = reader.BaseStream.Length;
                reader.BaseStream.Position = GeneratorMarkPosition + GeneratorMark.Length;
                uint numEntries = reader.ReadUInt32();
                string[] voices = new string[reader.ReadUInt32()];
                this.Identifiers = new GvpIdentifierCollection(reader, numEntries);
                for (int voice = 0; voice < voices.Length; voice++)
                {
                    voices[voice] = ReadZeroTerminatedString(reader);
                }
                this.Voices = voices;

                // One record per identifier: an alias has none of its own.
                for (int i = 0; i < this.Identifiers.Count; i++)
                {
                    GvpIdentifier identifier = this.Identifiers[reader.ReadUInt32()];
                    uint numVariations = reader.ReadUInt32();
                    while (numVariations-- > 0)
                    {
                        uint variation = reader.ReadUInt32();
                        GvpSoundAndPhrase[] soundAndPhraseList = new GvpSoundAndPhrase[voices.Length];
                        for (int voice = 0; voice < voices.Length; voice++)
                        {
                            string[] phrases = new string[reader.ReadUInt32()];
                            for (int phrase = 0; phrase < phrases.Length; phrase++)
                            {
                                phrases[phrase] = ReadZeroTerminatedString(reader);
                            }
                            soundAndPhraseList[voice] = new GvpSoundAndPhrase(phrases, reader.ReadUInt32(), this);
                        }
                        identifier.AddVariation(variation, soundAndPhraseList);
                    }
                }
            }
        }

        public GvpContentIdentifier GvpContentIdentifier { get; private set; }

        /// <summary>
        /// The file the sounds are opened from; it may be pointed at another copy of the same
        /// voice pack.
        /// </summary>
        public string FileName { get; set; }

        internal GvpIdentifierCollection Identifiers { get; private set; }

        /// <summary>
        /// The voice names in the order of the voices of a <see cref="GvpVariation"/>.
        /// </summary>
        public IEnumerable<string> Voices { get; private set; }

        /// <summary>
        /// Returns the RIFF chunk at an absolute offset of the file, copied out of a mapped view
        /// that is released again at once: the stream stays valid until the caller disposes it,
        /// and the file is not held open meanwhile. An offset that holds no RIFF chunk throws
        /// FileLoadException.
        /// </summary>
        public Stream OpenRiffFile(uint soundOffset)
        {
            using (MemoryMappedFile mappedFile = new MemoryMappedFile(this.FileName, null, 0, this.fileLength))
            using (Stream riffStream = mappedFile.GetRiffStream(soundOffset))
            {
                MemoryStream stream = new MemoryStream((int)riffStream.Length);
                riffStream.CopyTo(stream);
                stream.Position = 0;
                return stream;
            }
        }

        /// <summary>
        /// Reads UTF-8 text up to its terminating zero byte, which is consumed but not returned.
        /// </summary>
        public static string ReadZeroTerminatedString(BinaryReader reader)
        {
            List<byte> bytes = new List<byte>();
            for (byte b = reader.ReadByte(); b != 0; b = reader.ReadByte())
            {
                bytes.Add(b);
            }
            return Encoding.UTF8.GetString(bytes.ToArray());
        }

        /// <summary>
        /// Tells by the mark in its header whether this program's generator wrote the .gvp at
        /// path; a file too short for the mark has none. A file that cannot be read counts as not
        /// written by the generator, unless throwOnError asks for the error instead.
        /// </summary>
        public static bool IsModifiedGvpFile(string path, bool throwOnError)
        {
            try
            {
                using (BinaryReader reader = new BinaryReader(OpenFile(path)))
                {
                    reader.BaseStream.Position = GeneratorMarkPosition;
                    return Encoding.ASCII.GetString(reader.ReadBytes(GeneratorMark.Length)) == GeneratorMark;
                }
            }
            catch (Exception) when (!throwOnError)
            {
                return false;
            }
        }

        private static FileStream OpenFile(string path)
        {
            return SystemAccess.CreateFileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 4096, FileOptions.None);
        }
    }
}
