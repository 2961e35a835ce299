using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Selrifen.Patcher.Source_files;
using Selrifen.Patcher.Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Selrifen.Patcher.Tests
{
    // A game folder as the current directory, a served folder behind the stand-in patch server,
    // and the main window launched as a new patcher process would launch it.
    public abstract class GameFolder : IDisposable
    {
        protected static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own two folders and its
        /// own port.
        /// </summary>
        protected readonly string Served = Temp(), Game = Temp();
        protected readonly int Port = FreePort();
        readonly PatchServer server;
        internal pForm Form;
        Thread ui;

        protected GameFolder()
        {
            File.Copy(Path.Combine(Bin, "Game.exe"), Path.Combine(Served, "Ixnodex.exe"));
            File.Copy(Path.Combine(Bin, "Game.exe"), Path.Combine(Served, "config.exe"));
            Directory.CreateDirectory(Path.Combine(Served, "pack"));
            File.WriteAllText(Path.Combine(Served, "pack", "data.3610a686"), "hello");
            File.WriteAllText(Path.Combine(Served, "banniere.txt"), "Titre\nTexte\nen=Title|Text\nde=Titel|Text DE\n");
            server = new PatchServer(Served, Port);
            Globals.ServerURL = "http://127.0.0.1:" + Port + "/";
            // The folder is entered before settings.json is written, so the relative path lands in
            // it and LanguageManager.Initialize reads English from there.
            Enter(Game);
            File.WriteAllText("settings.json", "{\"Language\":\"en\"}");
            LanguageManager.Initialize();
        }

        protected static string Temp()
        {
            string path = Path.Combine(Path.GetTempPath(), "patcher-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// Binding port 0 lets the system pick an unused loopback port, which is then released for
        /// the caller; with nothing listening on it, it also serves as an unreachable server.
        /// </summary>
        protected static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        protected static void Enter(string folder) { Environment.CurrentDirectory = folder; }

        // A new process starts with a fresh Updater: its thread and flags are static.
        protected void Launch()
        {
            // A second Launch in the same test closes the previous window first, so it acts like
            // starting the patcher again.
            Close();
            UpdaterField("thread").SetValue(null, null);
            UpdaterField("cancelled").SetValue(null, false);
            UpdaterField("fullCheck").SetValue(null, false);
            var shown = new ManualResetEvent(false);
            ui = new Thread(() =>
            {
                Form = new pForm();
                Form.Shown += delegate { shown.Set(); };
                Application.Run(Form);
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            Assert.True(shown.WaitOne(20000), "the window did not open");
        }

        protected static FieldInfo UpdaterField(string name)
        {
            return typeof(Updater).GetField(name, BindingFlags.NonPublic | BindingFlags.Static);
        }

        protected T On<T>(Func<T> read) { return (T)Form.Invoke(read); }

        /// <summary>
        /// BeginInvoke does not wait, so a click that opens a modal box leaves the test thread free
        /// to answer it with Answer.
        /// </summary>
        protected void Click(Button button) { Form.BeginInvoke((Action)button.PerformClick); }

        protected void WaitFor(Func<bool> condition, string what)
        {
            // It checks at most 400 times, 50 ms apart, which is about 20 seconds; the failure
            // message carries the status that was last seen.
            for (int i = 0; i < 400 && !On(condition); i++) Thread.Sleep(50);
            Assert.True(On(condition), what + "; status: " + On(() => Form.status.Text));
        }

        protected void WaitStatus(string text) { WaitFor(() => Form.status.Text == text, text); }

        protected bool Closed(int milliseconds) { return ui.Join(milliseconds); }

        // Answers the message box that the window opens and returns its text.
        protected static string Answer(DialogResult answer)
        {
            // It polls for up to 10 seconds (200 × 50 ms) and finds the box by internal type and
            // field names; if no box shows, it returns null, which fails the caller's
            // Assert.Equal.
            for (int i = 0; i < 200; i++, Thread.Sleep(50))
                foreach (Form box in Application.OpenForms)
                    if (box.GetType().Name == "MessageBoxForm" && box.Visible)
                    {
                        string text = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
                        // Setting DialogResult on a modal form closes it; the loop then waits up
                        // to 5 seconds for the box to hide.
                        box.Invoke((Action)(() => box.DialogResult = answer));
                        for (int j = 0; j < 100 && box.Visible; j++) Thread.Sleep(50);
                        return text;
                    }
            return null;
        }

        void Close()
        {
            if (ui == null || !ui.IsAlive) return;
            Form.BeginInvoke((Action)Form.Close);
            ui.Join(10000);
        }

        public void Dispose()
        {
            Close();
            server.Dispose();
            Enter(Bin);
            foreach (string folder in new[] { Served, Game })
                try { Directory.Delete(folder, true); } catch (Exception) { }
        }
    }
}
