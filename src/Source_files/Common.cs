/*
 * Carries status and progress from background work to the main form held in Globals.pForm. Ui
 * moves each action onto the UI thread with BeginInvoke, and drops it when the form is missing,
 * disposed or has no handle yet. Throttled adds a lock-guarded timestamp shared by all progress
 * reports, so unforced reports pass at most once per 100 ms. The file also formats speeds in the
 * chosen language's culture, turns hash bytes into hex and checks whether the game process is
 * running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Selrifen.Patcher.Source_files
{
    class Common
    {
        static object throttleLock = new object();
        const int ProgressIntervalMs = 100;
        /// <summary>
        /// Starting one interval in the past lets the very first progress report through at once.
        /// </summary>
        static int lastProgress = Environment.TickCount - ProgressIntervalMs;

        // Les taches de fond doivent passer par la : BeginInvoke reste muet
        // tant que la fenetre n'est pas creee.
        public static void Ui(Action action)
        {
            pForm form = Globals.pForm;
            if (form == null || form.IsDisposed || !form.IsHandleCreated) return;
            try
            {
                // BeginInvoke queues the action without waiting, so a worker thread never blocks
                // on the UI; a call already on the UI thread runs inline.
                if (form.InvokeRequired) form.BeginInvoke(action);
                else action();
            }
            catch (InvalidOperationException) { }
        }

        static void Throttled(Action action, bool force)
        {
            lock (throttleLock)
            {
                int now = Environment.TickCount;
                // Under default unchecked arithmetic the subtraction stays correct when TickCount
                // wraps to negative. A forced call always passes and restarts the window.
                if (!force && now - lastProgress < ProgressIntervalMs) return;
                lastProgress = now;
            }
            // The UI call happens outside the lock, so a slow dispatch never holds up other
            // reporting threads.
            Ui(action);
        }

        /* Connexion ------------------------------------------------- */
        public static void ShowConnecting()
          => Ui(() => Globals.pForm.ShowConnecting());

        /* Verification ---------------------------------------------- */
        public static void ReportChecking(int percent, bool force) =>
            Throttled(() => Globals.pForm.ShowChecking(percent), force);

        /* Mise a jour ----------------------------------------------- */
        public static void ReportUpdating(long percent, double bytesPerSecond)
        {
            // The value is clamped to 0..100 before the lambda captures it, so 105 becomes 100 and
            // -3 becomes 0.
            int p = (int)Math.Max(0L, Math.Min(100L, percent));
            Throttled(() => Globals.pForm.ShowUpdating(p, bytesPerSecond), false);
        }

        /* Fin / attente --------------------------------------------- */
        public static void ShowReady()
          => Ui(() => Globals.pForm.ShowReady(false));

        public static void ShowError(string message)
          => Ui(() => Globals.pForm.ShowError(message));

        // Floats: Texts.GetText passes object[] straight to string.Format.
        // Preconvert with the language's culture so the result is unambiguous.
        public static string FormatSpeed(double bytesPerSecond)
        {
            // At 1,048,576 bytes/s and above the speed shows in MB with one decimal, so 1,572,864
            // becomes 1.5 (1,5 under French culture). Below that it shows whole KB, so 51,200
            // becomes 50.
            if (bytesPerSecond >= 1024 * 1024)
                return Texts.GetText("SPEED_MB", (bytesPerSecond / 1024.0 / 1024.0)
                                                   .ToString("0.0", LanguageManager.Culture));
            return Texts.GetText("SPEED_KB", Math.Max(0.0, bytesPerSecond / 1024.0)
                                               .ToString("0", LanguageManager.Culture));
        }

        public static string ToHex(byte[] hash)
        {
            var sb = new StringBuilder(hash.Length * 2);
            // Each byte gives two lowercase hex digits, so a 4-byte CRC gives 8 characters, the
            // lowercase form that the patch list regex requires.
            foreach (byte b in hash) sb.Append(b.ToString("x2", System.Globalization.CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        public static void EnableStart() => ShowReady();

        /// <summary>
        /// Process names come without the .exe extension, so the extension is stripped first; any
        /// single match counts as running.
        /// </summary>
        public static bool IsGameRunning() =>
            Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Globals.BinaryName)).Length > 0;
    }
}
