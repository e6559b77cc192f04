/*
 * Holds one identifier, made of a numeric id and an upper-cased text, together with an ordered
 * list of variations, each built from an array of sound-and-phrase entries. Variations can only be
 * appended in index order: the one-argument AddVariation passes the current count, and the
 * two-argument form rejects any other index with a FileLoadException, so a loader must add them as
 * 0, 1, 2 in turn. Identifiers sort by their upper-cased text.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Jaltavia.EditVoicepack.DataModel.Gvp
{
    class GvpIdentifier : IEnumerable<GvpVariation>, IComparable, IComparable<GvpIdentifier>
    {
        private uint id;
        private string text;
        private List<GvpVariation> variations = new List<GvpVariation>(1);

        public GvpIdentifier (uint id, String text)
        {
            if (String.IsNullOrEmpty(text))
            {
                throw new ArgumentNullException(text);
            }
            this.id = id;
            // Invariant upper-casing makes the text a case-insensitive key, so "abc" and "ABC"
            // give the same Text.
            this.text = text.ToUpperInvariant();
        }

        public uint Id
        {
            get { return id; }
        }

        public string Text
        {
            get { return text; }
        }

        // Hint: enumerate instead
        public GvpVariation this[int variation]
        {
            get
            {
                return variations[variation];
            }
            set
            {
                variations[variation] = value;
            }
        }

        public void AddVariation(GvpSoundAndPhrase[] soundAndPhraseList)
        {
            AddVariation((uint) this.Count, soundAndPhraseList);
        }

        public void AddVariation(uint variation, GvpSoundAndPhrase[] soundAndPhraseList)
        {
            // Example: with two variations stored, only index 2 is accepted, while 1 or 3 throws
            // and nothing is added.
            if (this.Count != variation)
            {
                throw new FileLoadException("Parse error in GVP file - the variations are not stored in order");
            }
            variations.Add(new GvpVariation(soundAndPhraseList));
        }

        public int Count
        {
            get {
                return variations.Count;
            }
        }

        public IEnumerator<GvpVariation> GetEnumerator()
        {
            return variations.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return variations.GetEnumerator();
        }

        public int CompareTo(GvpIdentifier other)
        {
            if (null == other)
            {
                // A null other sorts this instance first, and so does any object that is not a
                // GvpIdentifier, because the object overload passes it here as null.
                return -1;
            } 
            // Compares the already upper-cased texts with the current culture's string comparison.
            return this.Text.CompareTo(other.Text);
        }

        public int CompareTo(object obj)
        {
            return this.CompareTo(obj as GvpIdentifier);
        }
    }
}
