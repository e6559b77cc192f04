/*
 * Models one sound entry: a list of phrase texts plus an offset that the GvpHandler's OpenRiffFile
 * turns into a stream. Sound data is read only on demand. GetWaveFile parses a WaveFile and keeps
 * it behind a weak reference, so the collector can reclaim it and it is parsed again later.
 * WaveFileHash computes a Murmur3 hash string once and caches it. An offset of zero means there is
 * no sound, and then both return null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace Jaltavia.EditVoicepack.DataModel.Gvp
{
    class GvpSoundAndPhrase
    {
        /// <summary>
        /// Captures the text between a '{' and the next '}', so "Say {name} now" gives "name".
        /// </summary>
        public static Regex phraseRegex = new Regex(@"\{(?'marker'[^}]+)}", RegexOptions.Compiled);

        private WeakReference waveFile;
        private string waveFileHash;
        private IList<string> phrases;
        private uint soundOffset;
        private GvpHandler gvpHandler;

        public GvpSoundAndPhrase(IList<string> phrases, uint soundOffset, GvpHandler gvpHandler)
        {
            this.phrases = phrases;
            this.soundOffset = soundOffset;
            this.gvpHandler = gvpHandler;
        }

        public string Phrase
        {
            // The first phrase is used as the main one, and an empty list throws here.
            get { return phrases[0]; }
        }

        public IList<string> Phrases
        {
            get { return phrases; }
        }

        public string PhraseFS9Compatible
        {
            // Example: "{CALLSIGN} cleared" becomes "<CALLSIGN> cleared".
            get { return Phrase.Replace('{', '<').Replace('}', '>'); }
        }

        public WaveFile GetWaveFile()
        {
            if (0 == this.soundOffset)
            {
                return null;
            }
            WaveFile waveFile = null;
            if (this.waveFile != null)
            {
                // Target is null once the collector has reclaimed the wave, and the code then
                // falls through to a reload.
                waveFile = (WaveFile)this.waveFile.Target;
            }
            if (waveFile == null)
            {
                // The stream is disposed as soon as the WaveFile constructor returns.
                using (Stream stream = gvpHandler.OpenRiffFile(this.SoundOffset))
                {
                    waveFile = new WaveFile(stream);
                }
                this.waveFile = new WeakReference(waveFile);
            }
            return waveFile;
        }

        public string WaveFileHash
        {
            get { 
                if (0 == this.soundOffset)
                {
                    return null;
                }
                // A null or empty cached value is recomputed, so the stream is read again only
                // until a non-empty hash is stored.
                if (String.IsNullOrEmpty(this.waveFileHash))
                {
                    using (Stream stream = gvpHandler.OpenRiffFile(this.SoundOffset))
                    {
                        this.waveFileHash = EditVoicepack.DomainModel.Murmur3.ComputeHashString(stream);
                    }
                }
                return this.waveFileHash;
            }
        }

        public uint SoundOffset
        {
            get { return soundOffset; }
        }

        public IEnumerable<string> PhraseMarkers
        {
            get {
                string phrase = Phrase;
                // Skips the regex when the phrase has no opening brace.
                if (phrase.IndexOf('{') < 0)
                {
                    yield break;
                } 

                foreach (Match match in phraseRegex.Matches(phrase))
                {
                    // Example: "{a} and {B}" yields "A" and then "B"; the markers are found again
                    // on each enumeration.
                    yield return match.Groups["marker"].Value.ToUpperInvariant();
                }
            }
        }

        public override string ToString()
        {
            return String.Format("{0} ({1})", this.Phrase, this.soundOffset);
        }
}
}
