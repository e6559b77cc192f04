using System;
using System.IO;
using System.Text;

namespace Jaltavia.EditVoicepack.DataModel
{
    /// <summary>
    /// The PCM audio of one RIFF/WAVE chunk. Its format and samples are read in the constructor,
    /// so the stream may be disposed right after.
    /// </summary>
    internal class WaveFile
    {
        private ushort channels;
        private uint sampleRate;
        private ushort blockAlign;
        private ushort bitsPerSample;
        private byte[] data;

        /// <summary>
        /// Reads the "fmt " chunk and then the "data" chunk, skipping any other chunk; the data
        /// chunk ends the reading, as it follows the format in a wave file.
        /// </summary>
        public WaveFile(Stream stream)
        {
            BinaryReader reader = new BinaryReader(stream, Encoding.ASCII);
            // "RIFF", the chunk size and "WAVE".
            reader.ReadBytes(12);
            while (this.data == null)
            {
                string chunkId = new string(reader.ReadChars(4));
                int chunkSize = reader.ReadInt32();
                if (chunkId == "data")
                {
                    this.data = reader.ReadBytes(chunkSize);
                    continue;
                }
                long chunkEnd = stream.Position + chunkSize + (chunkSize & 1);
                if (chunkId == "fmt ")
                {
                    reader.ReadUInt16();
                    this.channels = reader.ReadUInt16();
                    this.sampleRate = reader.ReadUInt32();
                    reader.ReadUInt32();
                    this.blockAlign = reader.ReadUInt16();
                    this.bitsPerSample = reader.ReadUInt16();
                }
                // Chunks are padded to an even length.
                stream.Position = chunkEnd;
            }
            this.SampleLength = (uint)(this.data.Length / this.blockAlign);
        }

        /// <summary>
        /// The length in samples: one sample holds a value for every channel.
        /// </summary>
        public uint SampleLength { get; private set; }
        public byte[] GetChangedSpeedPwmWaveData(float tempo, float pitchSemitones, int todo) { throw new NotImplementedException("Generate a simulator's voice pack: GvpGenerator, and WaveFile's audio (SoundTouch for tempo and pitch)"); }
    }
}
