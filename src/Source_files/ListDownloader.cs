/*
 * Fetches the patch list into memory, capped at 16 MB, and validates all of it before any entry
 * reaches Globals.Files. Lines must be CRLF-terminated printable ASCII, each holding a name, an
 * eight-digit lowercase hex CRC and a size. Names may have no empty, "." or ".." segments and must
 * rise in strict ordinal order. The list must include the game binary and at least one pack/
 * entry. ListComplete is set only at the very end, so any failure or cancellation leaves it false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Selrifen.Patcher.Source_files
{
    class ListDownloader
    {
        /// <summary>
        /// 16 MB cap on the raw list body.
        /// </summary>
        const int MaxListBytes = 16 * 1024 * 1024;

        /// <summary>
        /// A line looks like "name 1a2b3c4d 4096". The size has no leading zero except "0" itself,
        /// and \z forbids any trailing character.
        /// </summary>
        static readonly Regex LineRegex = new Regex(
            @"^([A-Za-z0-9._/-]+) ([0-9a-f]{8}) (0|[1-9][0-9]*)\z",
            RegexOptions.CultureInvariant);

        public ListDownloader() { }

        public static void Download()
        {
            // Clearing the list first means a failed request leaves no stale entries behind.
            Globals.Files.Clear();
            Globals.ListComplete = false;

            byte[] body;
            try
            {
                using (var response = Updater.Get(Globals.ServerURL + Globals.PatchlistName, 15000))
                using (var stream = response.GetResponseStream())
                using (var buffer = new MemoryStream())
                {
                    var temp = new byte[64 * 1024];
                    int length;
                    while ((length = stream.Read(temp, 0, temp.Length)) > 0)
                    {
                        Updater.ThrowIfCancelled();
                        buffer.Write(temp, 0, length);
                        // The check runs after each write, so the body can exceed the cap by at
                        // most one 64 KB read before it is rejected.
                        if (buffer.Length > MaxListBytes)
                            throw new InvalidDataException("patchlist trop grande");
                    }
                    body = buffer.ToArray();

                    // egalite avec Content-Length, sinon serveur coupable
                    if (response.ContentLength >= 0 && response.ContentLength != body.Length)
                        throw new InvalidDataException("patchlist incomplete (Content-Length)");
                }
            }
            finally { Updater.EndRequest(); }

            // parse et ecritures en deux temps : une derniere ligne
            // malformee ne corrompt pas l'etat du verificateur
            foreach (string line in Validate(body))
            {
                Updater.ThrowIfCancelled();
                // Entries are added only after the whole body has validated, so a bad line
                // anywhere adds nothing.
                ListProcessor.AddFile(line);
            }
            Globals.ListComplete = true;
        }

        public static List<string> Validate(byte[] body)
        {
            // The smallest body worth examining is a lone CRLF; even that later fails, since its
            // single empty line does not match the regex.
            if (body == null || body.Length < 2)
                throw new InvalidDataException("patchlist vide");
            // exige le CRLF final : une liste coupee en route est rejetee
            if (body[body.Length - 2] != '\r' || body[body.Length - 1] != '\n')
                throw new InvalidDataException("patchlist coupee (pas de CRLF final)");

            // Every CR must be followed by LF and every LF preceded by CR; any other byte outside
            // 0x20..0x7E rejects the whole list.
            for (int i = 0; i < body.Length; i++)
            {
                byte c = body[i];
                if (c == '\r')
                {
                    if (i + 1 >= body.Length || body[i + 1] != '\n')
                        throw new InvalidDataException("CR isole");
                }
                else if (c == '\n')
                {
                    // The i == 0 test stops a leading LF from reading before the start of the
                    // array.
                    if (i == 0 || body[i - 1] != '\r')
                        throw new InvalidDataException("LF isole");
                }
                else if (c < 0x20 || c > 0x7E)
                    throw new InvalidDataException("octet non ASCII imprimable");
            }

            // Dropping the final CRLF before splitting avoids a trailing empty line. For example,
            // "a\r\nb\r\n" becomes "a\r\nb" and splits into "a" and "b".
            string text = Encoding.ASCII.GetString(body, 0, body.Length - 2);
            var lines = text.Split(new[] { "\r\n" }, StringSplitOptions.None);
            var valid = new List<string>(lines.Length);

            string previous = null;
            bool hasBinaire = false, hasPack = false;
            foreach (string line in lines)
            {
                var match = LineRegex.Match(line);
                if (!match.Success)
                    throw new InvalidDataException("ligne invalide");
                string name = match.Groups[1].Value;

                long size;
                // The regex accepts any number of digits, so a size beyond long.MaxValue is caught
                // here.
                if (!long.TryParse(match.Groups[3].Value, out size))
                    throw new InvalidDataException("taille invalide");

                // For example, "pack//x", "./x" and "../x" are rejected.
                foreach (string part in name.Split('/'))
                    if (part.Length == 0 || part == "." || part == "..")
                        throw new InvalidDataException("chemin invalide");

                // trie + unique du serveur ; "Ixnodex.exe0" tombe entre "Ixnodex.exe" et
                // "pack/..." car '.' < '/' < '0' < 'p' a l'octet pres
                if (previous != null && string.CompareOrdinal(previous, name) >= 0)
                    throw new InvalidDataException("noms non tries ou en double");
                // Keeping the previous name lets one linear pass check both sort order and
                // uniqueness.
                previous = name;

                // The game binary must appear in the list, or the whole list is rejected below.
                if (name == Globals.BinaryName) hasBinaire = true;
                if (name.StartsWith("pack/", StringComparison.Ordinal)) hasPack = true;

                valid.Add(line);
            }

            // sans le binaire ou sans aucun chunk : serveur casse ou detourne
            if (!hasBinaire || !hasPack)
                throw new InvalidDataException("patchlist sans Ixnodex.exe ou sans pack");

            // The returned lines are unchanged originals; ListProcessor splits them again on
            // spaces.
            return valid;
        }
    }
}
