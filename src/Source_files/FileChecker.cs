using System;
using System.Collections.Generic;
using System.IO;

namespace Selrifen.Patcher.Source_files
{
    class FileChecker
    {
        // Par fichier : { taille, LastWriteTimeUtc.Ticks, CRC }. Permet de
        // ne pas tout relire a chaque lancement.
        public static Dictionary<string, VerifCache.Entry> Cache =
            new Dictionary<string, VerifCache.Entry>(StringComparer.Ordinal);

        public FileChecker() { }

        public static void Check(bool full) // Run this before FileDownloader.DownloadAll()
        {
            var before = full
                ? new Dictionary<string, VerifCache.Entry>(StringComparer.Ordinal)
                : VerifCache.Load();
            var after = new Dictionary<string, VerifCache.Entry>(StringComparer.Ordinal);
            Cache = after;

            int count = Globals.Files.Count;
            var needsHash = new bool[count];
            var writeTicks = new long[count];

            long hashTotal = 0;

            // Premiere passe : taille + horodatage, sans rien lire.
            for (int i = 0; i < count; i++)
            {
                Updater.ThrowIfCancelled();
                var f = Globals.Files[i];
                Updater.CurrentFile = f.Name;
                Globals.fullSize += f.Size;

                var info = new FileInfo(f.Name);
                if (!info.Exists || info.Length != f.Size)
                {
                    Globals.OldFiles.Add(f.Name);
                    continue;
                }

                writeTicks[i] = info.LastWriteTimeUtc.Ticks;

                VerifCache.Entry known;
                if (before.TryGetValue(f.Name, out known) && known.Size == info.Length
                    && known.Ticks == writeTicks[i])
                {
                    after[f.Name] = known;
                    if (known.Crc == f.Hash)
                        Globals.completeSize += f.Size;
                    else
                        Globals.OldFiles.Add(f.Name);
                    continue;
                }

                needsHash[i] = true;
                hashTotal += f.Size;
            }

            // Seconde passe : seuls les fichiers douteux sont relus. La
            // persistance passe dans le finally, sinon une annulation en
            // plein milieu jetait tout ce qui avait deja ete calcule.
            long hashed = 0;
            bool completed = false;
            try
            {
                for (int i = 0; i < count; i++)
                {
                    if (!needsHash[i]) continue;
                    Updater.ThrowIfCancelled();
                    var f = Globals.Files[i];
                    Updater.CurrentFile = f.Name;

                    long doneBefore = hashed;
                    string crc = Hash(f.Name, n =>
                    {
                        hashed += n;
                        Common.ReportChecking(Percent(hashed, hashTotal), false);
                    });
                    hashed = doneBefore + f.Size;

                    // Toujours inscrit, y compris mauvaise CRC : le fichier
                    // sera retelecharge et Remember corrigera l'entree.
                    var info = new FileInfo(f.Name);
                    if (info.Exists && info.Length == f.Size
                        && info.LastWriteTimeUtc.Ticks == writeTicks[i])
                    {
                        var e = new VerifCache.Entry();
                        e.Size = f.Size;
                        e.Ticks = writeTicks[i];
                        e.Crc = crc;
                        after[f.Name] = e;
                    }

                    if (crc == f.Hash)
                        Globals.completeSize += f.Size;
                    else
                        Globals.OldFiles.Add(f.Name);

                    Common.ReportChecking(Percent(hashed, hashTotal), false);
                }
                completed = true;
            }
            finally
            {
                // Fichier pas encore revisite : conserver son ancienne ligne
                // plutot que de le renvoyer en verification complete au
                // prochain lancement.
                if (!completed)
                    for (int i = 0; i < count; i++)
                    {
                        VerifCache.Entry old;
                        string name = Globals.Files[i].Name;
                        if (needsHash[i] && !after.ContainsKey(name) && before.TryGetValue(name, out old))
                            after[name] = old;
                    }

                VerifCache.Save(after);
            }
            Common.ReportChecking(100, true);
            Updater.CurrentFile = string.Empty;
        }

        // Appele par le telechargement apres ecriture, avec le CRC attendu :
        // le prochain controle n'a plus besoin de relire le fichier.
        public static void Remember(string name, string crc)
        {
            try
            {
                var info = new FileInfo(name);
                if (!info.Exists) return;
                var e = new VerifCache.Entry();
                e.Size = info.Length;
                e.Ticks = info.LastWriteTimeUtc.Ticks;
                e.Crc = crc;
                Cache[name] = e;
                VerifCache.Save(Cache);
            }
            catch (Exception) { }
        }

        // % du volume reel a verifier : c'est lui qui avance position a position
        static int Percent(long done, long total)
        {
            if (total <= 0) return 100;
            return (int)Math.Max(0L, Math.Min(100L, done * 100L / total));
        }

        static string Hash(string name, Action<long> progress)
        {
            var hashBuffer = new byte[1024 * 1024];
            using (var crc = new Force.Crc32.Crc32Algorithm())
            using (var stream = new FileStream(name, FileMode.Open, FileAccess.Read,
                                               FileShare.ReadWrite, 64 * 1024))
            {
                int length;
                while ((length = stream.Read(hashBuffer, 0, hashBuffer.Length)) > 0)
                {
                    Updater.ThrowIfCancelled();
                    crc.TransformBlock(hashBuffer, 0, length, null, 0);
                    progress(length);
                }
                crc.TransformFinalBlock(hashBuffer, 0, 0);
                return Common.ToHex(crc.Hash);
            }
        }
    }
}
