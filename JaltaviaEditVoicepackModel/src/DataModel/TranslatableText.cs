using System.ComponentModel;

namespace Jaltavia.EditVoicepack.DataModel
{
    /// <summary>
    /// A modification's phrase in one other language.
    /// </summary>
    public class TranslatableText : INotifyPropertyChanged
    {
        private string text;

        internal TranslatableText(string language)
        {
            Language = language;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The language code, e.g. "de".
        /// </summary>
        internal string Language { get; }

        public string Text
        {
            get { return text; }
            set { PropertyChange.Set(this, PropertyChanged, ref text, value); }
        }
    }
}
