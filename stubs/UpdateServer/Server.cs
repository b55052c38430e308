// Stand-in for the game's update server (not part of the launcher): serves the files of one folder
// on 127.0.0.1, and answers update.ini with that folder's update.ini plus a [files] section that
// lists every other file there with the MD5 of its bytes.
// Usage: UpdateServer.exe <folder> <port>
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace UpdateServer
{
    public sealed class Server : IDisposable
    {
        private readonly string folder;
        private readonly HttpListener listener = new HttpListener();

        public Server(string folder, int port)
        {
            this.folder = Path.GetFullPath(folder);
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Thread t = new Thread(Serve);
            t.IsBackground = true;
            t.Start();
        }

        public static void Main(string[] args)
        {
            using (new Server(args[0], int.Parse(args[1])))
            {
                Console.WriteLine("update server: " + args[0] + " on http://127.0.0.1:" + args[1] + "/");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); }
                catch { return; }
                try
                {
                    string rel = Uri.UnescapeDataString(ctx.Request.Url.AbsolutePath).TrimStart('/');
                    string path = Path.GetFullPath(Path.Combine(folder, rel));
                    byte[] body = null;
                    if (rel == "update.ini") body = UpdateList();
                    else if (path.StartsWith(folder + Path.DirectorySeparatorChar) && File.Exists(path)) body = File.ReadAllBytes(path);
                    if (body == null) ctx.Response.StatusCode = 404;
                    else ctx.Response.OutputStream.Write(body, 0, body.Length);
                }
                catch { ctx.Response.StatusCode = 500; }
                ctx.Response.Close();
            }
        }

        private byte[] UpdateList()
        {
            StringBuilder sb = new StringBuilder(File.ReadAllText(Path.Combine(folder, "update.ini")));
            sb.Append("\n[files]\n");
            foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
            {
                string name = file.Substring(folder.Length + 1).Replace('/', '\\');
                if (name == "update.ini") continue;
                using (MD5 md5 = MD5.Create())
                    sb.Append(name).Append('=').Append(BitConverter.ToString(md5.ComputeHash(File.ReadAllBytes(file))).Replace("-", "").ToLowerInvariant()).Append('\n');
            }
            return Encoding.UTF8.GetBytes(sb.ToString());
        }
    }
}
