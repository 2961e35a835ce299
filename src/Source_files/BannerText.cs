/*
 * Fetches a small text file from the server on a pool thread. If a title or text can be chosen for
 * the current language, it hands them to the form through Common.Ui. Fetch reads at most 16 KiB
 * and decodes it as UTF-8. Choose parses the content into a fallback pair and per-language pairs,
 * then fills title and text separately from an ordered list of candidates. Any exception is
 * swallowed.
 */
using System;
using System.Net;
using System.Text;
using System.Threading;

namespace Selrifen.Patcher.Source_files
{
    // Texte de la bannière de bienvenue, lu sur le serveur :
    //   ligne 1 titre, ligne 2 texte   -> texte par défaut (langue fr, et repli final)
    //   lignes optionnelles en=Title|Text, de=..., es=..., pl=..., ro=..., it=..., pt=..., tr=...
    // Titre et texte sont choisis séparément : une surcharge incomplète est complétée par le repli.
    static class BannerText
    {
        private const int MaxBytes = 16 * 1024;
        private const int MaxTitle = 60;
        private const int MaxText = 160;
        private const string DefaultLang = "fr";

        // Lancé en fond; en cas d'échec la bannière reste inchangée.
        public static void FetchAsync()
        {
            ThreadPool.QueueUserWorkItem(delegate {
                try
                {
                    string content = Fetch();
                    if (content == null) return;
                    string title, text;
                    if (!Choose(content, LanguageManager.GetCurrentLanguage(), out title, out text)) return;
                    Common.Ui(delegate { Globals.pForm.SetBanner(title, text); });
                }
                catch { }
            });
        }

        private static string Fetch()
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Globals.ServerURL + Globals.BannerName);
            request.Timeout = 4000;
            request.ReadWriteTimeout = 4000;
            request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            request.UserAgent = "Ixnodex-PATCHER";
            byte[] buffer = new byte[MaxBytes];
            int total = 0;
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (System.IO.Stream stream = response.GetResponseStream())
            {
                int n;
                while (total < MaxBytes && (n = stream.Read(buffer, total, MaxBytes - total)) > 0) total += n;
            }
            return new UTF8Encoding(false).GetString(buffer, 0, total);
        }

        // Titre et texte sont choisis indépendamment : un titre seul ne masque pas
        // le texte par défaut.
        public static bool Choose(string content, string lang, out string title, out string text)
        {
            title = text = string.Empty;
            // GetString keeps a leading BOM as U+FEFF, which is stripped here.
            content = (content ?? string.Empty).TrimStart('\uFEFF');
            // A body that starts with '<' after any whitespace, such as an HTML error page, yields
            // false.
            if (content.TrimStart().StartsWith("<")) return false; // jamais de HTML affiché comme texte
            string[] lines = content.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            // Split always returns at least one element, so lines[0] exists even for empty
            // content.
            string[] fallback = { Clean(lines[0], MaxTitle), lines.Length > 1 ? Clean(lines[1], MaxText) : string.Empty };
            var overrides = new System.Collections.Generic.Dictionary<string, string[]>();
            for (int i = 2; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                string key = Normalize(line.Substring(0, eq));
                // Keys are normalized, so "en-US=" counts as "en", and only the first line for
                // each language is kept.
                if (key == null || overrides.ContainsKey(key)) continue;
                string value = line.Substring(eq + 1);
                int bar = value.IndexOf('|');
                // Example: "de=Hallo|Willkommen" gives ["Hallo", "Willkommen"]; without '|' the
                // whole value is the title and the text is empty.
                overrides[key] = new string[] { Clean(bar < 0 ? value : value.Substring(0, bar), MaxTitle), bar < 0 ? string.Empty : Clean(value.Substring(bar + 1), MaxText) };
            }
            lang = Normalize(lang) ?? "en";
            var candidates = new System.Collections.Generic.List<string[]>();
            string[] selected;
            if (overrides.TryGetValue(lang, out selected)) candidates.Add(selected);
            // For fr the fallback comes before the en override.
            if (lang == DefaultLang) candidates.Add(fallback);
            if (overrides.TryGetValue("en", out selected)) candidates.Add(selected);
            candidates.Add(fallback);
            foreach (string[] candidate in candidates)
            {
                // Example: with lang de and a line "de=Hallo|", the title is "Hallo", and the text
                // comes from the en override if it has one, otherwise from line two.
                if (title.Length == 0) title = candidate[0];
                if (text.Length == 0) text = candidate[1];
            }
            return title.Length > 0 || text.Length > 0;
        }

        // Accepte fr, fr-FR et fr_FR; tout autre code est rejeté.
        private static string Normalize(string code)
        {
            if (code == null) return null;
            code = code.Trim().ToLowerInvariant();
            int cut = code.IndexOfAny(new char[] { '-', '_' });
            if (cut >= 0) code = code.Substring(0, cut);
            // Two or three letters must remain after the cut, so "fr_FR" gives "fr" while
            // "english" or "f" gives null.
            if (code.Length < 2 || code.Length > 3) return null;
            foreach (char c in code) if (c < 'a' || c > 'z') return null;
            return code;
        }

        private static string Clean(string line, int max)
        {
            StringBuilder sb = new StringBuilder();
            // Control characters, tabs included, are removed before trimming; TrimEnd after the
            // cut drops spaces left at the new end.
            foreach (char c in line) if (!char.IsControl(c)) sb.Append(c);
            string s = sb.ToString().Trim();
            return s.Length > max ? s.Substring(0, max).TrimEnd() : s;
        }
    }
}
