using System;
using System.Collections.Generic;
using System.Globalization;

namespace Jaltavia.EditVoicepack.DataModel
{
    /// <summary>
    /// One text per supported language. A language is supported when its code names a culture the
    /// system knows.
    /// </summary>
    internal class TranslatableTextCollection
    {
        private readonly Dictionary<string, TranslatableText> texts = new Dictionary<string, TranslatableText>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The texts that have content, in the order their languages were first set.
        /// </summary>
        public IEnumerable<TranslatableText> NonEmpty
        {
            get
            {
                foreach (TranslatableText text in this.texts.Values)
                {
                    if (!string.IsNullOrEmpty(text.Text))
                    {
                        yield return text;
                    }
                }
            }
        }

        /// <summary>
        /// Sets the text of a supported language; the text of an unsupported one is dropped.
        /// </summary>
        public bool SetIfAvailable(string languageCode, string text)
        {
            if (!IsSupported(languageCode))
            {
                return false;
            }

            TranslatableText existing;
            if (this.texts.TryGetValue(languageCode, out existing))
            {
                existing.Text = text;
            }
            else
            {
                this.texts.Add(languageCode, new TranslatableText(languageCode, text));
            }

            return true;
        }

        private static bool IsSupported(string languageCode)
        {
            if (string.IsNullOrEmpty(languageCode))
            {
                return false;
            }

            try
            {
                return CultureInfo.GetCultureInfo(languageCode).Name.Length > 0;
            }
            catch (CultureNotFoundException)
            {
                return false;
            }
        }
    }
}
