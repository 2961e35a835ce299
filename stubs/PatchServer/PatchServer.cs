/*
 * Stand-in patch server, not the real one: serves one folder over HTTP on 127.0.0.1 and a given
 * port. patchlist.php is computed from that folder at each request (every file but banniere.txt,
 * "name crc size" lines with '/' separators, sorted ordinally, each ending in CRLF); any other path
 * serves that file, else 404.
 * Usage: mono PatchServer.exe FOLDER PORT
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace Selrifen.Patcher.Stubs
{
    public class PatchServer : IDisposable
    {
        readonly string root;
        readonly HttpListener listener = new HttpListener();

        public PatchServer(string folder, int port)
        {
            root = Path.GetFullPath(folder);
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        static void Main(string[] args)
        {
            new PatchServer(args[0], int.Parse(args[1]));
            Console.WriteLine("Serving " + args[0] + " on http://127.0.0.1:" + args[1] + "/");
            Thread.Sleep(Timeout.Infinite);
        }

        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                using (HttpListenerResponse response = context.Response)
                {
                    string name = Uri.UnescapeDataString(context.Request.Url.AbsolutePath.TrimStart('/'));
                    string path = Path.GetFullPath(Path.Combine(root, name));
                    byte[] body = null;
                    if (name == "patchlist.php") body = Encoding.ASCII.GetBytes(List());
                    else if (path.StartsWith(root + Path.DirectorySeparatorChar) && File.Exists(path)) body = File.ReadAllBytes(path);
                    if (body == null) response.StatusCode = 404;
                    else try { response.OutputStream.Write(body, 0, body.Length); } catch (Exception) { }
                }
            }
        }

        string List()
        {
            var lines = new List<string>();
            foreach (string path in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
            {
                string name = path.Substring(root.Length + 1).Replace(Path.DirectorySeparatorChar, '/');
                if (name == "banniere.txt") continue;
                byte[] data = File.ReadAllBytes(path);
                lines.Add(name + " " + Force.Crc32.Crc32Algorithm.Compute(data).ToString("x8") + " " + data.Length);
            }
            lines.Sort(StringComparer.Ordinal);
            var sb = new StringBuilder();
            foreach (string line in lines) sb.Append(line).Append("\r\n");
            return sb.ToString();
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
