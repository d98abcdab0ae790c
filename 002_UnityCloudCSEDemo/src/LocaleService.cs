/*
 * Holds the active language code, persisted in PlayerPrefs, and resolves keyed strings from
 * serialized LocalizationData in that language. Initialize must run first: until then
 * CurrentLocale is null, and GetString returns the Japanese text.
 */
using UnityEngine;

namespace Unity.Cloud.CSEDemo
{
    public class LocaleService : MonoBehaviour
    {
        public const string JapaneseLocaleCode = "ja";
        public const string EnglishLocaleCode = "en";
        const string k_LocaleKey = "locale"; // Key to store the locale setting in PlayerPrefs
        const string k_LanguageChangeName = "LanguageChange";

        [Tooltip("The localization data containing localized strings for different locales.")]
        [SerializeField]
        LocalizationData localizationData;

        public string CurrentLocale { get; private set; }

        public void Initialize()
        {
            // With no stored preference the locale defaults to Japanese; a stored value is used as
            // it is, without checking it against the two known codes.
            var storedLocale = PlayerPrefs.GetString(k_LocaleKey, JapaneseLocaleCode);
            CurrentLocale = storedLocale;
        }
        
        public void SetLocale(string locale)
        {
            // Only the two known codes are accepted; any other code leaves both the locale and the
            // stored preference unchanged.
            if (locale == EnglishLocaleCode || locale == JapaneseLocaleCode)
            {
                // The stored preference and CurrentLocale change together, so the notice shows in
                // the new language.
                PlayerPrefs.SetString(k_LocaleKey, locale);
                CurrentLocale = locale;
                Dialog.DisplayInfo(GetString(k_LanguageChangeName));
            }
            else
            {
                Debug.LogError("Unsupported locale: " + locale);
            }
        }

        public string GetString(string key)
        {
            // Linear search in which the first entry with a matching key wins.
            var localizedString = localizationData.strings.Find(s => s.key == key);
            if (localizedString != null)
            {
                // Any locale other than English selects the Japanese text.
                return CurrentLocale == EnglishLocaleCode ? localizedString.en : localizedString.ja;
            }

            // A missing entry shows its raw key on screen rather than failing.
            return key;  // Return key if not found
        }
    }
}
