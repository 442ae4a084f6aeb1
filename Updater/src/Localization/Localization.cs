using System;

namespace Updater.Localization
{
    /// <summary>
    /// Saved in the settings as its int value.
    /// </summary>
    public enum Languages
    {
        Rus,
        Eng,
        Thai
    }

    public static class LangInfo
    {
        private static Languages _lang = Languages.Eng;

        /// <summary>
        /// Raised after Lang changes to another language.
        /// </summary>
        public static event Action LanguageChanged;

        public static Languages Lang
        {
            get { return _lang; }
            set
            {
                if (_lang == value) return;
                _lang = value;
                LanguageChanged?.Invoke();
            }
        }
    }

    /// <summary>
    /// A text in the three languages; GetLocStr follows LangInfo.Lang, English for anything else.
    /// </summary>
    public class LocString
    {
        private readonly string _rus;
        private readonly string _eng;
        private readonly string _thai;

        public LocString(string rus, string eng, string thai)
        {
            _rus = rus;
            _eng = eng;
            _thai = thai;
        }

        public string GetLocStr
        {
            get
            {
                switch (LangInfo.Lang)
                {
                    case Languages.Rus:
                        return _rus;
                    case Languages.Thai:
                        return _thai;
                    default:
                        return _eng;
                }
            }
        }
    }
}
