using System.Collections;
using System.Collections.Generic;

namespace Jaltavia.EditVoicepack.DataModel.Gvp
{
    /// <summary>
    /// Represents one variation of phrases in a GVP file.
    /// A variation holds one <see cref="GvpSoundAndPhrase"/> per voice.
    /// </summary>
    internal class GvpVariation : IEnumerable<GvpSoundAndPhrase>
    {
        /// <summary>
        /// One entry per voice; the array passed in is kept as given, so its order defines the
        /// voice indices.
        /// </summary>
        private GvpSoundAndPhrase[] soundAndPhraseList;

        /// <summary>
        /// Initializes a new instance of the <see cref="GvpVariation"/> class.
        /// </summary>
        /// <param name="soundAndPhraseList"> An array with one <see cref="GvpSoundAndPhrase"/> per voice.</param>
        public GvpVariation(GvpSoundAndPhrase[] soundAndPhraseList)
        {
            // The array is stored, not copied, so changes the caller makes to it show up here.
            this.soundAndPhraseList = soundAndPhraseList;
        }

        /// <summary>
        /// Gets the <see cref="GvpSoundAndPhrase"/> at voiceIdx.
        /// </summary>
        /// <param name="voiceIdx">The index for this voice.</param>
        /// <value>The <see cref="GvpSoundAndPhrase"/> for this voice.</value>
        public GvpSoundAndPhrase this[int voiceIdx]
        {
            get
            {
                // An index outside 0 to Count - 1 throws IndexOutOfRangeException from the array.
                return soundAndPhraseList[voiceIdx];
            }
        }

        /// <summary>
        /// Gets the number of voices in this variation.
        /// </summary>
        /// <value>The number of voices in this variation.</value>
        public int Count
        {
            get
            {
                return soundAndPhraseList.Length;
            }
        }

        /// <summary>
        /// Gets am enumerator that enumerates the voices in this <see cref="GvpVariation"/>.
        /// </summary>
        /// <returns>An <see cref="IEnumerator{GvpSoundAndPhrase}"/>.</returns>
        public IEnumerator<GvpSoundAndPhrase> GetEnumerator()
        {
            // The cast is needed because a plain array exposes only the non-generic GetEnumerator
            // directly.
            return ((IEnumerable<GvpSoundAndPhrase>)soundAndPhraseList).GetEnumerator();
        }

        /// <summary>
        /// Gets am enumerator that enumerates the voices in this <see cref="GvpVariation"/>.
        /// </summary>
        /// <returns>An <see cref="IEnumerator{GvpSoundAndPhrase}"/>.</returns>
        System.Collections.IEnumerator IEnumerable.GetEnumerator()
        {
            return soundAndPhraseList.GetEnumerator();
        }
    }
}
