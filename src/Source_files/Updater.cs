/*
 * Runs one update pass on a background thread: file list, file check, downloads, then optional
 * pack cleanup and the ready state. Cancellation is cooperative: ThrowIfCancelled polls the
 * volatile cancelled flag, and Cancel also aborts whichever request Get last registered under
 * requestLock. The flag is never reset, so after Cancel every Restart or Repair returns false.
 * Restart waits briefly for the old thread, then clears the thread field so Start will create a
 * new one.
 */
using System;
using System.Net;
using System.Threading;

namespace Selrifen.Patcher.Source_files
{
    // Annulation coopérative du patcher : le thread de mise à jour consulte IsCancelled
    // et la requête réseau en cours est interrompue par HttpWebRequest.Abort.
    static class Updater
    {
        public static volatile string CurrentFile = string.Empty;
        private static readonly object requestLock = new object();

        private static volatile bool cancelled = false;
        private static HttpWebRequest current;
        private static Thread thread;
        private static volatile bool fullCheck = false;

        public static void Start()
        {
            // A non-null field blocks a new start even after the thread has ended, so Restart
            // clears it first.
            if (thread != null) return;
            thread = new Thread(Run);
            thread.IsBackground = true;
            thread.Name = "Mise a jour";
            thread.Start();
        }

        public static void Cancel()
        {
            cancelled = true;
            // The flag is set before Abort, so the thread catching the resulting WebException
            // already sees cancelled and exits without an error message.
            lock (requestLock) if (current != null) try { current.Abort(); } catch { }
        }

        public static bool Restart() { return Restart(false); }
        public static bool Repair() { return Restart(true); }

        private static bool Restart(bool full)
        {
            Thread old = thread;
            if (old != null && old.IsAlive) old.Join(200);
            // Ne jamais lancer une seconde vérification tant que l'ancien thread tourne encore.
            if (cancelled || (old != null && old.IsAlive)) return false;
            // The new thread reads this when Run reaches FileChecker.Check.
            fullCheck = full;
            thread = null;
            Start();
            return true;
        }

        public static void WaitForExit(int milliseconds)
        {
            Thread old = thread;
            if (old != null && old.IsAlive) old.Join(milliseconds);
        }
        public static bool IsCancelled { get { return cancelled; } }
        public static void ThrowIfCancelled() { if (cancelled) throw new OperationCanceledException(); }

        public static HttpWebResponse Get(string url, int timeout)
        {
            ThrowIfCancelled();
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Timeout = timeout;
            request.ReadWriteTimeout = 30000;
            request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            request.UserAgent = "Ixnodex-PATCHER";
            lock (requestLock) current = request;
            // Checked again after registering: a Cancel that lands between the first check and the
            // assignment had no request to abort.
            ThrowIfCancelled();
            return (HttpWebResponse)request.GetResponse();
        }

        public static void EndRequest() { lock (requestLock) current = null; }

        private static void Run()
        {
            // Names the stage reached; for example a failure inside FileDownloader.DownloadAll
            // shows ERROR_DOWNLOAD with CurrentFile as its argument.
            string failure = "ERROR_LIST";
            try
            {
                Globals.OldFiles.Clear();
                Globals.ListComplete = false;
                Globals.fullSize = 0;
                Globals.completeSize = 0;
                CurrentFile = string.Empty;
                Common.ShowConnecting();

                ListDownloader.Download();

                failure = "ERROR_CHECK";
                Common.ReportChecking(0, true);
                FileChecker.Check(fullCheck);

                failure = "ERROR_DOWNLOAD";
                FileDownloader.DownloadAll();

                ThrowIfCancelled();
                // Nettoyage facultatif après réussite complète.
                try { PackCleaner.Clean(); } catch (Exception) { }
                Common.ShowReady();
            }
            catch (Exception)
            {
                if (cancelled) return;
                Common.ShowError(Texts.GetText(failure, CurrentFile));
            }
            finally { EndRequest(); }
        }
    }
}
