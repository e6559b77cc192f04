using System;
using System.IO;

namespace Jaltavia.EditVoicepack.DataModel.Gvp
{
    /// <summary>
    /// The voices of a voice pack by name. A voice's number is its position in this list, which is
    /// also its index in a <see cref="GvpVariation"/>: a voice pack lists its voices in this order.
    /// The data file and <see cref="GvpHandler.Voices"/> use the names.
    /// </summary>
    internal static class GvpVoiceNameCollection
    {
        private static readonly string[] voiceNames =
        {
            "Male 1", "Male 2", "Male 3", "Male 4", "Female 1", "Female 2", "Female 3", "Female 4"
        };

        /// <summary>
        /// Names are matched without regard to case; an unknown name throws.
        /// </summary>
        public static int VoiceNumberFromName(string name)
        {
            for (int i = 0; i < voiceNames.Length; i++)
            {
                if (string.Equals(voiceNames[i], name, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }

            throw new FileLoadException("Unknown voice: " + name);
        }

        public static string VoiceNameFromNumber(int voiceNumber)
        {
            return voiceNames[voiceNumber];
        }
    }
}
