/*
 * Shared process-wide state: the server address and list names, the parsed patch list, the names
 * still to download, and the byte totals used for progress. ListComplete is volatile because the
 * list download sets it and other code reads it.
 */
using System.Collections.Generic;
using System.IO;

namespace Selrifen.Patcher.Source_files
{
    class Globals
    {
        public const string BinaryName = "Ixnodex.exe";

        public static pForm pForm;

        public static string ServerURL = Properties.Settings.Default.ServerURL;
        public static string PatchlistName = "patchlist.php";
        public static string BannerName = "banniere.txt";
        public static List<File> Files = new List<File>();
        public static volatile bool ListComplete;
        public static List<string> OldFiles = new List<string>();
        /// <summary>
        /// fullSize is the sum of all listed sizes, and completeSize the part already verified;
        /// both feed progress percentages.
        /// </summary>
        public static long fullSize, completeSize;

        public struct File
        {
            public string Name, Hash;
            public long Size;
        }

        public Globals() { }
    }
}
