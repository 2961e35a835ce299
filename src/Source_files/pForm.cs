/*
 * Main window: banner, status line, progress, PLAY / RETRY / Repair, the language choice and the
 * configuration button. The update pass and the banner fetch start once the handle exists, since
 * Common.Ui drops every call before that. Each Show* call is kept, so that a new language draws the
 * same state again.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Selrifen.Patcher.Source_files
{
    class pForm : Form
    {
        internal Label bannerTitle = new Label(), bannerText = new Label(), status = new Label(),
                       percent = new Label(), speed = new Label(), hint = new Label();
        internal ProgressBar progress = new ProgressBar();
        internal Button play = new Button(), retry = new Button(), repair = new Button(), config = new Button();
        internal ComboBox language = new ComboBox();
        /// <summary>
        /// It must hold a draw before ApplyTexts runs, since ApplyTexts calls it without a null
        /// check.
        /// </summary>
        Action state;

        public pForm()
        {
            Globals.pForm = this;
            Text = Path.GetFileNameWithoutExtension(Globals.BinaryName);
            ClientSize = new Size(520, 250);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;

            // Bounds are client pixels in the fixed 520 by 250 area; rows keep a 12-pixel margin,
            // for example 12 + 496 = 508 leaves 12 on the right.
            Place(bannerTitle, 12, 12, 496, 30);
            bannerTitle.Font = new Font(Font.FontFamily, 14f, FontStyle.Bold);
            Place(bannerText, 12, 46, 496, 50);
            Place(status, 12, 104, 380, 20);
            Place(speed, 392, 104, 116, 20);
            speed.TextAlign = ContentAlignment.TopRight;
            Place(progress, 12, 128, 440, 22);
            Place(percent, 458, 131, 50, 20);
            Place(hint, 12, 156, 496, 20);
            Place(play, 388, 192, 120, 40);
            Place(retry, 262, 192, 120, 40);
            Place(repair, 12, 200, 100, 28);
            Place(language, 118, 204, 60, 24);
            Place(config, 184, 200, 36, 28);
            config.Text = "\u2699";

            // DropDownList admits only listed items, so the handler's cast of SelectedItem to
            // string always sees one of GetSupportedLanguages.
            language.DropDownStyle = ComboBoxStyle.DropDownList;
            language.Items.AddRange(Settings.GetSupportedLanguages());
            // The initial selection is made before the handler is attached, so it neither saves
            // the language again nor runs ApplyTexts while state is still null.
            language.SelectedItem = LanguageManager.GetCurrentLanguage();
            // A pick saves the language, redraws every text including the kept state, and fetches
            // the banner again, since its title and text depend on the language.
            language.SelectedIndexChanged += delegate
            {
                LanguageManager.SetLanguage((string)language.SelectedItem);
                ApplyTexts();
                BannerText.FetchAsync();
            };

            play.Click += delegate
            {
                // The running-game message goes straight to the label without Keep, so a later
                // language change replaces it with the kept state.
                if (Common.IsGameRunning()) status.Text = Texts.GetText("STATUS_GAMERUNNING");
                else Starter.Start();
            };
            retry.Click += delegate { Updater.Restart(); };
            repair.Click += delegate
            {
                if (MessageBox.Show(Texts.GetText("REPAIR_CONFIRM"), Texts.GetText("REPAIR"),
                                    MessageBoxButtons.YesNo) == DialogResult.Yes)
                    Updater.Repair();
            };
            config.Click += delegate { StartConfig(); };

            Load += delegate
            {
                Updater.Start();
                BannerText.FetchAsync();
            };
            // Cancel comes before the wait so the pass can stop; the result of the 2000 ms wait is
            // not checked, so closing goes on even if the pass still runs.
            FormClosing += delegate
            {
                Updater.Cancel();
                Updater.WaitForExit(2000);
            };

            // The order matters: ShowConnecting fills state, then ApplyTexts sets the button and
            // banner texts and replays it.
            ShowConnecting();
            ApplyTexts();
        }

        void Place(Control control, int x, int y, int width, int height)
        {
            control.SetBounds(x, y, width, height);
            Controls.Add(control);
        }

        // Tous les textes de la fenetre, dans la langue courante.
        void ApplyTexts()
        {
            play.Text = Texts.GetText("PLAY");
            retry.Text = Texts.GetText("RETRY");
            repair.Text = Texts.GetText("REPAIR");
            SetBanner(Texts.GetText("BANNER_TITLE"), Texts.GetText("BANNER_TEXT"));
            state();
        }

        public void SetBanner(string title, string text)
        {
            bannerTitle.Text = title;
            bannerText.Text = text;
        }

        public void ShowConnecting()
          => Keep(() => Draw(Texts.GetText("CONNECTING"), 0, string.Empty, false, false));

        public void ShowChecking(int value)
          => Keep(() => Draw(Texts.GetText("STATUS_CHECKING"), value, string.Empty, false, false));

        public void ShowUpdating(int value, double bytesPerSecond)
          => Keep(() => Draw(Texts.GetText("STATUS_UPDATING", value), value, Common.FormatSpeed(bytesPerSecond), false, false));

        /// <summary>
        /// Ready always shows a full bar and is the only state that enables PLAY.
        /// </summary>
        public void ShowReady(bool upToDate)
          => Keep(() => Draw(Texts.GetText(upToDate ? "STATUS_UPTODATE" : "STATUS_READY"), 100, string.Empty, true, false));

        /// <summary>
        /// The lambda reads progress.Value each time it runs, and Draw writes the same value back,
        /// so each replay leaves the bar where the error found it.
        /// </summary>
        public void ShowError(string message)
          => Keep(() => Draw(message, progress.Value, string.Empty, false, true));

        void Keep(Action shown)
        {
            state = shown;
            shown();
        }

        /// <summary>
        /// value goes to ProgressBar.Value, which throws ArgumentOutOfRangeException outside
        /// Minimum..Maximum (0..100 here), so callers pass a percentage.
        /// </summary>
        void Draw(string text, int value, string speedText, bool ready, bool error)
        {
            status.Text = text;
            progress.Value = value;
            percent.Text = Texts.GetText("PERCENT", value);
            speed.Text = speedText;
            hint.Text = error ? Texts.GetText("ERROR_HINT") : string.Empty;
            // ShowChecking(40) disables PLAY and Repair and hides RETRY; ShowError shows RETRY and
            // enables Repair but not PLAY.
            play.Enabled = ready;
            retry.Visible = error;
            repair.Enabled = ready || error;
        }

        // config.exe, dans le repertoire du jeu comme Ixnodex.exe.
        void StartConfig()
        {
            // The path comes from the current directory, not from the patcher's own folder, so the
            // window must run with the game folder current.
            string exe = Path.Combine(Environment.CurrentDirectory, "config.exe");
            if (!File.Exists(exe))
            {
                MessageBox.Show(Texts.GetText("CONFIGNOTFOUND"), Texts.GetText("ERROR"));
                return;
            }
            try
            {
                // Without the shell, the file is run directly; a file that is not a program makes
                // Process.Start throw, and the catch shows its message.
                Process.Start(new ProcessStartInfo(exe)
                {
                    WorkingDirectory = Environment.CurrentDirectory,
                    UseShellExecute = false
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(Texts.GetText("CONFIGERROR", ex.Message), Texts.GetText("ERROR"));
            }
        }
    }
}
