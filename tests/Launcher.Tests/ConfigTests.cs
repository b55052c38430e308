using System.IO;
using System.Text;
using MineFen;
using Xunit;

namespace Launcher.Tests
{
    public class ConfigTests
    {
        [Fact]
        public void LoadsThePlainSampleAndAnEncryptedCopyAlike()
        {
            string dir = Temp.Folder();
            string plain = Path.Combine(dir, "game_client.ini");
            string enc = Path.Combine(dir, "encrypted.ini");
            File.WriteAllBytes(enc, IniCrypto.Encrypt(File.ReadAllBytes(plain)));

            foreach (string path in new[] { plain, enc })
            {
                Config c = Config.Load(path);
                Assert.Equal(path, c.FilePath);
                Assert.Equal("仙途", c.GameName);
                Assert.Equal("仙途登录器", c.WindowTitle);
                Assert.Equal("http://127.0.0.1:8700/update.ini", c.UpdateUrl);
                Assert.Equal("{ip} {port} {name}", c.ClientArgs);
                Assert.Equal(4, c.Menus.Count);
                Assert.Equal("联系客服", c.Menus[3].Text);
                Assert.Equal(3, c.Servers.Count);
                Assert.Equal("碧落二区", c.Servers[1].Name);
                Assert.Equal("7002", c.Servers[1].Port);
                Assert.Equal("正常", c.Servers[1].Status);
                Assert.Equal(1, c.Selected);
            }
        }

        [Fact]
        public void LoadFillsGapsAndKeepsSelectedInRange()
        {
            string path = Path.Combine(Temp.Folder(), "game_client.ini");
            File.WriteAllText(path, "\uFEFF; comment\n[game]\nname=甲\nselected=3\n[server]\n1=一区|h\n2=二区|h|1|s\n4=四区|h|4|s\n");
            Config c = Config.Load(path);
            Assert.Equal("甲", c.WindowTitle);
            // Numbering stops at the first gap; missing fields are empty.
            Assert.Equal(2, c.Servers.Count);
            Assert.Equal("", c.Servers[0].Port);
            Assert.Equal(1, c.Selected);
            Assert.Empty(c.Menus);
            Assert.Throws<FileNotFoundException>(() => Config.Load(path + ".missing"));
        }

        [Fact]
        public void SetChangesOneKeyAndKeepsEveryOtherLine()
        {
            string path = Path.Combine(Temp.Folder(), "game_client.ini");
            File.WriteAllText(path, "[game]\r\n; note\r\nname = 甲\r\nselected=1\r\n\r\n[menu]\r\n1=a|b\r\n");
            Ini.Set(path, "GAME", "selected", "2");
            Ini.Set(path, "game", "version", "1.2");
            Ini.Set(path, "extra", "k", "v");
            Assert.Equal("[game]\r\n; note\r\nname = 甲\r\nselected=2\r\nversion=1.2\r\n\r\n[menu]\r\n1=a|b\r\n[extra]\r\nk=v\r\n",
                File.ReadAllText(path, Encoding.UTF8));
        }
    }
}
