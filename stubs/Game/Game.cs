/*
 * Stand-in game, not the real one: appends one line naming itself and its working folder to
 * NAME.log beside it, then exits. Served as Ixnodex.exe and as config.exe.
 */
using System;
using System.IO;
using System.Reflection;

namespace Selrifen.Patcher.Stubs
{
    static class Game
    {
        static void Main()
        {
            string self = Assembly.GetEntryAssembly().Location;
            File.AppendAllText(Path.ChangeExtension(self, ".log"),
                               Path.GetFileName(self) + " " + Environment.CurrentDirectory + Environment.NewLine);
        }
    }
}
