/*
 * Starts the patcher by loading the saved language before any form exists, then runs the main
 * window on an STA thread.
 */
using System;
using System.Windows.Forms;

namespace Selrifen.Patcher
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Source_files.LanguageManager.Initialize();

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Source_files.pForm());
        }
    }
}
