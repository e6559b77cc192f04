using System;
using System.Collections.Generic;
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

        /// <summary>
        /// The PCM data of the samples from start up to, not including, end.
        /// </summary>
        public byte[] GetSampleData(int start, int end)
        {
            byte[] result = new byte[(end - start) * this.blockAlign];
            Array.Copy(this.data, start * this.blockAlign, result, 0, result.Length);
            return result;
        }

        /// <summary>
        /// A wave of this one's format holding the given PCM data.
        /// </summary>
        public WaveFile WithSampleData(byte[] sampleData)
        {
            WaveFile wave = (WaveFile)this.MemberwiseClone();
            wave.data = sampleData;
            wave.SampleLength = (uint)(sampleData.Length / this.blockAlign);
            return wave;
        }

        /// <summary>
        /// The RIFF/WAVE chunk of this audio played at tempo times its speed and raised by
        /// pitchSemitones, with outputBitsPerSample (8 or 16) bits a sample. SoundTouch does the
        /// change; audio at tempo 1 and pitch 0 is left as it is.
        /// </summary>
        public byte[] GetChangedSpeedPwmWaveData(float tempo, float pitchSemitones, int outputBitsPerSample)
        {
            short[] samples = new short[this.data.Length * 8 / this.bitsPerSample];
            for (int i = 0; i < samples.Length; i++)
            {
                // 8-bit PCM is unsigned around 128, 16-bit PCM signed.
                samples[i] = this.bitsPerSample == 8 ? (short)((this.data[i] - 128) << 8) : BitConverter.ToInt16(this.data, i * 2);
            }

            if (tempo != 1 || pitchSemitones != 0)
            {
                samples = ChangeSpeed(samples, tempo, pitchSemitones);
            }

            int bytesPerSample = outputBitsPerSample / 8;
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                int dataLength = samples.Length * bytesPerSample;
                writer.Write(Encoding.ASCII.GetBytes("RIFF"));
                writer.Write(36 + dataLength + (dataLength & 1));
                writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                writer.Write(16);
                writer.Write((ushort)1);
                writer.Write(this.channels);
                writer.Write(this.sampleRate);
                writer.Write(this.sampleRate * this.channels * (uint)bytesPerSample);
                writer.Write((ushort)(this.channels * bytesPerSample));
                writer.Write((ushort)outputBitsPerSample);
                writer.Write(Encoding.ASCII.GetBytes("data"));
                writer.Write(dataLength);
                foreach (short sample in samples)
                {
                    if (bytesPerSample == 1)
                    {
                        writer.Write((byte)((sample >> 8) + 128));
                    }
                    else
                    {
                        writer.Write(sample);
                    }
                }

                if ((dataLength & 1) != 0)
                {
                    writer.Write((byte)0);
                }

                writer.Flush();
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Runs interleaved 16-bit samples through SoundTouch and returns all it gives back.
        /// </summary>
        private short[] ChangeSpeed(short[] samples, float tempo, float pitchSemitones)
        {
            IntPtr soundTouch = SoundTouch.CreateInstance();
            try
            {
                SoundTouch.SetSampleRate(soundTouch, this.sampleRate);
                SoundTouch.SetChannels(soundTouch, this.channels);
                SoundTouch.SetTempo(soundTouch, tempo);
                SoundTouch.SetPitchSemiTones(soundTouch, pitchSemitones);
                SoundTouch.PutSamples(soundTouch, samples, (uint)(samples.Length / this.channels));
                SoundTouch.Flush(soundTouch);

                List<short> result = new List<short>();
                short[] buffer = new short[4096 * this.channels];
                uint received;
                while ((received = SoundTouch.ReceiveSamples(soundTouch, buffer, 4096)) > 0)
                {
                    for (int i = 0; i < received * this.channels; i++)
                    {
                        result.Add(buffer[i]);
                    }
                }

                return result.ToArray();
            }
            finally
            {
                SoundTouch.DestroyInstance(soundTouch);
            }
        }
    }
}
