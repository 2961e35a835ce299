using System;

namespace Selrifen.Patcher.Source_files
{
    class ListProcessor
    {
        public ListProcessor() { }

        // un nom reserve est sorti de la liste (jamais une erreur)
        public static void AddFile(string line)
        {
            Globals.File result = new Globals.File();
            result.Name = line.Split(' ')[0];
            result.Hash = line.Split(' ')[1];
            result.Size = Convert.ToInt64(line.Split(' ')[2]);
            if (VerifCache.IsReserved(result.Name))
                return;
            Globals.Files.Add(result);
        }
    }
}
