/*
 * Downloads each name in Globals.OldFiles into a temporary sibling file and computes its CRC-32 as
 * it writes. The game file is replaced only after the size and hash match the patch list entry.
 * Speed is a smoothed average over half-second windows. Progress counts bytes already verified
 * plus bytes written in this run. Any failure deletes the temporary file and rethrows, which ends
 * the whole run. Each success is recorded through FileChecker.Remember, so the next check skips
 * rereading that file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Selrifen.Patcher.Source_files
{
    class FileDownloader
    {
        const int BufferSize = 64 * 1024;
        const string TempSuffix = ".lvtmp";

        public static void DownloadAll()
        {
            // One buffer is reused for every file and every read.
            var buffer = new byte[BufferSize];

            // O(1) par nom au lieu du balayage de la liste
            var expected = new Dictionary<string, Globals.File>(StringComparer.Ordinal);
            // The list validator rejects duplicate names, so each name maps to exactly one entry.
            foreach (var f in Globals.Files) expected[f.Name] = f;

            long written = 0;
            double speed = 0.0;
            long lastMeasured = 0;
            var chrono = Stopwatch.StartNew();

            foreach (var name in Globals.OldFiles)
            {
                Updater.ThrowIfCancelled();
                Updater.CurrentFile = name;
                // Patch list names use '/' separators, so only nested names need their folder
                // created first.
                if (name.Contains("/")) Directory.CreateDirectory(Path.GetDirectoryName(name));

                // Jamais directement dans le fichier du jeu : une coupure
                // laisserait un fichier a demi copie.
                var temp = name + TempSuffix;
                // The indexer throws if a name in OldFiles has no entry in Files.
                Globals.File meta = expected[name];

                long size = 0;
                string hash;
                try
                {
                    using (var crc = new Force.Crc32.Crc32Algorithm())
                    using (var response = Updater.Get(Globals.ServerURL + name, 20000))
                    using (var inStream = response.GetResponseStream())
                    using (var outStream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        int length;
                        while ((length = inStream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            Updater.ThrowIfCancelled();
                            outStream.Write(buffer, 0, length);
                            crc.TransformBlock(buffer, 0, length, null, 0);
                            size += length;
                            written += length;

                            // lisse sur ~0,5 s puis repart a zero, pour ne jamais
                            // remesurer toute l'histoire du telechargement
                            double t = chrono.Elapsed.TotalSeconds;
                            // Only after half a second has passed since the last measurement is
                            // the speed updated. Between updates the previous value keeps being
                            // reported.
                            if (t >= 0.5)
                            {
                                // t counts from the last reset, so this rate covers only the
                                // latest window. For example, 1,000,000 bytes in 0.5 s gives
                                // 2,000,000 B/s.
                                double instant = (written - lastMeasured) / t;
                                // The first measurement is taken as-is; later ones blend 60% old
                                // with 40% new. So an old 1,000,000 with a new 2,000,000 gives
                                // 1,400,000.
                                speed = speed <= 0.0 ? instant : speed * 0.6 + instant * 0.4;
                                lastMeasured = written;
                                chrono.Reset();
                                chrono.Start();
                            }
                            // Pas de BeginInvoke par tampon de 64 Ko : des dizaines d'appels
                            // par seconde saturaient la file de messages. Voir Common.ReportUpdating.
                            Common.ReportUpdating(Computer.ComputePercent(Globals.completeSize + written), speed);
                        }
                        // An empty final block completes the CRC after all data has been streamed
                        // through it.
                        crc.TransformFinalBlock(buffer, 0, 0);
                        hash = Common.ToHex(crc.Hash);
                    }
                    // The request is ended only after the response and output stream are closed,
                    // so the temporary file is complete on disk.
                    Updater.EndRequest();

                    // A wrong size or a wrong hash throws into the catch below, so the temporary
                    // file is removed and the existing game file stays untouched.
                    if (size != meta.Size || hash != meta.Hash)
                        throw new InvalidDataException("fichier recu different de la liste");

                    if (File.Exists(name))
                    {
                        // Clearing the attributes lets a read-only game file be deleted.
                        File.SetAttributes(name, FileAttributes.Normal);
                        File.Delete(name);
                    }
                    // File.Move throws if the target exists, which is why the old file is deleted
                    // first.
                    File.Move(temp, name);
                }
                catch
                {
                    Updater.EndRequest();
                    try { if (File.Exists(temp)) File.Delete(temp); }
                    catch { }
                    // Rethrowing keeps the original exception, so the caller sees the real cause
                    // of the failure.
                    throw;
                }

                // Le prochain controle trouvera ce fichier a la bonne taille/date
                // sans avoir a le relire.
                FileChecker.Remember(name, meta.Hash);
            }

            Updater.CurrentFile = string.Empty;
        }
    }
}
