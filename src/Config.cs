using System.Collections.Generic;

namespace MineFen
{
    /// <summary>
    /// game_client.ini 的内容：[game]、[menu]（n=文字|网址）、[server]（n=名称|IP|端口|状态），编号从 1 起。
    /// </summary>
    internal sealed class Config
    {
        public string FilePath;
        public string GameName;
        public string WindowTitle;
        public string LocalVersion;
        public string NoticeUrl;
        public string UpdateUrl;
        public string ClientExe;
        public string ClientArgs;
        /// <summary>1-based, kept inside 1..Servers.Count (1 otherwise).</summary>
        public int Selected;
        public List<MenuItemDef> Menus;
        public List<ServerDef> Servers;

        /// <summary>Throws when the file is missing or unreadable.</summary>
        public static Config Load(string path)
        {
            Ini ini = Ini.Load(path);
            Config c = new Config();
            c.FilePath = path;
            c.GameName = ini.Get("game", "name");
            c.WindowTitle = ini.Get("game", "title");
            if (c.WindowTitle.Length == 0) c.WindowTitle = c.GameName;
            c.LocalVersion = ini.Get("game", "version");
            c.NoticeUrl = ini.Get("game", "notice");
            c.UpdateUrl = ini.Get("game", "update");
            c.ClientExe = ini.Get("game", "exe");
            c.ClientArgs = ini.Get("game", "args");
            c.Menus = new List<MenuItemDef>();
            foreach (string[] p in Numbered(ini, "menu", 2))
                c.Menus.Add(new MenuItemDef { Text = p[0], Url = p[1] });
            c.Servers = ReadServers(ini);
            int sel;
            if (!int.TryParse(ini.Get("game", "selected"), out sel) || sel < 1 || sel > c.Servers.Count) sel = 1;
            c.Selected = sel;
            return c;
        }

        /// <summary>[server] 各行；更新列表也用它读取服务器。</summary>
        public static List<ServerDef> ReadServers(Ini ini)
        {
            List<ServerDef> list = new List<ServerDef>();
            foreach (string[] p in Numbered(ini, "server", 4))
                list.Add(new ServerDef { Name = p[0], Ip = p[1], Port = p[2], Status = p[3] });
            return list;
        }

        /// <summary>Rows 1, 2, 3… up to the first missing number, split at '|' and padded with "".</summary>
        private static List<string[]> Numbered(Ini ini, string section, int fields)
        {
            List<string[]> rows = new List<string[]>();
            Dictionary<string, string> s = ini.Section(section);
            string v;
            for (int i = 1; s.TryGetValue(i.ToString(), out v); i++)
            {
                string[] parts = v.Split('|');
                string[] row = new string[fields];
                for (int k = 0; k < fields; k++) row[k] = k < parts.Length ? parts[k].Trim() : "";
                rows.Add(row);
            }
            return rows;
        }
    }

    internal sealed class MenuItemDef
    {
        public string Text;
        public string Url;
    }

    internal sealed class ServerDef
    {
        public string Name;
        public string Ip;
        public string Port;
        public string Status;
    }
}
