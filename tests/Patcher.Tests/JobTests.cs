using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Selrifen.Patcher.Source_files;
using Xunit;

namespace Selrifen.Patcher.Tests
{
    // One test a job of shared/JOBS.md, through the window as a player uses it.
    public class JobTests : GameFolder
    {
        /// <summary>
        /// It is read from Texts at each use, so it matches whatever language is loaded.
        /// </summary>
        static string Ready { get { return Texts.GetText("STATUS_READY"); } }

        byte[] ServedBytes(string name) { return File.ReadAllBytes(Path.Combine(Served, name)); }

        // Same size and date to the nanosecond (Mono sets dates to the microsecond only): only a
        // full read sees the change.
        static void Damage(string name)
        {
            // Ticks are 100 ns since the Unix epoch, so they are multiplied by 100: 1.5 s gives
            // 15,000,000 ticks, 1,500,000,000 ns and "touch -d @1.500000000".
            long ns = (File.GetLastWriteTimeUtc(name) - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).Ticks * 100;
            byte[] bytes = File.ReadAllBytes(name);
            // Flipping every bit of the first byte changes the content but not the length.
            bytes[0] ^= 0xff;
            File.WriteAllBytes(name, bytes);
            // The external touch command puts the old write time back, so the test needs a system
            // that has touch.
            Process.Start("touch", "-d @" + ns / 1000000000 + "." + (ns % 1000000000).ToString("D9") + " " + name).WaitForExit();
        }

        [Fact]
        public void StartOpensWindowThatUpdatesTheFolderAndShowsTheBanner()
        {
            Launch();
            WaitStatus(Ready);
            Assert.True(On(() => Form.play.Enabled));
            Assert.Equal(ServedBytes("Ixnodex.exe"), File.ReadAllBytes("Ixnodex.exe"));
            Assert.Equal("hello", File.ReadAllText("pack/data.3610a686"));
            // banniere.txt is not in the patch list, so it never reaches the game folder; the
            // banner comes from its "en" line.
            Assert.False(File.Exists("banniere.txt"));
            WaitFor(() => Form.bannerTitle.Text == "Title" && Form.bannerText.Text == "Text", "banner");
        }

        [Fact]
        public void ChangedFileIsDownloadedAgain()
        {
            Launch();
            WaitStatus(Ready);
            // Appending changes the served file's size and checksum, so the second pass must fetch
            // it again.
            File.AppendAllText(Path.Combine(Served, "config.exe"), "changed");
            Launch();
            WaitStatus(Ready);
            Assert.Equal(ServedBytes("config.exe"), File.ReadAllBytes("config.exe"));
        }

        [Fact]
        public void UnreachableServerShowsErrorListAndRetryRunsANewPass()
        {
            // Nothing listens on a fresh free port, so the list request fails.
            Globals.ServerURL = "http://127.0.0.1:" + FreePort() + "/";
            Launch();
            WaitStatus(Texts.GetText("ERROR_LIST"));
            Assert.Equal(Texts.GetText("ERROR_HINT"), On(() => Form.hint.Text));
            Assert.True(On(() => Form.retry.Visible));

            // The server address is restored before RETRY, so the new pass can reach the server.
            Globals.ServerURL = "http://127.0.0.1:" + Port + "/";
            Click(Form.retry);
            WaitStatus(Ready);
        }

        [Fact]
        public void FileArrivingWrongShowsErrorDownloadWithItsName()
        {
            int port = FreePort();
            var wrong = new HttpListener();
            wrong.Prefixes.Add("http://127.0.0.1:" + port + "/");
            wrong.Start();
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext context = wrong.GetContext();
                        // Every path answers "hello", five bytes as listed, and the list gives
                        // 00000000 as the checksum of Ixnodex.exe, which the test expects those
                        // bytes not to match.
                        byte[] body = Encoding.ASCII.GetBytes(context.Request.Url.AbsolutePath == "/patchlist.php"
                            ? "Ixnodex.exe 00000000 5\r\npack/data.3610a686 3610a686 5\r\n" : "hello");
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                }
                catch (Exception) { }
            });
            Globals.ServerURL = "http://127.0.0.1:" + port + "/";
            try
            {
                Launch();
                WaitStatus(Texts.GetText("ERROR_DOWNLOAD", "Ixnodex.exe"));
                Assert.True(On(() => Form.retry.Visible));
                // The glob also catches any file whose name only begins with Ixnodex.exe.
                Assert.Empty(Directory.GetFiles(Game, "Ixnodex.exe*"));
            }
            finally { wrong.Close(); }
        }

        [Fact]
        public void RepairAsksThenRereadsEveryFile()
        {
            Launch();
            WaitStatus(Ready);
            Damage("Ixnodex.exe");
            Click(Form.repair);
            Assert.Equal(Texts.GetText("REPAIR_CONFIRM"), Answer(DialogResult.Yes));
            // Only the first byte is compared, because Damage flips only that byte.
            WaitFor(() => File.ReadAllBytes("Ixnodex.exe")[0] == ServedBytes("Ixnodex.exe")[0], "repaired");
            WaitStatus(Ready);
        }

        [Fact]
        public void CacheSkipsUnchangedFilesAndADamagedCacheIsIgnored()
        {
            Launch();
            WaitStatus(Ready);
            Damage("Ixnodex.exe");
            Launch();
            WaitStatus(Ready);
            // With size and date unchanged, the second pass trusts the cache and skips the file,
            // so the damage stays.
            Assert.NotEqual(ServedBytes("Ixnodex.exe"), File.ReadAllBytes("Ixnodex.exe"));

            byte[] cache = File.ReadAllBytes(VerifCache.FileName);
            // Flipping the low bit of the second-to-last byte spoils the cache; the third pass
            // then ignores it, rereads the file and restores it.
            cache[cache.Length - 2] ^= 1;
            File.WriteAllBytes(VerifCache.FileName, cache);
            Launch();
            WaitStatus(Ready);
            Assert.Equal(ServedBytes("Ixnodex.exe"), File.ReadAllBytes("Ixnodex.exe"));
        }

        [Fact]
        public void PassDeletesOnlyReplacedPackPieces()
        {
            // PackCleaner works only where the patcher itself lies.
            Enter(Bin);
            // data.00000000 shares its base name with the served data.3610a686 and should go,
            // while other.00000000 has no served counterpart and should stay.
            Directory.CreateDirectory("pack");
            File.WriteAllText("pack/data.00000000", "old");
            File.WriteAllText("pack/other.00000000", "other");
            try
            {
                Launch();
                WaitStatus(Ready);
                Assert.False(File.Exists("pack/data.00000000"));
                Assert.True(File.Exists("pack/data.3610a686"));
                Assert.True(File.Exists("pack/other.00000000"));
            }
            finally
            {
                Directory.Delete("pack", true);
                // The pass ran in the bin folder and downloaded there, so its files are removed by
                // hand.
                foreach (string name in new[] { "Ixnodex.exe", "config.exe", VerifCache.FileName }) File.Delete(name);
            }
        }

        [Fact]
        public void FrenchFirstLaunchSavesFrenchAndShowsFrenchTexts()
        {
            // Without settings.json, Initialize takes the French UI culture, which is set only for
            // that call and then restored.
            File.Delete("settings.json");
            CultureInfo system = Thread.CurrentThread.CurrentUICulture;
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("fr-FR");
            try { LanguageManager.Initialize(); }
            finally { Thread.CurrentThread.CurrentUICulture = system; }

            Assert.Contains("\"fr\"", File.ReadAllText("settings.json"));
            Launch();
            // The literal French texts tie this check to the French language file.
            WaitStatus("Prêt à jouer");
            Assert.Equal("JOUER", On(() => Form.play.Text));
        }

        [Fact]
        public void PickedLanguageIsSavedAndChangesTheWindow()
        {
            Directory.CreateDirectory("langs");
            foreach (string file in Directory.GetFiles(Path.Combine(Bin, "langs")))
                File.Copy(file, Path.Combine("langs", Path.GetFileName(file)));
            Launch();
            WaitStatus(Ready);
            // The change handler runs synchronously inside Invoke, so the settings and texts have
            // already changed when the asserts run; the banner is fetched, so it needs WaitFor.
            Form.Invoke((Action)(() => Form.language.SelectedItem = "de"));

            Assert.Contains("\"de\"", File.ReadAllText("settings.json"));
            Assert.Equal("Bereit zum Spielen", On(() => Form.status.Text));
            Assert.Equal("SPIELEN", On(() => Form.play.Text));
            WaitFor(() => Form.bannerTitle.Text == "Titel" && Form.bannerText.Text == "Text DE", "banner");
        }

        [Fact]
        public void PlayStartsTheGameFromItsFolderAndClosesThePatcher()
        {
            Launch();
            WaitStatus(Ready);
            Click(Form.play);
            Assert.True(Closed(10000));
            Assert.Equal("Ixnodex.exe " + Game, File.ReadAllText("Ixnodex.log").Trim());
        }

        [Fact]
        public void PlayRefusesARunningOrMissingGame()
        {
            Launch();
            WaitStatus(Ready);
            // A copy of sleep named Ixnodex, started from another folder, is expected to make
            // Common.IsGameRunning true.
            string running = Path.Combine(Temp(), "Ixnodex");
            File.Copy("/bin/sleep", running);
            using (Process game = Process.Start(running, "30"))
            {
                Click(Form.play);
                WaitStatus(Texts.GetText("STATUS_GAMERUNNING"));
                game.Kill();
                game.WaitForExit();
            }

            File.Delete("Ixnodex.exe");
            Click(Form.play);
            Assert.Equal(Texts.GetText("MISSINGBINARY", "Ixnodex.exe"), Answer(DialogResult.OK));
            // The missing-binary box must leave the window open.
            Assert.False(Closed(500));
        }

        [Fact]
        public void ConfigurationButtonStartsConfigOrSaysWhy()
        {
            Launch();
            WaitStatus(Ready);
            Click(Form.config);
            WaitFor(() => File.Exists("config.log"), "config.exe started");
            Assert.Equal("config.exe " + Game, File.ReadAllText("config.log").Trim());

            File.WriteAllText("config.exe", "not a program");
            Click(Form.config);
            // The exception message varies, so only the prefix that comes before it is compared.
            Assert.StartsWith(Texts.GetText("CONFIGERROR", string.Empty), Answer(DialogResult.OK));

            File.Delete("config.exe");
            Click(Form.config);
            Assert.Equal(Texts.GetText("CONFIGNOTFOUND"), Answer(DialogResult.OK));
        }

        [Fact]
        public void ClosingDuringAPassAbortsTheRequestInFlight()
        {
            // The listener accepts connections at the TCP level but never answers, so the list
            // request stays in flight; Pending shows that it arrived.
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            Globals.ServerURL = "http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port + "/";
            try
            {
                Launch();
                for (int i = 0; i < 100 && !silent.Pending(); i++) Thread.Sleep(50);
                Assert.True(silent.Pending());
                // The pass thread is fetched before closing, so the test can check that
                // FormClosing's cancel and wait ended it.
                var thread = (Thread)UpdaterField("thread").GetValue(null);
                Form.BeginInvoke((Action)Form.Close);
                Assert.True(Closed(5000));
                Assert.False(thread.IsAlive);
                Assert.True(Updater.IsCancelled);
            }
            finally { silent.Stop(); }
        }
    }
}
