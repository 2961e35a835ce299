/*
 * Stores a per-file record of size, ticks and CRC in a small ASCII cache file. The format is a
 * header line, then one tab-separated line per entry sorted by ordinal name, then a closing line
 * holding "END " and the CRC of every byte before it. Parse rejects the whole file on any bad
 * byte, line, number, name or duplicate. Load turns that, a missing or oversized file, or any
 * exception into an empty dictionary. Save writes a temporary file and then swaps it over the old
 * cache.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Selrifen.Patcher.Source_files
{
    static class VerifCache
    {
        public const string FileName = "ixnodex_verif.cache";
        public const string TempName = "ixnodex_verif.cache.tmp";
        private const string Header = "LVCACHE 1";
        private const string EndPrefix = "END ";
        private const int MaxBytes = 32 * 1024 * 1024;
        /// <summary>
        /// The \z anchor stops a trailing newline from matching; only ASCII letters, digits, dot,
        /// underscore, slash and hyphen are allowed.
        /// </summary>
        private static readonly Regex NameRegex = new Regex(@"^[A-Za-z0-9._/-]+\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// Exactly eight lowercase hex digits, the form that Hex produces.
        /// </summary>
        private static readonly Regex CrcRegex = new Regex(@"^[0-9a-f]{8}\z", RegexOptions.CultureInvariant);

        public struct Entry { public long Size; public long Ticks; public string Crc; }
        public static bool IsReserved(string name) { return string.Equals(name, FileName, StringComparison.OrdinalIgnoreCase) || string.Equals(name, TempName, StringComparison.OrdinalIgnoreCase); }

        public static Dictionary<string, Entry> Load()
        {
            var result = new Dictionary<string, Entry>(StringComparer.Ordinal);
            try
            {
                FileInfo fi = new FileInfo(FileName);
                if (!fi.Exists || fi.Length > MaxBytes) return result;
                byte[] bytes = File.ReadAllBytes(FileName);
                var parsed = Parse(bytes);
                if (parsed != null) result = parsed;
            }
            catch (Exception)
            {
                result.Clear(); // cache ignoré, jamais fatal
            }
            return result;
        }

        private static Dictionary<string, Entry> Parse(byte[] body)
        {
            for (int i = 0; i < body.Length; i++)
            {
                byte b = body[i];
                // Only tab, LF and printable ASCII pass, so a file with CR line endings is
                // rejected.
                if (b != '\n' && b != '\t' && (b < 32 || b > 126)) return null;
            }
            if (body.Length == 0 || body[body.Length - 1] != '\n') return null;
            int end = body.Length - 1;
            // Finds the start of the last line. Example: "LVCACHE 1\n" (10 bytes) plus "END
            // xxxxxxxx\n" gives end 22 and the previous LF at 9, so payloadLength is 10 and
            // endLine is the 12 characters after it.
            int payloadLength = Array.LastIndexOf(body, (byte)'\n', end - 1) + 1;
            string endLine = Encoding.ASCII.GetString(body, payloadLength, end - payloadLength);
            if (!endLine.StartsWith(EndPrefix, StringComparison.Ordinal)) return null;
            string expected = endLine.Substring(EndPrefix.Length);
            // The CRC covers the header and entry lines including their LFs, but not the END line.
            if (!CrcRegex.IsMatch(expected) || expected != Hex(Force.Crc32.Crc32Algorithm.Compute(Slice(body, payloadLength)))) return null;

            string payload = Encoding.ASCII.GetString(body, 0, payloadLength);
            string[] lines = payload.Split('\n');
            // Because the payload ends in LF, Split leaves an empty last element; an empty cache
            // splits into the header and that empty string.
            if (lines.Length < 2 || lines[0] != Header || lines[lines.Length - 1].Length != 0) return null;

            var result = new Dictionary<string, Entry>(StringComparer.Ordinal);
            for (int i = 1; i < lines.Length - 1; i++)
            {
                string[] f = lines[i].Split('\t');
                if (f.Length != 4 || !NameRegex.IsMatch(f[0]) || !CrcRegex.IsMatch(f[3])) return null;
                Entry e;
                // NumberStyles.None allows digits only, so a sign, space or separator makes the
                // file invalid.
                if (!long.TryParse(f[1], NumberStyles.None, CultureInfo.InvariantCulture, out e.Size)
                    || !long.TryParse(f[2], NumberStyles.None, CultureInfo.InvariantCulture, out e.Ticks)) return null;
                e.Crc = f[3];
                if (result.ContainsKey(f[0])) return null;
                result.Add(f[0], e);
            }
            return result;
        }

        public static void Save(Dictionary<string, Entry> entries)
        {
            try
            {
                List<string> names = new List<string>(entries.Keys);
                names.Sort(StringComparer.Ordinal);
                StringBuilder sb = new StringBuilder(64 + names.Count * 64);
                sb.Append(Header).Append('\n');
                foreach (string name in names)
                {
                    Entry e = entries[name];
                    // Ne persiste que les entrées complètes et valides.
                    if (!NameRegex.IsMatch(name) || e.Crc == null || !CrcRegex.IsMatch(e.Crc)) continue;
                    sb.Append(name).Append('\t').Append(e.Size.ToString(CultureInfo.InvariantCulture)).Append('\t').Append(e.Ticks.ToString(CultureInfo.InvariantCulture)).Append('\t').Append(e.Crc).Append('\n');
                }
                byte[] payload = Encoding.ASCII.GetBytes(sb.ToString());
                byte[] suffix = Encoding.ASCII.GetBytes(EndPrefix + Hex(Force.Crc32.Crc32Algorithm.Compute(payload)) + "\n");
                // FileMode.Create truncates any temporary file left by an earlier failed save.
                using (FileStream fs = new FileStream(TempName, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    fs.Write(payload, 0, payload.Length);
                    fs.Write(suffix, 0, suffix.Length);
                }
                Replace(TempName, FileName);
            }
            catch (Exception) { try { if (File.Exists(TempName)) File.Delete(TempName); } catch { } }
        }

        private static void Replace(string temp, string dest)
        {
            // File.Move throws when the destination exists, so the first save moves the file and
            // later saves replace it.
            if (!File.Exists(dest)) { File.Move(temp, dest); return; }
            try { File.Replace(temp, dest, null); }
            catch (Exception)
            {
                // Clears attributes such as read-only so the delete can succeed.
                File.SetAttributes(dest, FileAttributes.Normal);
                File.Delete(dest);
                File.Move(temp, dest);
            }
        }

        private static byte[] Slice(byte[] body, int length)
        {
            byte[] result = new byte[length];
            Buffer.BlockCopy(body, 0, result, 0, length);
            return result;
        }

        /// <summary>
        /// For example 0x1A2B becomes "00001a2b".
        /// </summary>
        public static string Hex(uint value) { return value.ToString("x8", CultureInfo.InvariantCulture); }
    }
}
