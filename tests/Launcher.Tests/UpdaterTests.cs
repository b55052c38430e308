/*
 * Drives the Updater against a real UpdateServer.Server serving a temp folder. Each test writes an
 * update.ini there, points the launcher ini at it through Launcher, then runs an update or a
 * server refresh and checks the pak, the stored version and the server list. Update starts
 * RunAsync and blocks in Temp.WaitDone until progress reaches 100, so it returns only once the
 * updater has finished, whether it succeeded or not.
 */
using System;
using System.Collections;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using MineFen;
using Xunit;

namespace Launcher.Tests
{
    public class UpdaterTests
    {
        static string Md5(byte[] data)
        {
            // Gives lowercase hex without dashes, the form the [files] section of update.ini is
            // written with here.
            using (MD5 md5 = MD5.Create())
                return BitConverter.ToString(md5.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>A launcher folder whose ini points at a served folder on port.</summary>
        static Config Launcher(string dir, int port)
        {
            string ini = Path.Combine(dir, "game_client.ini");
            // The ini is changed on disk before Config.Load so that the loaded config sees the
            // test server's address.
            Ini.Set(ini, "game", "update", "http://127.0.0.1:" + port + "/update.ini");
            return Config.Load(ini);
        }

        static void Update(Config cfg, string dir)
        {
            Updater u = new Updater(cfg, dir);
            u.RunAsync();
            Temp.WaitDone(u);
        }

        [Fact]
        public void UpdatesIntoANewPakThenFetchesOnlyWhatChanged()
        {
            string dir = Temp.Folder();
            string served = Path.Combine(dir, "served");
            Directory.CreateDirectory(Path.Combine(served, "ui_texture"));
            File.WriteAllText(Path.Combine(served, "update.ini"), "[game]\nversion=2.0\n");
            byte[] exe = Encoding.ASCII.GetBytes("client v1");
            byte[] dds = new byte[5000];
            File.WriteAllBytes(Path.Combine(served, "client.exe"), exe);
            File.WriteAllBytes(Path.Combine(served, "ui_texture", "wx_logo1.dds"), dds);
            int port = Temp.FreePort();
            string pak = Path.Combine(dir, "game_client.pak");
            using (new UpdateServer.Server(served, port))
            {
                Config cfg = Launcher(dir, port);
                // First run: update.ini has no [files] section and the pak does not exist yet, so
                // both served files must end up in a new pak, and the version becomes 2.0 both in
                // memory and in the ini.
                Update(cfg, dir);
                Assert.Equal(exe, PakReader.ReadFile(pak, "client.exe"));
                Assert.Equal(dds, PakReader.ReadFile(pak, "ui_texture\\wx_logo1.dds"));
                Assert.Equal("2.0", cfg.LocalVersion);
                Assert.Equal("2.0", Config.Load(cfg.FilePath).LocalVersion);
                // The _update folder under dir must be gone after a finished update.
                Assert.False(Directory.Exists(Path.Combine(dir, "_update")));

                // client.exe is still listed with its MD5 but no longer served: fetching it again
                // would fail the whole update.
                File.Delete(Path.Combine(served, "client.exe"));
                File.WriteAllText(Path.Combine(served, "update.ini"), "[game]\nversion=2.1\n[files]\nclient.exe=" + Md5(exe) + "\n");
                // Changing one of the 5000 bytes gives the texture a new MD5, so it must be
                // fetched again, while the MD5 listed for client.exe still matches the pak.
                dds[0] = 7;
                File.WriteAllBytes(Path.Combine(served, "ui_texture", "wx_logo1.dds"), dds);
                Update(cfg, dir);
                Assert.Equal(exe, PakReader.ReadFile(pak, "client.exe"));
                Assert.Equal(dds, PakReader.ReadFile(pak, "ui_texture\\wx_logo1.dds"));
                Assert.Equal("2.1", Config.Load(cfg.FilePath).LocalVersion);
            }
        }

        [Fact]
        public void ServerDownLeavesPakAndVersionAlone()
        {
            string dir = Temp.Folder();
            string pak = Path.Combine(dir, "game_client.pak");
            Directory.CreateDirectory(Path.Combine(dir, "old"));
            File.WriteAllText(Path.Combine(dir, "old", "client.exe"), "old");
            PakMerger.Merge(pak, Path.Combine(dir, "old"), null);
            byte[] before = File.ReadAllBytes(pak);
            Config cfg = Launcher(dir, Temp.FreePort());
            Update(cfg, dir);
            Assert.Equal(before, File.ReadAllBytes(pak));
            // No server listens on the fresh port, so the update fails; the pak bytes and the
            // sample ini's version 1.0.0 must stay as they were, even though WaitDone still needs
            // progress to reach 100.
            Assert.Equal("1.0.0", Config.Load(cfg.FilePath).LocalVersion);
        }

        [Fact]
        public void RefreshServersKeepsTheSelectedServerByName()
        {
            string dir = Temp.Folder();
            string served = Path.Combine(dir, "served");
            Directory.CreateDirectory(served);
            // Each [server] entry is pipe-separated, with the name first and the port third, as
            // the assertions on Name and Port show.
            File.WriteAllText(Path.Combine(served, "update.ini"), "[server]\n1=新区|h|9|火爆\n2=碧落二区|h|8|正常\n");
            int port = Temp.FreePort();
            using (new UpdateServer.Server(served, port))
            {
                Config cfg = Launcher(dir, port);
                cfg.Selected = 2;
                Updater u = new Updater(cfg, dir);
                u.RefreshServers();
                Assert.True(u.ServersRefreshed);
                // ServersRefreshed is true once after a refresh and false when read again, so
                // reading it clears it.
                Assert.False(u.ServersRefreshed);
                Assert.Equal(2, cfg.Servers.Count);
                Assert.Equal("新区", cfg.Servers[0].Name);
                Assert.Equal("8", cfg.Servers[1].Port);
                Assert.Equal(2, cfg.Selected);

                // A list without servers changes nothing.
                File.WriteAllText(Path.Combine(served, "update.ini"), "[game]\nversion=3\n");
                u.RefreshServers();
                Assert.False(u.ServersRefreshed);
                Assert.Equal(2, cfg.Servers.Count);
            }
        }
    }
}
