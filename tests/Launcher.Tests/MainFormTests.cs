using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using MineFen;
using Xunit;

namespace Launcher.Tests
{
    /// <summary>Window tests: run under xvfb-run.</summary>
    public class MainFormTests
    {
        /// <summary>A window over a copy of the sample ini in dir, with no update server.</summary>
        static MainForm Open(string dir, out Config cfg)
        {
            string ini = Path.Combine(dir, "game_client.ini");
            Ini.Set(ini, "game", "update", "");
            Ini.Set(ini, "game", "notice", "");
            cfg = Config.Load(ini);
            MainForm form = new MainForm(cfg);
            // The test host's exe lies elsewhere; the launcher's folder is dir.
            Temp.Field("baseDir").SetValue(form, dir);
            form.Show();
            return form;
        }

        /// <summary>Runs the update (none is configured) and the timer tick that takes it to 100%.</summary>
        static void FinishUpdate(MainForm form)
        {
            form.StartUpdateCheck();
            Temp.WaitDone((Updater)Temp.Field("updater").GetValue(form));
            Temp.Call(form, "OnTick", form, EventArgs.Empty);
            Assert.Equal(100, (int)Temp.Field("progress").GetValue(form));
        }

        [Fact]
        public void ClickOnTheSecondServerSavesItEncrypted()
        {
            string dir = Temp.Folder();
            string ini = Path.Combine(dir, "game_client.ini");
            File.WriteAllBytes(ini, IniCrypto.Encrypt(File.ReadAllBytes(ini)));
            Config cfg;
            using (MainForm form = Open(dir, out cfg))
            {
                Rectangle row = ((Rectangle[])Temp.Field("serverRects").GetValue(form))[1];
                Temp.Call(form, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, row.X + 5, row.Y + 5, 0));
                Assert.Equal(2, cfg.Selected);
            }
            Assert.True(IniCrypto.IsEncrypted(File.ReadAllBytes(ini)));
            Assert.Equal(2, Config.Load(ini).Selected);
        }

        [Fact]
        public void EnterButtonLightsUpAtFullProgress()
        {
            Config cfg;
            using (MainForm form = Open(Temp.Folder(), out cfg))
            {
                Rectangle enter = (Rectangle)Temp.Field("enterRect").GetValue(form);
                // Above the caption, inside the inner fill.
                Point p = new Point(enter.X + enter.Width / 2, enter.Y + 3);
                Color before, after;
                using (Bitmap b = new Bitmap(800, 450))
                {
                    form.DrawToBitmap(b, new Rectangle(0, 0, 800, 450));
                    before = b.GetPixel(p.X, p.Y);
                }
                FinishUpdate(form);
                using (Bitmap b = new Bitmap(800, 450))
                {
                    form.DrawToBitmap(b, new Rectangle(0, 0, 800, 450));
                    after = b.GetPixel(p.X, p.Y);
                }
                Assert.NotEqual(before, after);
                Assert.True(after.R > after.B + 40, "lit button is warm: " + after);
            }
        }

        [Fact]
        public void WindowWithoutServersStillPaints()
        {
            string dir = Temp.Folder();
            string ini = Path.Combine(dir, "game_client.ini");
            File.WriteAllText(ini, File.ReadAllText(ini).Split(new[] { "[server]" }, StringSplitOptions.None)[0]);
            Config cfg;
            using (MainForm form = Open(dir, out cfg))
            using (Bitmap b = new Bitmap(800, 450))
                form.DrawToBitmap(b, new Rectangle(0, 0, 800, 450));
            Assert.Empty(cfg.Servers);
        }

        [Fact]
        public void EmptyNoticeCarriesTheGameName()
        {
            string dir = Temp.Folder();
            Assert.Contains("仙途", NoticeHtml.BuildEmpty(Config.Load(Path.Combine(dir, "game_client.ini"))));
        }

        [Fact]
        public void ServiceButtonShowsThePictureFromThePak()
        {
            string dir = Temp.Folder();
            Directory.CreateDirectory(Path.Combine(dir, "pack", "ui_texture"));
            File.WriteAllBytes(Path.Combine(dir, "pack", "ui_texture", "wx_logo1.dds"), PakAndDdsTests.TinyDds());
            PakMerger.Merge(Path.Combine(dir, "game_client.pak"), Path.Combine(dir, "pack"), null);
            Config cfg;
            using (MainForm form = Open(dir, out cfg))
            {
                Rectangle service = ((Rectangle[])Temp.Field("menuRects").GetValue(form))[3];
                Temp.Call(form, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, service.X + 5, service.Y + 5, 0));
                Form popup = Assert.Single(form.OwnedForms);
                Assert.Equal(new Size(180, 90), popup.Controls.OfType<PictureBox>().Single().Size);
                Temp.Call(popup.Controls.OfType<Label>().Single(), "OnClick", EventArgs.Empty);
                Assert.True(popup.IsDisposed);
            }
        }

        [Fact]
        public void DragOnTheBackgroundKeepsTheWindowAndEscapeClosesIt()
        {
            Config cfg;
            using (MainForm form = Open(Temp.Folder(), out cfg))
            {
                // Goes to user32's ReleaseCapture and SendMessage (on Linux, stubs/user32.c).
                Temp.Call(form, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 100, 300, 0));
                Assert.False((bool)Temp.Field("closing").GetValue(form));
                Temp.Call(form, "OnKeyDown", form, new KeyEventArgs(Keys.Escape));
                Assert.True((bool)Temp.Field("closing").GetValue(form));
            }
        }

        [Fact]
        public void EnterStartsTheClientPackedInThePak()
        {
            string dir = Temp.Folder();
            string served = Path.Combine(dir, "pack");
            Directory.CreateDirectory(served);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "client.exe"), Path.Combine(served, "client.exe"));
            PakMerger.Merge(Path.Combine(dir, "game_client.pak"), served, null);
            Directory.Delete(served, true);
            Config cfg;
            MainForm form = Open(dir, out cfg);
            cfg.Selected = 2;
            FinishUpdate(form);
            Temp.Call(form, "OnKeyDown", form, new KeyEventArgs(Keys.Enter));
            Assert.True((bool)Temp.Field("closing").GetValue(form));

            string log = Path.Combine(dir, "client.log");
            for (int i = 0; i < 200 && !File.Exists(log); i++) Thread.Sleep(50);
            Thread.Sleep(200);
            Assert.True(File.Exists(Path.Combine(dir, "_runtime", "client.exe")));
            Assert.StartsWith("args=127.0.0.1 7002 碧落二区\n", File.ReadAllText(log));
        }
    }
}
