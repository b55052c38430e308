using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;

namespace MineFen
{
    /// <summary>
    /// 后台更新：取更新列表，下载与 game_client.pak 的 MD5 不同的文件，合并进 pak，保存新版本号。
    /// 进度：下载 0–50，合并 50–99，全部结束（含失败）才到 100。
    /// </summary>
    internal sealed class Updater
    {
        private readonly Config cfg;
        private readonly string baseDir;
        private volatile int progress;
        private volatile int speedKb;
        private int serversRefreshed;

        public Updater(Config cfg, string baseDir)
        {
            this.cfg = cfg;
            this.baseDir = baseDir;
        }

        public int Progress { get { return progress; } }

        /// <summary>Current download rate in KB/s; 0 when not downloading.</summary>
        public int SpeedKb { get { return speedKb; } }

        /// <summary>True once after RefreshServers changed the list; reading it clears it.</summary>
        public bool ServersRefreshed { get { return Interlocked.Exchange(ref serversRefreshed, 0) == 1; } }

        public void RunAsync()
        {
            Thread t = new Thread(Run);
            t.IsBackground = true;
            t.Start();
        }

        private void Run()
        {
            // Any failure leaves the pak and version as they were; the game can still be entered.
            try { Update(); }
            catch { }
            finally
            {
                speedKb = 0;
                progress = 100;
            }
        }

        private void Update()
        {
            if (string.IsNullOrEmpty(cfg.UpdateUrl)) return;
            Uri listUri = new Uri(cfg.UpdateUrl);
            Ini list;
            using (WebClient wc = new WebClient())
                list = Ini.Parse(wc.DownloadData(listUri));
            string pak = Path.Combine(baseDir, "game_client.pak");
            Hashtable have = PakReader.GetMd5Map(pak);
            List<string> wanted = new List<string>();
            foreach (KeyValuePair<string, string> f in list.Section("files"))
                if (!string.Equals((string)have[f.Key], f.Value, StringComparison.OrdinalIgnoreCase)) wanted.Add(f.Key);

            if (wanted.Count > 0)
            {
                string work = Path.Combine(baseDir, "_update");
                if (Directory.Exists(work)) Directory.Delete(work, true);
                try
                {
                    long total = 0;
                    Stopwatch clock = Stopwatch.StartNew();
                    byte[] buf = new byte[65536];
                    for (int i = 0; i < wanted.Count; i++)
                    {
                        string target = Path.Combine(work, wanted[i].Replace('\\', Path.DirectorySeparatorChar));
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        using (WebClient wc = new WebClient())
                        using (Stream src = wc.OpenRead(new Uri(listUri, wanted[i].Replace('\\', '/'))))
                        using (FileStream dst = File.Create(target))
                        {
                            int n;
                            while ((n = src.Read(buf, 0, buf.Length)) > 0)
                            {
                                dst.Write(buf, 0, n);
                                total += n;
                                speedKb = (int)(total * 1000 / Math.Max(1, clock.ElapsedMilliseconds) / 1024);
                            }
                        }
                        progress = (i + 1) * 50 / wanted.Count;
                    }
                    speedKb = 0;
                    PakMerger.Merge(pak, work, p => progress = 50 + p * 49 / 100);
                }
                finally
                {
                    if (Directory.Exists(work)) Directory.Delete(work, true);
                }
            }

            string version = list.Get("game", "version");
            if (version.Length > 0 && version != cfg.LocalVersion)
            {
                Ini.Set(cfg.FilePath, "game", "version", version);
                cfg.LocalVersion = version;
            }
        }

        /// <summary>
        /// Takes [server] from the update list again, keeping the selected server by name (else
        /// the first). With no list, or no servers in it, nothing changes.
        /// </summary>
        public void RefreshServers()
        {
            try
            {
                if (string.IsNullOrEmpty(cfg.UpdateUrl)) return;
                List<ServerDef> servers;
                using (WebClient wc = new WebClient())
                    servers = Config.ReadServers(Ini.Parse(wc.DownloadData(new Uri(cfg.UpdateUrl))));
                if (servers.Count == 0) return;
                string keep = cfg.Selected >= 1 && cfg.Selected <= cfg.Servers.Count ? cfg.Servers[cfg.Selected - 1].Name : "";
                int sel = 1;
                for (int i = 0; i < servers.Count; i++)
                    if (string.Equals(servers[i].Name, keep, StringComparison.OrdinalIgnoreCase)) { sel = i + 1; break; }
                // 1 is valid for both lists while the painting thread may be reading them.
                cfg.Selected = 1;
                cfg.Servers = servers;
                cfg.Selected = sel;
                Interlocked.Exchange(ref serversRefreshed, 1);
            }
            catch { }
        }
    }
}
