/*
 * Reads numEntries records, each a uint id followed by a zero-terminated string, and indexes them
 * by id and by upper-cased text. A record whose id was already seen creates no second identifier:
 * its text becomes an alias that maps to the existing one. The text map can therefore hold more
 * keys than the id map, and the id map drives Count and enumeration. Identifiers created later by
 * Add get ids counting up from 1024, skipping any id already taken. The raw texts are also kept in
 * file order.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Jaltavia.EditVoicepack.DataModel.Gvp
{
    class GvpIdentifierCollection : IEnumerable<GvpIdentifier>
    {
        /// <summary>
        /// Holds every text read from the file, aliases included, at its record position; Add and
        /// AddAlias do not update it.
        /// </summary>
        private string[] loadedIdentifierTextsInOrder;

        private Dictionary<uint, GvpIdentifier> lookupFromId;
        private Dictionary<string, GvpIdentifier> lookupFromName;
        /// <summary>
        /// Next id for Add to try; it only ever increases.
        /// </summary>
        private uint nextAvailableId = 1024;

        public GvpIdentifierCollection(BinaryReader br, uint numEntries)
        {
            lookupFromId = new Dictionary<uint, GvpIdentifier>((int) numEntries);
            lookupFromName = new Dictionary<string, GvpIdentifier>((int) numEntries);
            loadedIdentifierTextsInOrder = new String[numEntries];

            int i = 0;
            while (numEntries-- > 0)
            {
                uint id = br.ReadUInt32();
                string text = GvpHandler.ReadZeroTerminatedString(br);
                loadedIdentifierTextsInOrder[i++] = text;
    
                // Example: records (5, "hello") then (5, "hi") give one identifier with id 5 and
                // text HELLO, found by both HELLO and HI.
                if (this[id] != null)
                {
                    AddAlias(text, this[id].Text);
                    continue;
                }
                GvpIdentifier identifier = new GvpIdentifier(id, text);
                lookupFromId.Add(identifier.Id, identifier);
                // Two records with the same text but different ids make this Add throw
                // ArgumentException.
                lookupFromName.Add(identifier.Text, identifier);
            }
        }

        public GvpIdentifier this[uint id]
        {
            get
            {
                GvpIdentifier identifier = null;
                lookupFromId.TryGetValue(id, out identifier);
                return identifier;
            }
        }

        public GvpIdentifier this[string text]
        {
            get
            {
                GvpIdentifier identifier = null;
                // The key is upper-cased to match the keys stored by the constructor, Add and
                // AddAlias, so lookups ignore case; a null text throws here.
                lookupFromName.TryGetValue(text.ToUpperInvariant(), out identifier);
                return identifier;
            }
        }

        public int Count
        {
            get
            {
                // Counts distinct ids only, so aliases are not included.
                return this.lookupFromId.Count;
            }
        }

        public string[] LoadedIdentifierTextsInOrder
        {
            get { return loadedIdentifierTextsInOrder; }
        }

        public GvpIdentifier Add(string identifierText)
        {
            // Example: with 1024 and 1025 taken, the loop stops at 1026, which is assigned, and
            // the next call starts at 1027.
            while (this[nextAvailableId] != null)
            {
                nextAvailableId++;
            }
            GvpIdentifier identifier = new GvpIdentifier(nextAvailableId++, identifierText);
            // Text is already upper-cased by the constructor, so this key matches the one the
            // string indexer builds; a duplicate text throws from Add before the id is entered.
            lookupFromName.Add(identifier.Text.ToUpperInvariant(), identifier);
            lookupFromId.Add(identifier.Id, identifier);
            return identifier;
        }

        public void AddAlias(string from, string to)
        {
            // If to is not a known text, target is null and the alias maps to null.
            GvpIdentifier target = this[to];
            AddAlias(from, target);
        }
        
        public void AddAlias(string from, GvpIdentifier to)
        {
            string f = from.ToUpperInvariant();
            // A name that already exists keeps its first target, and the new alias is ignored
            // without an error.
            if (!lookupFromName.ContainsKey(f))
            {
                lookupFromName.Add(f, to);
            }
        }

        public IList<string> IdentifierTexts
        {
            get
            {
                // Includes alias texts, so this list can be longer than Count.
                List<string> list = new List<string>(lookupFromName.Count);
                foreach (string key in lookupFromName.Keys)
                {
                    list.Add(key);
                }
                return list;
            }
        }

        public IEnumerator<GvpIdentifier> GetEnumerator()
        {
            // Enumerates the id map, so each identifier appears once even if it has aliases.
            return lookupFromId.Values.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return lookupFromId.Values.GetEnumerator();
        }
    }
}
