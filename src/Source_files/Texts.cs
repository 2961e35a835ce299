/*
 * Static shortcut that forwards a text key and its format arguments to LanguageManager.GetText.
 */
namespace Selrifen.Patcher.Source_files
{
    class Texts
    {
        public Texts()
        {
        }

        public static string GetText(string Key, params object[] Arguments)
        {
            return LanguageManager.GetText(Key, Arguments);
        }
    }
}
