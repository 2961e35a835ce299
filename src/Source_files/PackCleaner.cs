using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace Selrifen.Patcher.Source_files
{
    static class PackCleaner
    {
        // Nom d'une piece : <nom>.<crc 8 hex, a la casse du serveur>.
        static readonly Regex ChunkRegex = new Regex(
            @"^([A-Za-z0-9_-]+)\.[0-9a-f]{8}\z",
            RegexOptions.CultureInvariant);

        // Ne supprime que des pieces prouvees mortes, et seulement si tout le
        // catalogue a ete lu (ListComplete). Rien n'est jamais efface
        // a l'aveugle :
        //   - seulement dans le repertoire du jeu
        //   - pack/ a toutes ses pieces courantes au bon volume
        //   - le catalogue possede une piece de ce nom, donc l'ancienne
        //     piece a ete remplacee (changement de crc)
        //   - ni fichier reserve ni point de reanalyse
        // Les pieces d'un nom absent du catalogue sont gardees.
        public static int Clean()
        {
            // Catalogue incomplet : on ne touche a rien.
            if (!Globals.ListComplete) return 0;

            // Garde-fou : le repertoire de travail doit etre celui du jeu.
            // Normaliser et comparer en OrdinalIgnoreCase, sinon la moindre
            // divergence de chemin (majuscule de lecteur, '/', '..') fait
            // passer un nettoyage sur le mauvais pack/.
            string cwd = TrimSeparator(Path.GetFullPath(Environment.CurrentDirectory));
            string gameDir = TrimSeparator(Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory));
            if (!string.Equals(cwd, gameDir, StringComparison.OrdinalIgnoreCase)) return 0;
            if (!File.Exists(Path.Combine(cwd, Globals.BinaryName))) return 0;

            string pack = Path.Combine(cwd, "pack");
            if (!Directory.Exists(pack)) return 0;
            if ((File.GetAttributes(pack) & FileAttributes.ReparsePoint) != 0) return 0;

            // Nouveau catalogue par pack, depuis ce que le serveur vient de lister
            var current = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int currentCount = 0;
            foreach (Globals.File f in Globals.Files)
            {
                if (!f.Name.StartsWith("pack/", StringComparison.Ordinal)) continue;
                string rest = f.Name.Substring("pack/".Length);
                if (rest.Length == 0 || rest.IndexOf('/') >= 0) continue;
                currentCount++;
                current.Add(rest);
                Match listed = ChunkRegex.Match(rest);
                if (listed.Success) names.Add(listed.Groups[1].Value);

                // Sans toutes les pieces du nouveau catalogue le pack ne se
                // recompose pas : on ne supprime rien
                var part = new FileInfo(Path.Combine(pack, rest));
                if (!part.Exists || part.Length != f.Size) return 0;
            }

            var dead = new List<string>();
            foreach (string path in Directory.GetFiles(pack, "*", SearchOption.TopDirectoryOnly))
            {
                string dir = Path.GetDirectoryName(path);
                if (dir == null || !string.Equals(TrimSeparator(dir), TrimSeparator(pack),
                                                  StringComparison.OrdinalIgnoreCase))
                    continue;

                string name = Path.GetFileName(path);
                if (VerifCache.IsReserved(name)) continue; // jamais un .lvtmp, pour personne

                Match m = ChunkRegex.Match(name);
                if (!m.Success) continue; // ne vient pas du catalogue
                if (!names.Contains(m.Groups[1].Value)) continue; // pack absent du catalogue
                if (current.Contains(name)) continue; // encore l'emplacement du crc courant
                if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) continue;

                dead.Add(path);
            }

            // Plus de pieces mortes que de pieces courantes : on ne devine pas.
            if (dead.Count > currentCount) return 0;

            int removed = 0;
            foreach (string path in dead)
            {
                try
                {
                    File.SetAttributes(path, FileAttributes.Normal);
                    File.Delete(path);
                    removed++;
                }
                catch (Exception) { }
            }

            return removed;
        }

        // Racine d'UNC ou de lecteur comprise : TrimEnd brut sur "C:\" le
        // rendrait "C:" et tous les chemins absolus du module deviendraient relatifs.
        static string TrimSeparator(string path)
        {
            string root = Path.GetPathRoot(path);
            string trimmed = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return trimmed.Length < (root ?? string.Empty).Length ? root : trimmed;
        }
    }
}
