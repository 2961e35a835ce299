/*
 * Starts Ixnodex.exe from the current directory, using that directory as its working folder, then
 * exits the patcher after a 1.5 second pause. A missing binary only shows a localized message and
 * leaves the patcher open, while a launch failure shows the error and still exits.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace Selrifen.Patcher.Source_files
{
    class Starter
    {
        public Starter()
        {
        }

        public static void Start()
        {
            string exe = Path.Combine(Environment.CurrentDirectory, Globals.BinaryName);

            if (!File.Exists(exe))
            {
                MessageBox.Show(Texts.GetText("MISSINGBINARY", Globals.BinaryName));
                return;
            }

            try
            {
                var p = new Process();
                p.StartInfo.FileName = exe;
                p.StartInfo.WorkingDirectory = Environment.CurrentDirectory;
                p.StartInfo.UseShellExecute = false;
                p.Start();

                Thread.Sleep(1500);

                Application.Exit();
            }
            catch (Exception ex)
            {
                MessageBox.Show(Texts.GetText("UNKNOWNERROR", ex.Message));
                Application.Exit();
            }
        }
    }
}
