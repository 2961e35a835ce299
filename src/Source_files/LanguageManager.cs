/*
 * Loads UI texts for one language from langs/<code>.json, falling back to langs/en.json, then to a
 * built-in English or French table when no file can be read. GetText looks a key up in the loaded
 * texts, then in the built-in table for the requested language, then in built-in English, and
 * finally returns the key itself. Initialize must run before any window, since it reads the saved
 * settings that SetLanguage later changes. The requested language also sets Culture, which drives
 * number formatting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Web.Script.Serialization;

namespace Selrifen.Patcher.Source_files
{
    public static class LanguageManager
    {
        /// <summary>
        /// This is a relative path, so it resolves against the current working directory.
        /// </summary>
        private static readonly string LangsFolder = "langs";
        private static Dictionary<string, string> CurrentTexts = new Dictionary<string, string>();
        /// <summary>
        /// Stays "en" until LoadLanguage runs, so the built-in fallback is English before
        /// Initialize.
        /// </summary>
        private static string LoadedLanguage = "en";
        private static Settings CurrentSettings;

        // Culture de la langue choisie (et non celle du poste) pour toute
        // la mise en forme, par exemple "0.0 Ko/s".
        public static CultureInfo Culture = CultureInfo.InvariantCulture;

        // Texts used before any file is on disk (first launch, unreadable file)
        private static readonly Dictionary<string, string> BuiltInEn = new Dictionary<string, string>
        {
            { "UNKNOWNERROR", "An unknown error occurred: {0}" },
            { "MISSINGBINARY", "The game cannot be started because {0} is missing." },
            { "CANNOTSTART", "Cannot start the game. Please check your antivirus." },
            { "NONETWORK", "Cannot connect to server. Please check your network." },

            // Statuts
            { "CONNECTING", "Connecting to server…" },
            { "STATUS_CHECKING", "Checking files…" },
            { "STATUS_UPDATING", "Updating… {0}%" },
            { "STATUS_READY", "Ready to play" },
            { "STATUS_UPTODATE", "Client up to date" },
            { "STATUS_GAMERUNNING", "Game already running" },
            { "PERCENT", "{0}%" },
            { "SPEED_MB", "{0} MB/s" },
            { "SPEED_KB", "{0} KB/s" },

            // Erreurs
            { "ERROR_LIST", "Cannot reach the update server" },
            { "ERROR_CHECK", "Error while checking the files" },
            { "ERROR_DOWNLOAD", "Download failed: {0}" },
            { "ERROR_HINT", "Click Retry" },

            // Boutons
            { "PLAY", "PLAY" },
            { "RETRY", "RETRY" },
            { "REPAIR", "Repair" },
            { "REPAIR_CONFIRM", "Check all game files?\nThis may take a few minutes." },

            // Banniere
            { "BANNER_TITLE", "Ultra-fun server" },
            { "BANNER_TEXT", "Let the adventure begin!" },

            // Configuration
            { "CONFIGNOTFOUND", "config.exe not found." },
            { "CONFIGERROR", "Failed to start config: {0}" },

            { "ERROR", "Error" }
        };

        /// <summary>
        /// Only the code "fr" selects this table; any other language code falls back to the English
        /// built-ins.
        /// </summary>
        private static readonly Dictionary<string, string> BuiltInFr = new Dictionary<string, string>
        {
            { "UNKNOWNERROR", "Une erreur inconnue s'est produite : {0}" },
            { "MISSINGBINARY", "Le jeu ne peut pas démarrer car {0} est manquant." },
            { "CANNOTSTART", "Impossible de lancer le jeu. Vérifiez votre antivirus." },
            { "NONETWORK", "Impossible de se connecter au serveur. Vérifiez votre connexion." },

            // Statuts
            { "CONNECTING", "Connexion au serveur…" },
            { "STATUS_CHECKING", "Vérification des fichiers…" },
            { "STATUS_UPDATING", "Mise à jour… {0}\u00A0%" },
            { "STATUS_READY", "Prêt à jouer" },
            { "STATUS_UPTODATE", "Client à jour" },
            { "STATUS_GAMERUNNING", "Jeu déjà lancé" },
            { "PERCENT", "{0}\u00A0%" },
            { "SPEED_MB", "{0}\u00A0Mo/s" },
            { "SPEED_KB", "{0}\u00A0Ko/s" },

            { "ERROR_LIST", "Serveur de mise à jour injoignable" },
            { "ERROR_CHECK", "Erreur pendant la vérification des fichiers" },
            { "ERROR_DOWNLOAD", "Échec du téléchargement de {0}" },
            { "ERROR_HINT", "Cliquez sur Réessayer" },

            { "PLAY", "JOUER" },
            { "RETRY", "RÉESSAYER" },
            { "REPAIR", "Réparer" },
            { "REPAIR_CONFIRM", "Vérifier tous les fichiers du jeu ?\nCela peut prendre quelques minutes." },
            { "BANNER_TITLE", "Serveur ultra-fun" },
            { "BANNER_TEXT", "Que l'aventure commence\u00A0!" },
            { "CONFIGNOTFOUND", "config.exe introuvable." },
            { "CONFIGERROR", "Impossible de lancer la configuration : {0}" },
            { "ERROR", "Erreur" }
        };

        public static void Initialize()
        {
            // CurrentSettings is null until this runs, and SetLanguage uses it without a check, so
            // this must come before any language change.
            CurrentSettings = Settings.Load();
            LoadLanguage(CurrentSettings.Language);
        }

        public static void LoadLanguage(string langCode)
        {
            // For example, "fr" gives langs\fr.json under the working directory.
            string filePath = Path.Combine(LangsFolder, langCode + ".json");

            // Retenir la langue demandee meme en cas de repli vers l'anglais.
            LoadedLanguage = langCode;
            
            if (!File.Exists(filePath))
            {
                // If en.json is used for a missing French file, LoadedLanguage still says "fr", so
                // missing keys fall back to the French built-ins.
                filePath = Path.Combine(LangsFolder, "en.json"); // Fallback to English
            }

            if (File.Exists(filePath))
            {
                try
                {
                    string jsonContent = File.ReadAllText(filePath);
                    JavaScriptSerializer serializer = new JavaScriptSerializer();
                    // GetText checks CurrentTexts for null before looking anything up.
                    CurrentTexts = serializer.Deserialize<Dictionary<string, string>>(jsonContent);
                }
                catch
                {
                    // Any read or parse error replaces all texts with a copy of the built-in table
                    // for the requested language.
                    LoadDefaultTexts();
                }
            }
            else
            {
                LoadDefaultTexts();
            }

            try
            {
                // A neutral code such as "fr" becomes a specific culture such as fr-FR, so
                // decimals use that culture's separator. An unknown code throws and falls back to
                // the invariant culture.
                Culture = CultureInfo.CreateSpecificCulture(langCode);
            }
            catch
            {
                Culture = CultureInfo.InvariantCulture;
            }
        }

        // Cle absente du fichier langue : retour au texte de reference, puis a la cle
        // elle-meme plutot qu'a du vide (un label vide est introuvable depuis l'ecran).
        public static string GetText(string key, params object[] args)
        {
            string value;
            // A null or incomplete file still yields text through the built-in tables below.
            if (CurrentTexts == null || !CurrentTexts.TryGetValue(key, out value))
            {
                var fallback = LoadedLanguage == "fr" ? BuiltInFr : BuiltInEn;
                // For example, with language "de" and a missing SPEED_KB key, the English table
                // gives "{0} KB/s". An unknown key returns itself so the label stays visible.
                if (!fallback.TryGetValue(key, out value) && !BuiltInEn.TryGetValue(key, out value))
                    return key;
            }
            // With no arguments the text is returned unformatted, so literal braces in it survive.
            if (args.Length > 0)
            {
                // A template asking for more arguments than given, such as {1} with one argument,
                // throws FormatException and the raw template is shown.
                try { return string.Format(value, args); }
                catch (FormatException) { return value; } // masque brut vaut mieux que pas de texte
            }
            return value;
        }

        public static string GetCurrentLanguage()
        {
            // This reports the saved setting, not LoadedLanguage. Before Initialize, or with no
            // saved language, it is "en".
            return CurrentSettings != null && CurrentSettings.Language != null ? CurrentSettings.Language : "en";
        }

        public static void SetLanguage(string langCode)
        {
            // The choice is saved before loading, so it persists even when the language file is
            // missing and the built-ins are used.
            CurrentSettings.Language = langCode;
            CurrentSettings.Save();
            LoadLanguage(langCode);
        }

        private static void LoadDefaultTexts()
        {
            // A copy is made so the built-in table is never itself held as CurrentTexts.
            CurrentTexts = new Dictionary<string, string>(LoadedLanguage == "fr" ? BuiltInFr : BuiltInEn);
        }
    }
}
