/*
 * Computes a 128-bit hash of a byte array or stream and returns it as text. ComputeHashString gets
 * all the bytes, then hashes them on a fresh instance. ProcessBytes folds each 16-byte block into
 * the two 64-bit state words h1 and h2, and ProcessBytesRemaining folds in any shorter tail. The
 * Hash getter finalizes the state with the byte count into 16 bytes. Z85Encode turns each 4 bytes
 * into 5 characters from an 85-character table, so every result is 20 characters long.
 */
using System;
using System.CodeDom;
using System.IO;
using Jaltavia.EditVoicepack.DataModel;
using System.Security.Cryptography;

namespace Jaltavia.EditVoicepack.DomainModel
{

    internal class Murmur3
    {
        /// <summary>
        /// Block size in bytes, read as two 8-byte words per step.
        /// </summary>
        public const ulong READ_SIZE = 16;

        /// <summary>
        /// length counts the bytes hashed so far and is mixed into the result by Hash; h1 and h2
        /// are the running state that every block and the tail update.
        /// </summary>
        private ulong length;
        private ulong h1;
        private ulong h2;
        private uint seed;

        public Murmur3() { }

        public Murmur3(uint seed)
        {
            this.seed = seed;
        }

        private static ulong C1 = 0x87c37b91114253d5;
        private static ulong C2 = 0x4cf5ad432745937f;

        /// <summary>
        /// Folds one 16-byte block into the state; each word's update reads the other's newest
        /// value, so the order of the statements matters.
        /// </summary>
        private void MixBody(ulong k1, ulong k2)
        {
            h1 ^= MixKey1(k1);
            h1 = RotateLeft(h1, 27);
            h1 += h2;
            h1 = h1 * 5 + 0x52dce729;

            h2 ^= MixKey2(k2);
            h2 = RotateLeft(h2, 31);
            h2 += h1;
            h2 = h2 * 5 + 0x38495ab5;
        }

        private static ulong MixKey1(ulong k1)
        {
            k1 *= C1;
            k1 = RotateLeft(k1, 31);
            k1 *= C2;
            return k1;
        }

        private static ulong MixKey2(ulong k2)
        {
            k2 *= C2;
            k2 = RotateLeft(k2, 33);
            k2 *= C1;
            return k2;
        }

        private static ulong MixFinal(ulong k)
        {
            // avalanche bits
            k ^= k >> 33;
            k *= 0xff51afd7ed558ccd;
            k ^= k >> 33;
            k *= 0xc4ceb9fe1a85ec53;
            k ^= k >> 33;
            return k;
        }

        /// <summary>
        /// Hash changes h1 and h2 while finalizing, so it must be read once, right after
        /// ProcessBytes.
        /// </summary>
        private byte[] ComputeHash(byte[] bb)
        {
            ProcessBytes(bb);
            return Hash;
        }

        public static string ComputeHashString(Stream stream)
        {
            // ToArray returns the whole buffer, whatever the stream's current position.
            var memoryStream = stream as MemoryStream;
            if (memoryStream != null)
            {
                return ComputeHashString(memoryStream.ToArray());
            }
            if (stream.CanSeek)
            {
                byte[] buffer = new byte[stream.Length];
                int offset = 0;

                // Reads from the start up to Length and throws if the stream ends sooner.
                stream.Seek(0, SeekOrigin.Begin);
                while (offset < buffer.Length)
                {
                    int bytesJustRead = stream.Read(buffer, offset, buffer.Length - offset);
                    if (bytesJustRead == 0)
                    {
                        throw new IOException("Unexpected end of file.");
                    }
                    offset += bytesJustRead;
                }
                return ComputeHashString(buffer);
            }
            throw new NotImplementedException("ComputeHashString not implemented for non-seekable stream.");
        }
        public static string ComputeHashString(byte[] bb)
        {
            // A new instance per call, so no state carries over from another hash and the seed is
            // 0.
            return Z85Encode(new Murmur3().ComputeHash(bb));
        }

        /// <summary>
        /// Called from ComputeHash.
        /// </summary>
        /// <param name="bb">Data to hash.</param>
        private void ProcessBytes(byte[] bb)
        {
            // Empty input skips both the loop and the tail, so only the finalizing in Hash acts on
            // the state.
            h1 = seed;
            length = 0;
            int pos = 0;
            ulong remaining = (ulong)bb.Length;

            // read 128 bits, 16 bytes, 2 longs in eacy cycle
            while (remaining >= READ_SIZE)
            {
                ulong k1 = GetUInt64(bb, pos);
                pos += 8;

                ulong k2 = GetUInt64(bb, pos);
                pos += 8;

                length += READ_SIZE;
                remaining -= READ_SIZE;

                MixBody(k1, k2);
            }

            // if the input MOD 16 != 0
            if (remaining > 0)
            {
                ProcessBytesRemaining(bb, remaining, pos);
            }
        }

        private void ProcessBytesRemaining(byte[] bb, ulong remaining, int pos)
        {
            ulong k1 = 0;
            ulong k2 = 0;
            length += remaining;

            // After the block loop the tail is between 1 and 15 bytes.
            if (remaining == 0 || remaining > 15)
            {
                throw new Exception("Something went wrong with remaining bytes calculation.");
            }

            // With 11 tail bytes, bytes 8 to 10 go into k2 at shifts 0, 8 and 16 bits, and the
            // first 8 bytes form k1.
            if (remaining >= 8)
            {
                // bytes after the first eight go into k2
                for (int i = (int)remaining - 1; i >= 8; i--)
                {
                    k2 ^= (ulong)bb[pos + i] << ((i - 8) * 8);
                }
                k1 ^= GetUInt64(bb, pos);
            }
            else
            {
                for (int i = (int)remaining - 1; i >= 0; i--)
                {
                    k1 ^= (ulong)bb[pos + i] << (i * 8);
                }
            }

            // Unlike MixBody, the tail words are only mixed and xored in, with no rotate or add
            // steps.
            h1 ^= MixKey1(k1);
            h2 ^= MixKey2(k2);
        }

        private static ulong RotateLeft(ulong original, int bits)
        {
            return (original << bits) | (original >> (64 - bits));
        }

        private static ulong RotateRight(ulong original, int bits)
        {
            return (original >> bits) | (original << (64 - bits));
        }

        private static ulong GetUInt64(byte[] bb, int pos)
        {
            // Reads 8 bytes in the machine's byte order, as BitConverter.GetBytes writes them back
            // in Hash.
            return BitConverter.ToUInt64(bb, pos);
        }

        private byte[] Hash
        {
            get
            {
                h1 ^= length;
                h2 ^= length;

                h1 += h2;
                h2 += h1;

                h1 = MixFinal(h1);
                h2 = MixFinal(h2);

                h1 += h2;
                h2 += h1;

                // The result is h1's bytes followed by h2's bytes.
                var hash = new byte[16];
                Array.Copy(BitConverter.GetBytes(h1), 0, hash, 0, 8);
                Array.Copy(BitConverter.GetBytes(h2), 0, hash, 8, 8);
                return hash;
            }
        }

        private static string encoder = "0123456789abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ.-:+=^!/*?&<>()[]{}@%$#";
        private static string Z85Encode(byte[] data)
        {
            int dataLength = data.Length;
            if (dataLength % 4 != 0)
            {
                throw new NotSupportedException("Unable to Z85 encode byte arrays that is not based on 4 byte blocks");
            }
            // Five output characters for every four input bytes, so 16 bytes give 20 characters.
            char[] encoded = new char[dataLength * 5 / 4];
            int outIdx = 0;
            int dataIdx = 0;
            uint source = 0;
            while (dataIdx < dataLength)
            {
                // Packs each group of four bytes into a uint, with the first byte as the most
                // significant.
                source = 256 * source + data[dataIdx++];
                if (dataIdx % 4 == 0)
                {
                    // Divisors run 85^4, 85^3, 85^2, 85 and 1, giving five base-85 digits, most
                    // significant first; bytes 0, 0, 0, 1 give table indices 0, 0, 0, 0, 1.
                    for (uint divisor = 85 * 85 * 85 * 85; divisor > 0; divisor /= 85)
                    {
                        encoded[outIdx++] = encoder[(int)((source / divisor) % 85)];
                    }
                    source = 0;
                }
            }
            return new string(encoded);
        }
    }
}
