namespace Jaltavia.EditVoicepack.DataModel
{
    /// <summary>
    /// A text in the language of a culture name such as "de" or "fr-CA".
    /// </summary>
    internal class TranslatableText
    {
        public TranslatableText(string languageCode, string text)
        {
            this.LanguageCode = languageCode;
            this.Text = text;
        }

        public string LanguageCode { get; private set; }

        public string Text { get; set; }
    }
}
