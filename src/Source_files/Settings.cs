/*
 * Keeps the chosen interface language in settings.json, resolved against the current directory.
 * Load deserializes the file with JavaScriptSerializer. When the file is missing or cannot be read
 * or parsed, CreateDefault picks the language from the OS UI culture and saves it at once, so the
 * next Load finds a file. Save swallows every error, so a failed write leaves the old file in
 * place, or no file.
 */
using System;
using System.IO;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Selrifen.Patcher.Source_files
{
    public class Settings
    {
        private static readonly string SettingsFile = "settings.json";
        private static readonly string[] SupportedLanguages = { "fr", "en", "de", "pl", "tr", "ro", "es", "pt", "it" };

        public Settings()
        {
            // Deserialization builds the object through this constructor, so JSON without a
            // Language member keeps "en".
            Language = "en";
        }

        public string Language { get; set; }

        public static Settings Load()
        {
            if (File.Exists(SettingsFile))
            {
                try
                {
                    string json = File.ReadAllText(SettingsFile);
                    JavaScriptSerializer serializer = new JavaScriptSerializer();
                    return serializer.Deserialize<Settings>(json);
                }
                catch
                {
                    return CreateDefault();
                }
            }
            else
            {
                return CreateDefault();
            }
        }

        public void Save()
        {
            try
            {
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                string json = serializer.Serialize(this);
                File.WriteAllText(SettingsFile, json);
            }
            catch
            {
                // Ignore save errors
            }
        }

        private static Settings CreateDefault()
        {
            Settings settings = new Settings();
            settings.Language = DetectSystemLanguage();
            settings.Save();
            return settings;
        }

        private static string DetectSystemLanguage()
        {
            // For example a de-DE culture yields "de", while a culture outside the list, such as
            // ja, falls through to "en".
            string cultureName = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLower();
            
            foreach (string lang in SupportedLanguages)
            {
                if (cultureName == lang)
                {
                    return lang;
                }
            }
            
            return "en"; // Default to English
        }

        public static string[] GetSupportedLanguages()
        {
            // Hands out the static array itself, not a copy.
            return SupportedLanguages;
        }
    }
}
