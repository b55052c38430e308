using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace MineFen
{
    /// <summary>
    /// ini 读取（UTF-8，可整体用 IniCrypto 加密），game_client.ini 与更新列表共用。
    /// 节名、键名不区分大小写；以 ; 或 # 开头的行是注释。
    /// </summary>
    internal sealed class Ini
    {
        private readonly Dictionary<string, Dictionary<string, string>> sections =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        public static Ini Load(string path)
        {
            return Parse(File.ReadAllBytes(path));
        }

        public static Ini Parse(byte[] data)
        {
            Ini ini = new Ini();
            Dictionary<string, string> cur = null;
            foreach (string raw in Lines(ReadText(data)))
            {
                string line = raw.Trim().TrimStart('\uFEFF');
                if (line.Length == 0 || line[0] == ';' || line[0] == '#') continue;
                string name = SectionName(line);
                if (name != null)
                {
                    if (!ini.sections.TryGetValue(name, out cur))
                    {
                        cur = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        ini.sections[name] = cur;
                    }
                    continue;
                }
                int eq = line.IndexOf('=');
                if (cur != null && eq > 0) cur[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            return ini;
        }

        /// <summary>缺少的键返回空串。</summary>
        public string Get(string section, string key)
        {
            string v;
            return Section(section).TryGetValue(key, out v) ? v : "";
        }

        /// <summary>缺少的节返回空表。</summary>
        public Dictionary<string, string> Section(string name)
        {
            Dictionary<string, string> s;
            return sections.TryGetValue(name, out s) ? s : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Changes one key in place, or adds it at the end of its section (and the section at the
        /// end of the file when missing). Other lines are kept; an encrypted file stays encrypted.
        /// </summary>
        public static void Set(string path, string section, string key, string value)
        {
            byte[] data = File.ReadAllBytes(path);
            bool encrypted = IniCrypto.IsEncrypted(data);
            string text = ReadText(data);
            string nl = text.Contains("\r\n") ? "\r\n" : "\n";
            List<string> lines = Lines(text);
            // A trailing newline leaves an empty last element; additions go before it.
            int end = lines.Count > 0 && lines[lines.Count - 1].Length == 0 ? lines.Count - 1 : lines.Count;
            string cur = null;
            int insertAt = -1;
            bool found = false;
            for (int i = 0; i < end; i++)
            {
                string line = lines[i].Trim().TrimStart('\uFEFF');
                string name = SectionName(line);
                if (name != null)
                {
                    cur = name;
                    if (string.Equals(cur, section, StringComparison.OrdinalIgnoreCase)) insertAt = i + 1;
                    continue;
                }
                if (!string.Equals(cur, section, StringComparison.OrdinalIgnoreCase)) continue;
                int eq = line.IndexOf('=');
                if (eq > 0 && string.Equals(line.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase))
                {
                    lines[i] = key + "=" + value;
                    found = true;
                }
                else if (line.Length > 0) insertAt = i + 1;
            }
            if (!found)
            {
                if (insertAt < 0)
                {
                    lines.Insert(end, "[" + section + "]");
                    insertAt = end + 1;
                }
                lines.Insert(insertAt, key + "=" + value);
            }
            byte[] outBytes = Encoding.UTF8.GetBytes(string.Join(nl, lines));
            File.WriteAllBytes(path, encrypted ? IniCrypto.Encrypt(outBytes) : outBytes);
        }

        private static string ReadText(byte[] data)
        {
            if (IniCrypto.IsEncrypted(data)) data = IniCrypto.Decrypt(data);
            return Encoding.UTF8.GetString(data);
        }

        private static List<string> Lines(string text)
        {
            List<string> lines = new List<string>(text.Split('\n'));
            for (int i = 0; i < lines.Count; i++) lines[i] = lines[i].TrimEnd('\r');
            return lines;
        }

        private static string SectionName(string line)
        {
            if (line.Length < 2 || line[0] != '[' || line[line.Length - 1] != ']') return null;
            return line.Substring(1, line.Length - 2).Trim();
        }
    }
}
