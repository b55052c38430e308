/*
 * Runs a borderless launcher window that draws everything itself: a cached background and figure,
 * a notice panel hosting a web browser, a server list, menu buttons, a progress bar and an enter
 * button, all hit-tested against rectangles computed in LayoutRects. StartUpdateCheck creates an
 * Updater, and a 40 ms timer polls its Progress and animates the bar. When progress reaches 100,
 * the timer reloads the config, keeps the chosen server by name and starts a background server
 * refresh; a later tick sees that refresh finish and redoes the layout. Painting and mouse
 * handlers share the rectangles and hover fields, so the layout must exist before any paint or hit
 * test. Starting the game tries a client extracted from the pak, the plain name, a local file and
 * then a registered URL protocol, in that order.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace MineFen {
    /// <summary>
    /// Only the notice browser is a real child control, so clicks are routed by testing the stored
    /// rectangles rather than by control events.
    /// </summary>
    sealed class MainForm : Form {
        /// <summary>
        /// Shared configuration object, also handed to Updater; OnTick replaces its Menus, and
        /// sometimes its Servers, after an update, so indexes are only valid against the current
        /// layout.
        /// </summary>
        Config cfg;
        /// <summary>
        /// Folder of the running executable; the pak, the _runtime extraction folder, local client
        /// lookups and started processes all resolve against it.
        /// </summary>
        string baseDir;
        /// <summary>
        /// Decoded once in the constructor; either may be null when the resource is missing, and
        /// the drawing code then falls back to gradients or skips the figure.
        /// </summary>
        Image bg, hero;
        /// <summary>
        /// Client-pixel layout for the fixed 800x450 window, filled by LayoutRects; drawing and hit
        /// testing both read these, so moving one moves both the visual and the clickable area.
        /// </summary>
        Rectangle frameRect, noticeRect, serverRect, bottomRect, enterRect, closeRect, minRect;
        /// <summary>
        /// Parallel to cfg.Menus and to the first rows of cfg.Servers: index i here is index i
        /// there, and serverRects may be shorter than the server list.
        /// </summary>
        Rectangle[] menuRects, serverRects;
        /// <summary>
        /// Progress track placed between the bottom status text and the enter button, derived from
        /// bottomRect and enterRect.
        /// </summary>
        Rectangle barRect;
        WebBrowser browser;
        /// <summary>
        /// One-shot pass flag: set just before LoadNotice navigates so the next Navigating event
        /// goes through, then cleared by the handler.
        /// </summary>
        bool allowOwnNav;

        Timer uiTimer;
        /// <summary>
        /// Phase of the moving shine on the progress bar; grows by 0.05 per tick only while
        /// working.
        /// </summary>
        float anim;
        /// <summary>
        /// Percentage 0..100 shown by the bar; 100 or more enables the enter button, the Enter key
        /// and the hand cursor over it.
        /// </summary>
        int progress;
        /// <summary>
        /// True from StartUpdateCheck until progress first reaches 100; while false the timer
        /// neither advances anim nor reads updater progress.
        /// </summary>
        bool working;
        int startTicks;
        /// <summary>
        /// Index of the hovered menu button or server row, -1 when none; used for hover colors and
        /// compared with old values to decide on a repaint.
        /// </summary>
        int hoverMenu = -1, hoverServer = -1;
        bool hoverEnter, hoverClose, hoverMin;
        /// <summary>
        /// Makes the closing handler run its cleanup once.
        /// </summary>
        bool closing;
        /// <summary>
        /// Background plus figure rendered once at window size, so each paint blits one bitmap
        /// instead of redoing the gradient and image work.
        /// </summary>
        Bitmap bgCache;
        /// <summary>
        /// Null until StartUpdateCheck; every use checks for null.
        /// </summary>
        Updater updater;

        /// <summary>
        /// Together with SendMessage below, starts a native window drag from the borderless form;
        /// releasing the capture the form took on mouse down lets Windows handle the synthesized
        /// caption press.
        /// </summary>
        [DllImport("user32.dll")]
        static extern bool ReleaseCapture();
        [DllImport("user32.dll")]
        static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);

        /// <summary>
        /// Order matters: ClientSize must be set before the background cache is built at that size,
        /// and LayoutRects must run before CreateBrowser, which positions the browser inside
        /// noticeRect, and before any paint or mouse event reads the rectangles.
        /// </summary>
        public MainForm(Config config) {
            cfg = config;
            baseDir = Path.GetDirectoryName(Application.ExecutablePath);
            Text = cfg.WindowTitle;
            // 无边框窗口，固定 800x450 客户区
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(800, 450);
            BackColor = Color.FromArgb(16, 8, 5);
            DoubleBuffered = true;
            // UserPaint with AllPaintingInWmPaint and double buffering puts all drawing in one
            // buffered OnPaint pass, which together with the empty OnPaintBackground avoids
            // flicker and unpainted edges.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // Lets the form's KeyDown see Escape and Enter before the focused child control
            // handles them.
            KeyPreview = true;

            // 图标
            Icon = LoadAppIcon();

            // 内嵌背景与人物图
            bg = LoadEmbeddedImage("bg_immortal.jpg");
            // LoadEmbeddedImage copies both images out of their resource streams, so no stream
            // stays open here.
            hero = LoadEmbeddedImage("hero_yujian_cut.png");

            LayoutRects();
            bgCache = BuildBackgroundCache();

            CreateBrowser();
            CreateMenus();

            uiTimer = new Timer();
            // 40 ms gives 25 ticks per second; with anim stepping 0.05 and the shine using anim *
            // 0.35, one sweep of the highlight takes about 57 ticks, a little over two seconds.
            uiTimer.Interval = 40;
            uiTimer.Tick += OnTick;
            uiTimer.Start();

            MouseDown += OnFormMouseDown;
            MouseMove += OnFormMouseMove;
            MouseUp += OnFormMouseUp;
            MouseClick += OnFormMouseClick;
            KeyDown += OnKeyDown;
            FormClosing += OnFormClosing;
        }

        /// <summary>
        /// Tries the resource name prefixed with the assembly name, then the bare name, then the
        /// icon associated with the executable; any failure moves on to the next source, and null
        /// is returned if none works.
        /// </summary>
        Icon LoadAppIcon() {
            try {
                Assembly asm = Assembly.GetExecutingAssembly();
                using (Stream s = asm.GetManifestResourceStream(asm.GetName().Name + ".launcher.ico"))
                    if (s != null) return new Icon(s);
                using (Stream s = asm.GetManifestResourceStream("launcher.ico"))
                    if (s != null) return new Icon(s);
            } catch { }
            try {
                Icon ico = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
                if (ico != null) return ico;
            } catch { }
            return null;
        }

        /// <summary>
        /// Uses the same two-name lookup as the icon. Image.FromStream needs its stream open for
        /// the image's lifetime, so the decoded image is copied into a new Bitmap and both the
        /// stream and the temporary image are disposed.
        /// </summary>
        static Image LoadEmbeddedImage(string name) {
            try {
                Assembly asm = Assembly.GetExecutingAssembly();
                using (Stream s = asm.GetManifestResourceStream(asm.GetName().Name + "." + name))
                    if (s != null) using (Image img = Image.FromStream(s)) return new Bitmap(img);
                using (Stream s = asm.GetManifestResourceStream(name))
                    if (s != null) using (Image img = Image.FromStream(s)) return new Bitmap(img);
            } catch { }
            return null;
        }

        /// <summary>
        /// Looks the name up in game_client.pak first; an exception or an empty result falls
        /// through to the embedded resources, and then to null.
        /// </summary>
        Image LoadPakImage(string name) {
            try {
                byte[] data = PakReader.ReadFile(Path.Combine(baseDir, "game_client.pak"), name);
                if (data != null && data.Length > 0) return DecodeImage(data, name);
            } catch { }
            try {
                Assembly asm = Assembly.GetExecutingAssembly();
                string res = asm.GetName().Name + "." + name;
                using (Stream s = asm.GetManifestResourceStream(res))
                    if (s != null) using (Image img = Image.FromStream(s)) return new Bitmap(img);
                using (Stream s = asm.GetManifestResourceStream(name))
                    if (s != null) using (Image img = Image.FromStream(s)) return new Bitmap(img);
            } catch { }
            return null;
        }

        /// <summary>
        /// Only a .dds suffix, compared case-insensitively, goes to Dds.Load; everything else goes
        /// through GDI+. The MemoryStream is left open because the returned Image reads from it.
        /// </summary>
        static Image DecodeImage(byte[] data, string name) {
            if (name != null && name.EndsWith(".dds", StringComparison.OrdinalIgnoreCase))
                return Dds.Load(data);
            return Image.FromStream(new MemoryStream(data));
        }

        /// <summary>
        /// Recomputes every hit and draw rectangle from the current menu and server counts; OnTick
        /// calls it again whenever those lists may have changed.
        /// </summary>
        void LayoutRects() {
            // 界面几何：中间是公告，右侧是服务器列表，底部是更新条
            frameRect = new Rectangle(8, 8, 784, 434);
            noticeRect = new Rectangle(203, 75, 380, 293);
            serverRect = new Rectangle(594, 75, 190, 293);
            bottomRect = new Rectangle(48, 390, 712, 43);
            enterRect = new Rectangle(630, 393, 130, 38);
            closeRect = new Rectangle(770, 14, 18, 16);
            minRect = new Rectangle(750, 14, 18, 16);
            // 顶部菜单按钮
            int n = cfg.Menus.Count;
            menuRects = new Rectangle[n];
            int w = 88, gap = 5, h = 26;
            // 按钮向右依次排列，末钮右边缘固定在 712 处。
            int tw = n * w + (n - 1) * gap;
            // With four menus tw = 4*88 + 3*5 = 367, so sx = 345 and the buttons start at 345,
            // 438, 531 and 624. With no menus the array is empty and these values go unused.
            int sx = 742 - tw - 30;
            for (int i = 0; i < n; i++) {
                menuRects[i] = new Rectangle(sx + i * (w + gap), 31, w, h);
            }
            int ns = cfg.Servers.Count;
            int serverRowH = 45;
            // (293 - 44 - 34) / 45 = 4 with the current serverRect, so at most four rows fit
            // between the 44 px title area and the 34 px footer. Servers beyond that count get no
            // rectangle and are neither drawn nor clickable.
            int visServers = (serverRect.Height - 44 - 34) / serverRowH;
            if (visServers < 1) visServers = 1;
            if (ns > visServers) ns = visServers;
            serverRects = new Rectangle[ns];
            // Rows start 44 px below the panel top and step 45 px with a height of 39, leaving a 6
            // px gap; row 0 spans y 119 to 158.
            for (int i = 0; i < ns; i++)
                serverRects[i] = new Rectangle(serverRect.Left + 10, serverRect.Top + 44 + i * serverRowH,
                    serverRect.Width - 20, 39);
            // With the current numbers the bar starts at x 140, y 407 and is 630 - 74 - 140 = 416
            // px wide, leaving 74 px before the enter button for the percentage text.
            barRect = new Rectangle(bottomRect.Left + 92, bottomRect.Top + 17, enterRect.Left - 74 - (bottomRect.Left + 92), 14);
        }

        /// <summary>
        /// Places the browser 12 px inside noticeRect and 40 px below its top, so the painted title
        /// and divider stay visible above it. It turns off the context menu, shortcuts, drop and
        /// script error dialogs, and routes navigation through OnBrowserNavigating.
        /// </summary>
        void CreateBrowser() {
            browser = new WebBrowser();
            browser.Location = new Point(noticeRect.Left + 12, noticeRect.Top + 40);
            browser.Size = new Size(noticeRect.Width - 24, noticeRect.Height - 50);
            browser.ScrollBarsEnabled = false;
            browser.AllowWebBrowserDrop = false;
            browser.IsWebBrowserContextMenuEnabled = false;
            browser.WebBrowserShortcutsEnabled = false;
            browser.ScriptErrorsSuppressed = true;
            browser.BackColor = Color.FromArgb(20, 10, 6);
            browser.Navigating += OnBrowserNavigating;
            Controls.Add(browser);
            LoadNotice();
        }

        void OnBrowserNavigating(object sender, WebBrowserNavigatingEventArgs e) {
            // The launcher's own navigation passes once. Any later http or https navigation, such
            // as a clicked link in the notice, is cancelled and handed to the system's default
            // handler.
            if (allowOwnNav) { allowOwnNav = false; return; }
            string u = e.Url != null ? e.Url.ToString() : "";
            if (u.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || u.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) {
                e.Cancel = true;
                OpenUrl(u);
            }
            // about:blank / javascript: 等内部导航放行，避免出现“此页无效”
        }

        internal void LoadNotice() {
            string u = (cfg.NoticeUrl ?? "").Trim();
            if (u.Length == 0) {
                browser.DocumentText = NoticeHtml.BuildEmpty(cfg);
                return;
            }
            if (u.IndexOf("://") < 0)
                u = "http://" + u;
            // 公告页面也打时间戳防缓存
            u = u + (u.IndexOf('?') >= 0 ? "&" : "?") + "t=" + Environment.TickCount;
            // Must be set right before Navigate so that the Navigating event this raises is not
            // cancelled by OnBrowserNavigating.
            allowOwnNav = true;
            browser.Navigate(u);
        }

        void CreateMenus() {
            // 按钮在 OnPaint 中绘制（鼠标事件由表单处理）。
        }

        // 整块自绘背景，避免出现漏光白边
        protected override void OnPaintBackground(PaintEventArgs e) {
            // 整块自绘，不调用基类
        }

        /// <summary>
        /// Paints back to front: cached background, top bar with both panels, bottom bar with the
        /// enter button, window buttons, and then the border so it sits above everything.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;

            // The cache is built in the constructor; the direct drawing path runs only when it is
            // null.
            if (bgCache != null) g.DrawImageUnscaled(bgCache, 0, 0);
            else {
                DrawBackground(g);
                DrawHero(g);
            }
            // 顶栏（含公告与服务器面板）、底栏、窗口按钮、外框
            DrawTopBar(g);
            DrawBottom(g);
            DrawWindowButtons(g);
            DrawBorderLine(g);
        }

        void DrawBorderLine(Graphics g) {
            // Width and height are one less because DrawRectangle covers one pixel more than its
            // size, which keeps the line on the outermost client pixels.
            Rectangle r = new Rectangle(0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
            using (LinearGradientBrush lb = new LinearGradientBrush(
                       new Rectangle(0, 0, ClientSize.Width, ClientSize.Height),
                       Color.FromArgb(215, 255, 205, 140),
                       Color.FromArgb(150, 130, 45, 15), 90)) {
                using (Pen pen = new Pen(lb, 1)) {
                    pen.Alignment = PenAlignment.Inset;
                    g.DrawRectangle(pen, r);
                }
            }
        }

        /// <summary>
        /// Renders the static layers once at the current ClientSize; the window is fixed at
        /// 800x450, so the cache is not rebuilt.
        /// </summary>
        Bitmap BuildBackgroundCache() {
            Bitmap bmp = new Bitmap(ClientSize.Width, ClientSize.Height);
            using (Graphics g = Graphics.FromImage(bmp)) {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                DrawBackground(g);
                DrawHero(g);
            }
            return bmp;
        }

        /// <summary>
        /// With the background image, scales it to cover the client area and darkens it with two
        /// vertical gradients, one heavier at the top and one at the bottom; without it, a plain
        /// dark gradient is used. The diagonal lines and the two warm glows in the top-left corner
        /// are drawn in both cases.
        /// </summary>
        void DrawBackground(Graphics g) {
            Rectangle full = new Rectangle(0, 0, ClientSize.Width, ClientSize.Height);
            if (bg != null) {
                Ui.DrawImageCover(g, bg, full);
                // 叠加两层暗色渐变
                using (LinearGradientBrush gb = new LinearGradientBrush(full,
                        Color.FromArgb(118, 18, 8, 4), Color.FromArgb(30, 18, 8, 4), 90)) {
                    g.FillRectangle(gb, full);
                }
                using (LinearGradientBrush vb = new LinearGradientBrush(full,
                        Color.FromArgb(32, 16, 6, 3), Color.FromArgb(168, 16, 6, 3), 90)) {
                    g.FillRectangle(vb, full);
                }
            } else {
                using (LinearGradientBrush gb = new LinearGradientBrush(full,
                        Color.FromArgb(30, 14, 8), Color.FromArgb(16, 8, 5), 165)) {
                    g.FillRectangle(gb, full);
                }
            }
            // 斜纹装饰
            using (Pen p = new Pen(Color.FromArgb(10, 255, 150, 80), 1)) {
                // Starting x at minus the client height lets the 45-degree lines, each running
                // from (x, bottom) to (x + height, top), also cover the lower-left triangle; the
                // lines are 9 px apart.
                for (int x = -ClientSize.Height; x < ClientSize.Width; x += 9)
                    g.DrawLine(p, x, ClientSize.Height, x + ClientSize.Height, 0);
            }
            // 暖光球
            Rectangle orb = new Rectangle(0, 0, 360, 140);
            using (GraphicsPath path = new GraphicsPath()) {
                path.AddEllipse(orb);
                using (PathGradientBrush pb = new PathGradientBrush(path)) {
                    pb.CenterPoint = new PointF(40, 40);
                    pb.CenterColor = Color.FromArgb(95, 255, 150, 60);
                    pb.SurroundColors = new Color[] { Color.FromArgb(0, 255, 150, 60) };
                    g.FillPath(pb, path);
                }
            }
            using (GraphicsPath path = new GraphicsPath()) {
                path.AddEllipse(new Rectangle(20, 0, 260, 90));
                using (PathGradientBrush pb = new PathGradientBrush(path)) {
                    pb.CenterPoint = new PointF(60, 18);
                    pb.CenterColor = Color.FromArgb(75, 255, 180, 80);
                    pb.SurroundColors = new Color[] { Color.FromArgb(0, 255, 180, 80) };
                    g.FillPath(pb, path);
                }
            }
        }

        /// <summary>
        /// Scales the figure to a height of 500 px, keeping its aspect ratio: a 400x800 source
        /// gives pw = 250. The rectangle starts at x -75 and y 448 - 500 - 30 = -82, so the figure
        /// is cut off at the left and top. Two soft glows are drawn behind it and a foot glow over
        /// its lower edge.
        /// </summary>
        void DrawHero(Graphics g) {
            if (hero == null) return;
            int ph = 500;
            int pw = hero.Width * ph / hero.Height;
            Rectangle r = new Rectangle(-75, 448 - ph - 30, pw, ph);
            using (GraphicsPath path = new GraphicsPath()) {
                path.AddEllipse(r.Left + pw / 2 - pw * 3 / 5, r.Top + ph / 9, pw * 6 / 5, ph * 3 / 4);
                using (PathGradientBrush pb = new PathGradientBrush(path)) {
                    pb.CenterColor = Color.FromArgb(52, 255, 150, 50);
                    pb.SurroundColors = new Color[] { Color.FromArgb(0, 255, 150, 50) };
                    g.FillPath(pb, path);
                }
            }
            using (GraphicsPath path = new GraphicsPath()) {
                path.AddEllipse(r.Left + pw / 2 - pw / 3, r.Top + ph / 5, pw * 2 / 3, ph / 2);
                using (PathGradientBrush pb = new PathGradientBrush(path)) {
                    pb.CenterColor = Color.FromArgb(95, 255, 185, 85);
                    pb.SurroundColors = new Color[] { Color.FromArgb(0, 255, 185, 85) };
                    g.FillPath(pb, path);
                }
            }
            g.DrawImage(hero, r, 0, 0, hero.Width, hero.Height, GraphicsUnit.Pixel);
            // 底部脚光
            using (GraphicsPath path = new GraphicsPath()) {
                path.AddEllipse(r.Left + pw / 2 - 118, r.Bottom - 30, 236, 38);
                using (PathGradientBrush pb = new PathGradientBrush(path)) {
                    pb.CenterColor = Color.FromArgb(90, 255, 160, 60);
                    pb.SurroundColors = new Color[] { Color.FromArgb(0, 255, 160, 60) };
                    g.FillPath(pb, path);
                }
            }
        }

        // 顶栏：只有投影文字，无框，游戏名金色渐变
        void DrawTopBar(Graphics g) {
            // 透明顶栏，不再有暗色背板
            Rectangle r = new Rectangle(0, 0, ClientSize.Width, 68);
            // Fades from a dark translucent color at the top to transparent at 68 px.
            using (LinearGradientBrush fade = new LinearGradientBrush(r,
                    Color.FromArgb(170, 32, 10, 5), Color.FromArgb(0, 32, 10, 5), 90)) {
                g.FillRectangle(fade, r);
            }
            // 金色顶边
            using (LinearGradientBrush sheen = new LinearGradientBrush(
                       new Rectangle(0, 0, ClientSize.Width, 4),
                       Color.FromArgb(100, 255, 170, 80), Color.FromArgb(0, 255, 170, 80), 90))
                g.FillRectangle(sheen, 0, 0, ClientSize.Width, 4);

            // 游戏名（左上）
            StringFormat sf = new StringFormat();
            // One StringFormat serves the title and all menu labels; the menu loop sets it to
            // Center and back to Near for each button, and it is disposed after the loop.
            sf.Alignment = StringAlignment.Near;
            sf.LineAlignment = StringAlignment.Center;
            Rectangle gameRect = new Rectangle(10, 4, 320, 64);
            // Draws the name four times in the same font: a dark shadow offset by (1, 4), a dark
            // red layer offset by (0, 2), the main gold gradient, and a translucent highlight
            // whose gradient runs over a 24 px band from y 8.
            using (Font f = Ui.F(Ui.Xing, 39, FontStyle.Bold)) {
                // 阴影
                using (SolidBrush sb = new SolidBrush(Color.FromArgb(170, 30, 5, 0))) {
                    Rectangle s = gameRect;
                    s.Offset(1, 4);
                    g.DrawString(cfg.GameName, f, sb, s, sf);
                }
                // 厚重暗红下层
                using (SolidBrush sb = new SolidBrush(Color.FromArgb(150, 85, 22, 4))) {
                    Rectangle s = gameRect;
                    s.Offset(0, 2);
                    g.DrawString(cfg.GameName, f, sb, s, sf);
                }
                // 金色渐变（上亮下深橙红）
                using (LinearGradientBrush gb = new LinearGradientBrush(gameRect,
                        Color.FromArgb(255, 250, 236), Color.FromArgb(196, 86, 22), 90)) {
                    g.DrawString(cfg.GameName, f, gb, gameRect, sf);
                }
                // 顶部高光
                using (LinearGradientBrush hl = new LinearGradientBrush(
                        new Rectangle(gameRect.X, gameRect.Y + 4, gameRect.Width, 24),
                        Color.FromArgb(90, 255, 255, 244), Color.FromArgb(0, 255, 255, 244), 90)) {
                    g.DrawString(cfg.GameName, f, hl, gameRect, sf);
                }
            }

            // 字下金横线 + 菱形
            using (LinearGradientBrush titleLine = new LinearGradientBrush(
                       new Rectangle(14, 60, 228, 2),
                       Color.FromArgb(225, Ui.GoldHi), Color.FromArgb(0, Ui.GoldHi), 0f)) {
                // Fades from nearly opaque to transparent along its 228 px length, ending beside
                // the diamond drawn between x 244 and 254.
                g.FillRectangle(titleLine, 14, 60, 228, 1);
            }
            using (SolidBrush dia = new SolidBrush(Color.FromArgb(235, Ui.GoldHi))) {
                Point[] diaP = { new Point(249, 56), new Point(254, 61), new Point(249, 66), new Point(244, 61) };
                g.FillPolygon(dia, diaP);
            }
            // 顶栏底边金线（左侧淡出、向右逐渐变亮）
            using (LinearGradientBrush line = new LinearGradientBrush(
                       new Rectangle(0, 66, ClientSize.Width, 1),
                       Color.FromArgb(0, Ui.Gold), Color.FromArgb(175, Ui.Gold), 0f)) {
                // Factors 0, 1, 0 at positions 0, 0.45, 1 make the line reach the full end color
                // at 45% of the width and return to the transparent start color at both ends.
                Blend b = new Blend(3);
                b.Positions = new float[] { 0f, 0.45f, 1f };
                b.Factors = new float[] { 0f, 1f, 0f };
                line.Blend = b;
                g.FillRectangle(line, 0, 66, ClientSize.Width, 1);
            }

            // 菜单按钮
            for (int i = 0; i < menuRects.Length; i++) {
                Rectangle r2 = menuRects[i];
                bool hot = i == hoverMenu;
                // Hover switches to brighter fill colors, adds a wide soft outline under the thin
                // one, and strengthens the highlight line drawn 1 px below the top edge.
                using (GraphicsPath path = Ui.Notch(r2, 7)) {
                    Color top = hot ? Color.FromArgb(180, 90, 35) : Color.FromArgb(72, 32, 14);
                    Color bot = hot ? Color.FromArgb(50, 20, 8) : Color.FromArgb(32, 14, 8);
                    using (LinearGradientBrush gb = new LinearGradientBrush(r2, top, bot, 90)) {
                        g.FillPath(gb, path);
                    }
                    if (hot) {
                        using (Pen p = new Pen(Color.FromArgb(85, Ui.GoldHi), 3)) g.DrawPath(p, path);
                    }
                    using (Pen p = new Pen(Color.FromArgb(hot ? 230 : 150, Ui.Gold), 1)) g.DrawPath(p, path);
                    // 内部高光
                    using (Pen p = new Pen(Color.FromArgb(hot ? 170 : 80, Ui.GoldHi), 1)) {
                        g.DrawLine(p, r2.Left + 9, r2.Top + 1, r2.Right - 2, r2.Top + 1);
                    }
                }
                using (Font f = Ui.F(Ui.Kai, 15.5f, FontStyle.Bold)) {
                    sf.Alignment = StringAlignment.Center;
                    string text = cfg.Menus[i].Text;
                    Rectangle tr = new Rectangle(r2.X, r2.Y + 2, r2.Width, r2.Height);
                    // A menu whose text equals this literal is drawn in gold through GlowText;
                    // every other label uses one solid brush that lightens on hover.
                    if (text == "赞助充值") {
                        // 赞助充值：醒目黄金色，带描边
                        Ui.GlowText(g, text, f, tr, sf, Color.FromArgb(255, 226, 120), Color.FromArgb(200, 146, 40));
                    } else {
                        using (SolidBrush sb = new SolidBrush(hot ? Color.FromArgb(255, 246, 235) : Ui.GoldHi)) {
                            g.DrawString(text, f, sb, tr, sf);
                        }
                    }
                    sf.Alignment = StringAlignment.Near;
                }
            }

            sf.Dispose();

            // 中部公告 + 服务器面板
            DrawNoticePanel(g);
            DrawServerPanel(g);
        }

        /// <summary>
        /// Draws only the frame, corner ticks, title and divider; the notice body is the WebBrowser
        /// placed over the rest of noticeRect.
        /// </summary>
        void DrawNoticePanel(Graphics g) {
            // 长方形公告面板（占满 203-583、75-368）
            using (LinearGradientBrush gb = new LinearGradientBrush(noticeRect,
                       Color.FromArgb(235, 46, 23, 13), Color.FromArgb(245, 34, 17, 10), 90))
                g.FillRectangle(gb, noticeRect);
            using (Pen p = new Pen(Color.FromArgb(170, Ui.Gold), 1))
                g.DrawRectangle(p, noticeRect);
            Ui.CornerTicks(g, noticeRect, 14);

            // 标题
            Rectangle tr = new Rectangle(noticeRect.Left, noticeRect.Top, noticeRect.Width, 40);
            using (Font f = Ui.F(Ui.Xing, 22, FontStyle.Bold)) {
                StringFormat sf = new StringFormat();
                sf.Alignment = StringAlignment.Center;
                sf.LineAlignment = StringAlignment.Center;
                Ui.GlowText(g, "最 新 公 告", f, tr, sf, Color.FromArgb(255, 240, 225), Color.FromArgb(200, 90, 30));
                sf.Dispose();
            }
            // 标题下分隔
            using (Pen p = new Pen(Color.FromArgb(70, Ui.Gold), 1)) {
                g.DrawLine(p, noticeRect.Left + 16, noticeRect.Top + 42, noticeRect.Right - 16, noticeRect.Top + 42);
            }
            // 公告内容由浏览器控件显示（见 CreateBrowser）
        }

        /// <summary>
        /// Draws the frame and title, one row per serverRects entry, and a footer naming the
        /// selected server. cfg.Selected is 1-based: row i is selected when i == Selected - 1, and
        /// 0 leaves every row unselected.
        /// </summary>
        void DrawServerPanel(Graphics g) {
            using (LinearGradientBrush gb = new LinearGradientBrush(serverRect,
                       Color.FromArgb(235, 44, 21, 12), Color.FromArgb(245, 32, 15, 9), 90))
                g.FillRectangle(gb, serverRect);
            using (Pen p = new Pen(Color.FromArgb(160, Ui.Gold), 1))
                g.DrawRectangle(p, serverRect);
            Ui.CornerTicks(g, serverRect, 12);

            // 自绘面板标题：选择服务器（避免系统 GroupBox 的灰色方块）
            StringFormat stf = new StringFormat();
            stf.Alignment = StringAlignment.Center;
            stf.LineAlignment = StringAlignment.Center;
            using (Font tf = Ui.F(Ui.Xing, 18f, FontStyle.Bold))
            using (SolidBrush tb = new SolidBrush(Ui.GoldHi)) {
                g.DrawString("选择服务器", tf, tb, new Rectangle(serverRect.Left, serverRect.Top + 8, serverRect.Width, 24), stf);
            }
            using (Pen p = new Pen(Color.FromArgb(70, Ui.Gold), 1))
                g.DrawLine(p, serverRect.Left + 12, serverRect.Top + 36, serverRect.Right - 12, serverRect.Top + 36);

            for (int i = 0; i < serverRects.Length; i++) {
                ServerDef s = cfg.Servers[i];
                Rectangle r = serverRects[i];
                bool isSel = (i == cfg.Selected - 1);
                bool hot = (i == hoverServer);
                // The selected color wins over hover; rows that are neither get a faint black
                // wash.
                using (SolidBrush rowBrush = new SolidBrush(
                           isSel ? Color.FromArgb(110, 180, 80, 30)
                           : hot ? Color.FromArgb(60, 150, 70, 30)
                           : Color.FromArgb(56, 0, 0, 0)))
                    g.FillRectangle(rowBrush, r);
                using (Pen p = new Pen(Color.FromArgb(isSel ? 180 : (hot ? 110 : 36), Ui.Gold), 1))
                    g.DrawRectangle(p, r);
                // The selected row also gets a bright left edge and a small arrow, and its name
                // shifts from x + 10 to x + 18 to clear the arrow.
                if (isSel) {
                    using (Pen p = new Pen(Color.FromArgb(230, 255, 190, 120), 2))
                        g.DrawLine(p, r.Left, r.Top + 4, r.Left, r.Bottom - 4);
                    using (SolidBrush triBrush = new SolidBrush(Ui.Gold)) {
                        GraphicsPath tri = new GraphicsPath();
                        tri.AddPolygon(new Point[] {
                            new Point(r.Left + 6, r.Top + r.Height / 2 - 4),
                            new Point(r.Left + 12, r.Top + r.Height / 2),
                            new Point(r.Left + 6, r.Top + r.Height / 2 + 4) });
                        g.FillPath(triBrush, tri);
                        tri.Dispose();
                    }
                }
                // 服务器名称 + 状态，均为无边框文字
                stf.Alignment = StringAlignment.Near;
                stf.LineAlignment = StringAlignment.Center;
                using (Font nf = Ui.F(Ui.Kai, 17, FontStyle.Bold)) {
                    using (SolidBrush nb = new SolidBrush(isSel
                            ? Color.FromArgb(255, 255, 218, 165) : Ui.Gold)) {
                        // Width r.Width - 48 keeps the name clear of the 24 px status badge placed
                        // 32 px from the row's right edge.
                        g.DrawString(s.Name, nf, nb, new Rectangle(r.Left + (isSel ? 18 : 10), r.Top, r.Width - 48, r.Height), stf);
                    }
                }
                DrawStatus(g, s.Status, new Rectangle(r.Right - 32, r.Top + 2, 24, r.Height - 4));
            }

            // 选中服务器信息（底部）
            if (cfg.Selected < 1 || cfg.Selected > cfg.Servers.Count) { stf.Dispose(); return; }
            // The check above returns early when Selected is outside 1..Count, so this index is
            // valid here even when the selected server has no visible row.
            ServerDef sel = cfg.Servers[cfg.Selected - 1];
            using (Pen p = new Pen(Color.FromArgb(60, Ui.Gold), 1))
                g.DrawLine(p, serverRect.Left + 10, serverRect.Bottom - 38, serverRect.Right - 10, serverRect.Bottom - 38);
            stf.Alignment = StringAlignment.Near;
            using (Font nf = Ui.F(Ui.Kai, 14.5f, FontStyle.Bold)) {
                using (SolidBrush nb = new SolidBrush(Ui.GoldHi)) {
                    g.DrawString("当前选中：" + sel.Name, nf, nb,
                        new Rectangle(serverRect.Left + 10, serverRect.Bottom - 34, serverRect.Width - 20, 20), stf);
                }
            }
            stf.Dispose();
        }

        /// <summary>
        /// Green is the default; one status literal switches to red, and the other to gold with
        /// dark text instead of white. Any other status keeps green with white text. The text is
        /// drawn vertically inside the narrow badge.
        /// </summary>
        void DrawStatus(Graphics g, string status, Rectangle r) {
            Color c1 = Color.FromArgb(74, 222, 128);
            Color c2 = Color.FromArgb(15, 122, 63);
            if (status == "火爆") { c1 = Color.FromArgb(255, 106, 94); c2 = Color.FromArgb(143, 15, 26); }
            else if (status == "正常") { c1 = Color.FromArgb(255, 215, 94); c2 = Color.FromArgb(184, 134, 11); }

            using (LinearGradientBrush badgeBrush = new LinearGradientBrush(r, c1, c2, 90)) {
                Ui.FillRoundRect(g, r, 4, badgeBrush);
            }
            using (Pen p = new Pen(Color.FromArgb(70, 255, 255, 255), 1)) {
                g.DrawRectangle(p, new Rectangle(r.Left + 1, r.Top + 1, r.Width - 3, r.Height - 3));
            }
            // 竖排状态文字
            Color tc = status == "正常" ? Color.FromArgb(20, 40, 70) : Color.White;
            using (Font f = Ui.F(Ui.Kai, 11.5f, FontStyle.Bold))
                Ui.VerticalText(g, status, f, r, tc, 0.84f);
        }

        void DrawBottom(Graphics g) {
            StringFormat sf = new StringFormat();
            sf.LineAlignment = StringAlignment.Center;
            sf.Alignment = StringAlignment.Near;

            // 状态文字放在进度条左侧
            string statusText = progress >= 100 ? "更新完成" : "正在更新";
            // The label switches to the finished wording and a lighter color once progress reaches
            // 100.
            using (Font f = Ui.F(Ui.Kai, 13f)) {
                using (SolidBrush sb = new SolidBrush(progress >= 100 ? Color.FromArgb(200, 255, 215, 160) : Ui.TextDim))
                    g.DrawString(statusText, f, sb, new Rectangle(bottomRect.Left, bottomRect.Top + 14, 84, 20), sf);
            }
            // 进度条槽 + 金框
            using (SolidBrush track = new SolidBrush(Color.FromArgb(150, 0, 0, 0)))
                g.FillRectangle(track, barRect);
            using (Pen p = new Pen(Color.FromArgb(90, Ui.Gold), 1))
                g.DrawRectangle(p, barRect);
            // 进度金带
            int fill = (int)((barRect.Width - 2) * progress / 100f);
            // The fill runs inside the 1 px frame: with the 416 px bar and progress 50, (416 - 2)
            // * 50 / 100 = 207 px. At 0 the fill, the shine and their brushes are skipped.
            if (fill > 0) {
                Rectangle fr = new Rectangle(barRect.Left + 1, barRect.Top + 1, fill, barRect.Height - 2);
                // The gradient spans the whole bar rather than just the filled part, so each x
                // position keeps its color as progress grows.
                using (LinearGradientBrush fb = new LinearGradientBrush(
                           new Rectangle(barRect.Left, barRect.Top, Math.Max(1, barRect.Width), barRect.Height),
                           Color.FromArgb(130, 60, 15), Color.FromArgb(210, 120, 35), 0f)) {
                    ColorBlend blend = new ColorBlend(3);
                    blend.Colors = new Color[] { Color.FromArgb(130, 60, 15), Color.FromArgb(210, 120, 35), Color.FromArgb(255, 215, 150) };
                    blend.Positions = new float[] { 0f, 0.72f, 1f };
                    fb.InterpolationColors = blend;
                    g.FillRectangle(fb, fr);
                }
                // 推进亮斑
                int shine = fr.Left + (int)((fr.Width + 60) * ((anim * 0.35f) % 1f)) - 30;
                // The shine moves from 30 px left of the fill to 30 px past its end as (anim *
                // 0.35) % 1 goes from 0 to 1; with a 207 px fill and a phase of 0.5 it starts at
                // fr.Left + 103.
                using (LinearGradientBrush sb = new LinearGradientBrush(
                           new Rectangle(shine, fr.Top, 40, fr.Height),
                           Color.FromArgb(0, 255, 220, 160), Color.FromArgb(150, 255, 220, 160), 0f)) {
                    ColorBlend b = new ColorBlend(3);
                    b.Colors = new Color[] { Color.FromArgb(0, 255, 220, 160), Color.FromArgb(160, 255, 220, 160), Color.FromArgb(0, 255, 220, 160) };
                    b.Positions = new float[] { 0f, 0.5f, 1f };
                    sb.InterpolationColors = b;
                    g.FillRectangle(sb, new Rectangle(shine, fr.Top, 40, fr.Height));
                }
            }
            // 百分比文字：位于进度条右侧
            sf.Alignment = StringAlignment.Far;
            // The percentage is right-aligned in the 44 px gap after the bar.
            using (Font f = Ui.F(Ui.Latin, 12, FontStyle.Bold)) {
                using (SolidBrush sb = new SolidBrush(Ui.Gold))
                    g.DrawString(progress.ToString() + "%", f, sb,
                        new Rectangle(barRect.Right, bottomRect.Top + 16, 44, 18), sf);
            }
            // 下载速度（更新进行中且有速度时显示）
            if (working && progress < 100 && updater != null && updater.SpeedKb > 0) {
                // The speed shows only while an update is running below 100% and the updater
                // reports a positive rate; NoClip lets the text extend outside its 13 px rectangle
                // under the bar.
                StringFormat tsf = new StringFormat();
                tsf.Alignment = StringAlignment.Far;
                tsf.LineAlignment = StringAlignment.Center;
                tsf.FormatFlags = StringFormatFlags.NoClip;
                using (Font f = Ui.F(Ui.Latin, 8.5f)) {
                    using (SolidBrush sb = new SolidBrush(Color.FromArgb(220, Ui.GoldHi)))
                        g.DrawString(updater.SpeedKb + " KB/s", f, sb,
                            new Rectangle(barRect.Right - 220, barRect.Bottom + 1, 210, 13), tsf);
                }
                tsf.Dispose();
            }
            // 版本号（左下）
            StringFormat vsf = new StringFormat();
            vsf.Alignment = StringAlignment.Near;
            vsf.LineAlignment = StringAlignment.Center;
            using (Font f = Ui.F(Ui.Latin, 9.5f)) {
                using (SolidBrush sb = new SolidBrush(Color.FromArgb(170, Ui.TextDim)))
                    g.DrawString("Ver " + cfg.LocalVersion, f, sb,
                        new Rectangle(16, 429, 200, 12), vsf);
            }
            vsf.Dispose();
            sf.Dispose();

            DrawEnterButton(g);
        }

        /// <summary>
        /// The button is active only at progress 100 or more. The outer chevron gets a four-stop
        /// gold gradient when active and flat gray otherwise; an inner chevron 2 px smaller gets a
        /// darker gradient that lightens on hover only when active.
        /// </summary>
        void DrawEnterButton(Graphics g) {
            bool active = (progress >= 100);
            Rectangle r = enterRect;
            using (GraphicsPath path = Ui.Chevron(r, 12)) {
                if (!active) {
                    using (SolidBrush b = new SolidBrush(Color.FromArgb(120, 90, 90, 90))) g.FillPath(b, path);
                    using (Pen p = new Pen(Color.FromArgb(120, 130, 130, 130), 1)) g.DrawPath(p, path);
                } else {
                    using (LinearGradientBrush gb = new LinearGradientBrush(r,
                               Color.FromArgb(255, 225, 170), Color.FromArgb(150, 60, 20), 45)) {
                        ColorBlend blend = new ColorBlend(4);
                        blend.Colors = new Color[] {
                            Color.FromArgb(255, 225, 170),
                            Color.FromArgb(230, 150, 60),
                            Color.FromArgb(150, 60, 20),
                            Color.FromArgb(255, 190, 90) };
                        blend.Positions = new float[] { 0f, 0.4f, 0.62f, 1f };
                        gb.InterpolationColors = blend;
                        g.FillPath(gb, path);
                    }
                }
            }
            // 内缘金边 + 按钮内暗橙渐变
            Rectangle inner = new Rectangle(r.Left + 2, r.Top + 2, r.Width - 4, r.Height - 4);
            using (GraphicsPath path = Ui.Chevron(inner, 11)) {
                Color c1 = active
                    ? (hoverEnter ? Color.FromArgb(200, 110, 40) : Color.FromArgb(170, 70, 25))
                    : Color.FromArgb(70, 70, 70);
                Color c2 = active
                    ? (hoverEnter ? Color.FromArgb(60, 22, 8) : Color.FromArgb(42, 15, 6))
                    : Color.FromArgb(42, 42, 42);
                using (LinearGradientBrush b = new LinearGradientBrush(inner, c1, c2, 90))
                    g.FillPath(b, path);
                using (Pen p = new Pen(Color.FromArgb(active ? 90 : 40, 255, 170, 90), 1))
                    g.DrawPath(p, path);
            }
            // 居中按钮文字
            StringFormat sf = new StringFormat();
            sf.Alignment = StringAlignment.Center;
            sf.LineAlignment = StringAlignment.Center;
            Rectangle tr = new Rectangle(r.X, r.Y + 2, r.Width, r.Height);
            using (Font f = Ui.F(Ui.Xing, 23f, FontStyle.Bold)) {
                using (SolidBrush sb = new SolidBrush(active ? Color.FromArgb(255, 248, 240) : Color.FromArgb(150, 160, 160, 160)))
                    g.DrawString("进入游戏", f, sb, tr, sf);
            }
            sf.Dispose();
        }

        void DrawWindowButtons(Graphics g) {
            DrawWinButton(g, minRect, hoverMin, "—");
            DrawWinButton(g, closeRect, hoverClose, "✕");
        }

        /// <summary>
        /// Hover adds a translucent fill, a gold border and a glyph 1 pt larger.
        /// </summary>
        void DrawWinButton(Graphics g, Rectangle r, bool hot, string glyph) {
            if (hot) {
                using (SolidBrush b = new SolidBrush(Color.FromArgb(70, 255, 150, 70))) g.FillRectangle(b, r);
                using (Pen p = new Pen(Color.FromArgb(180, Ui.Gold), 1)) g.DrawRectangle(p, r);
            }
            StringFormat sf = new StringFormat();
            sf.Alignment = StringAlignment.Center;
            sf.LineAlignment = StringAlignment.Center;
            using (Font f = Ui.F("Microsoft YaHei", hot ? 11f : 10f)) {
                using (SolidBrush b = new SolidBrush(hot ? Color.FromArgb(255, 246, 235) : Color.FromArgb(190, Ui.Gold)))
                    g.DrawString(glyph, f, b, r, sf);
            }
            sf.Dispose();
        }

        /// <summary>
        /// The server-refresh check comes before the working test, so a refresh that finishes after
        /// the update still triggers a new layout and a repaint.
        /// </summary>
        void OnTick(object sender, EventArgs e) {
            // 服务器列表刷新后需要重排并重绘
            if (updater != null && updater.ServersRefreshed) {
                LayoutRects();
                Invalidate();
            }
            if (!working) return;
            anim += 0.05f;
            if (updater != null) {
                // Only while an updater exists does progress follow updater.Progress, capped at
                // 100; the floor of 1 below keeps the bar from showing 0% once an update is
                // running.
                progress = updater.Progress;
                if (progress > 100) progress = 100;
            }
            if (progress < 1) progress = 1;
            // Runs once, because working is cleared first.
            if (progress >= 100) {
                working = false;
                try {
                    // 重新读取配置后按名称保持用户原选服
                    string keep = "";
                    // Remembers the chosen server's name so the selection survives the reload;
                    // keep stays empty when no valid server was selected.
                    if (cfg.Selected >= 1 && cfg.Selected <= cfg.Servers.Count) keep = cfg.Servers[cfg.Selected - 1].Name;
                    // Menus always come from the reloaded file; servers come from it only when the
                    // current list is empty. Selected falls back to 1 when the kept name, compared
                    // case-insensitively, is not found. An exception skips the rest of this block.
                    Config fresh = Config.Load(cfg.FilePath);
                    cfg.Menus = fresh.Menus;
                    if (cfg.Servers.Count == 0) cfg.Servers = fresh.Servers;
                    cfg.Selected = 1;
                    for (int si = 0; si < cfg.Servers.Count; si++)
                        if (string.Equals(cfg.Servers[si].Name, keep, StringComparison.OrdinalIgnoreCase)) { cfg.Selected = si + 1; break; }
                    // 后台线程刷新服务器状态
                    if (updater != null) new System.Threading.Thread(() => { updater.RefreshServers(); }).Start();
                    // RefreshServers runs on its own thread, and a later tick sees its completion
                    // through ServersRefreshed. Layout is redone now because the menu list, and
                    // with it the number of buttons, may have changed.
                    LayoutRects();
                } catch { }
            }
            // Repaints on every tick while working and on the completing tick, so the bar and the
            // shine keep moving.
            Invalidate();
        }

        /// <summary>
        /// Close and minimize act on button press; a press anywhere that is not a button, menu,
        /// server row or the enter button starts a window drag.
        /// </summary>
        void OnFormMouseDown(object sender, MouseEventArgs e) {
            if (closeRect.Contains(e.Location)) {
                Close();
            } else if (minRect.Contains(e.Location)) {
                WindowState = FormWindowState.Minimized;
            } else {
                // Collects every interactive rectangle, so presses there stay clicks instead of
                // being taken by a drag.
                bool overUi = enterRect.Contains(e.Location);
                for (int i = 0; i < menuRects.Length; i++) if (menuRects[i].Contains(e.Location)) overUi = true;
                for (int i = 0; i < serverRects.Length; i++) if (serverRects[i].Contains(e.Location)) overUi = true;
                if (!overUi) {
                    // 允许整块视窗拖曳（含公告/服务器面板，不含按钮）
                    ReleaseCapture();
                    // 0xA1 is WM_NCLBUTTONDOWN and 2 is HTCAPTION, so Windows treats the press as
                    // a title-bar press and moves the window while the button is held.
                    SendMessage(this.Handle, 0xA1, 2, 0);
                }
            }
        }

        /// <summary>
        /// Recomputes every hover flag from the pointer position, and where rectangles overlap the
        /// last matching index wins. The cursor shows the no-entry sign over the enter button until
        /// progress reaches 100.
        /// </summary>
        void OnFormMouseMove(object sender, MouseEventArgs e) {
            int oldM = hoverMenu, oldS = hoverServer;
            bool oldE = hoverEnter, oldC = hoverClose, oldMin = hoverMin;
            hoverMenu = -1; hoverServer = -1;
            for (int i = 0; i < menuRects.Length; i++) if (menuRects[i].Contains(e.Location)) hoverMenu = i;
            for (int i = 0; i < serverRects.Length; i++) if (serverRects[i].Contains(e.Location)) hoverServer = i;
            hoverEnter = enterRect.Contains(e.Location);
            hoverClose = closeRect.Contains(e.Location);
            hoverMin = minRect.Contains(e.Location);
            Cursor cur = Cursors.Default;
            if (hoverMenu >= 0 || hoverServer >= 0) cur = Cursors.Hand;
            if (hoverClose || hoverMin) cur = Cursors.Hand;
            if (hoverEnter && progress >= 100) cur = Cursors.Hand;
            else if (hoverEnter && progress < 100) cur = Cursors.No;
            Cursor = cur;
            // Repaints only when some hover state changed, so plain movement does not redraw the
            // whole form.
            if (oldM != hoverMenu || oldS != hoverServer || oldE != hoverEnter
                || oldC != hoverClose || oldMin != hoverMin) Invalidate();
        }

        void OnFormMouseUp(object sender, MouseEventArgs e) {
        }

        /// <summary>
        /// Checks in this order: window buttons, enter button, menu buttons, server rows. The
        /// launcher closes only when EnterGame reports a successful start.
        /// </summary>
        void OnFormMouseClick(object sender, MouseEventArgs e) {
            if (closeRect.Contains(e.Location)) { Close(); return; }
            if (minRect.Contains(e.Location)) { WindowState = FormWindowState.Minimized; return; }
            if (enterRect.Contains(e.Location)) {
                if (progress >= 100) { if (EnterGame()) Close(); }
                return;
            }
            for (int i = 0; i < menuRects.Length; i++) {
                if (menuRects[i].Contains(e.Location)) {
                    MenuItemDef m = cfg.Menus[i];
                    // A menu with this literal text shows the service image window; if no image is
                    // found, ShowServiceWindow returns false and the menu's Url is opened instead.
                    if (m.Text == "联系客服" && ShowServiceWindow()) return;
                    OpenUrl(m.Url);
                    return;
                }
            }
            for (int i = 0; i < serverRects.Length; i++) {
                if (serverRects[i].Contains(e.Location)) {
                    // The selection is stored 1-based and written to the ini file under section
                    // game, key selected, so the next start keeps it.
                    cfg.Selected = i + 1;
                    Ini.Set(cfg.FilePath, "game", "selected", cfg.Selected.ToString());
                    Invalidate();
                    return;
                }
            }
        }

        /// <summary>
        /// Escape closes at any time; Enter starts the game only after the update has reached 100.
        /// </summary>
        void OnKeyDown(object sender, KeyEventArgs e) {
            if (e.KeyCode == Keys.Escape) Close();
            if (e.KeyCode == Keys.Enter && progress >= 100) { if (EnterGame()) Close(); }
        }

        /// <summary>
        /// Stopping the timer here means no tick runs against a closing form.
        /// </summary>
        void OnFormClosing(object sender, FormClosingEventArgs e) {
            if (closing) return;
            closing = true;
            uiTimer.Stop();
        }

        // 以无边框小窗显示客服二维码图片
        bool ShowServiceWindow() {
            // Tries image sources in order: the pak entry with a backslash, then with a forward
            // slash, a png in the pak or the embedded resources, then a png file beside the
            // executable. Returning false lets the caller fall back to the menu's Url; on success
            // it shows a non-modal borderless window owned by the launcher and returns true at
            // once.
            Image img = LoadPakImage("ui_texture\\wx_logo1.dds");
            if (img == null) img = LoadPakImage("ui_texture/wx_logo1.dds");
            if (img == null) img = LoadPakImage("zfskfwx_ty.png");
            if (img == null) img = Ui.LoadImage(Path.Combine(baseDir, "zfskfwx_ty.png"));
            if (img == null) return false;

            int w = 180;
            // Scales the image to 180 px wide, rounding to the nearest pixel: a 300x400 image
            // gives 400 * 180 / 300 = 240 px. Math.Max keeps the height at least 1.
            int h = Math.Max(1, (int)(img.Height * w / (double)img.Width + 0.5));
            int pad = 8;
            int padTop = 24;

            Form f = new Form();
            f.Text = "联系客服";
            f.FormBorderStyle = FormBorderStyle.None;
            f.ShowInTaskbar = false;
            // The client area is the image plus 8 px on three sides and 24 px at the top for the
            // close label; for a 240 px image that is 196x272.
            f.ClientSize = new Size(w + pad * 2, h + padTop + pad);
            f.StartPosition = FormStartPosition.Manual;
            // Centered over the launcher window rather than the screen.
            f.Location = new Point(Left + (Width - f.Width) / 2, Top + (Height - f.Height) / 2);
            f.BackColor = Color.FromArgb(20, 10, 6);
            f.Icon = Icon;
            f.Paint += delegate(object sender, PaintEventArgs pe) {
                Graphics g = pe.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                Rectangle bgRect = new Rectangle(0, 0, f.ClientSize.Width, f.ClientSize.Height);
                using (LinearGradientBrush lb = new LinearGradientBrush(bgRect, Color.FromArgb(40, 18, 9), Color.FromArgb(18, 9, 5), 90)) {
                    g.FillRectangle(lb, bgRect);
                }
                Ui.GoldFrame(g, new Rectangle(0, 0, bgRect.Width - 1, bgRect.Height - 1), 180);
                Ui.GoldFrame(g, new Rectangle(3, 3, bgRect.Width - 7, bgRect.Height - 7), 60);
                // 图片外框金线
                Ui.GoldFrame(g, new Rectangle(pad - 2, padTop - 2, w + 3, h + 3), 90);
            };

            PictureBox pb = new PictureBox();
            pb.Location = new Point(pad, padTop);
            pb.Size = new Size(w, h);
            pb.Image = img;
            pb.SizeMode = PictureBoxSizeMode.StretchImage;
            f.Controls.Add(pb);

            // 金色 ✕ 关闭按钮
            Label x = new Label();
            x.Text = "✕";
            x.AutoSize = false;
            x.Size = new Size(16, 16);
            // Sits in the 24 px top margin: with a 196 px wide client the label spans x 175 to
            // 191.
            x.Location = new Point(f.ClientSize.Width - 21, 4);
            x.TextAlign = ContentAlignment.MiddleCenter;
            x.Font = Ui.F("Microsoft YaHei", 9f, FontStyle.Bold);
            x.ForeColor = Color.FromArgb(220, Ui.Gold);
            x.BackColor = Color.FromArgb(120, 44, 20, 12);
            x.Cursor = Cursors.Hand;
            x.MouseEnter += delegate {
                x.BackColor = Color.FromArgb(210, 190, 80, 30);
                x.ForeColor = Color.FromArgb(255, 246, 235);
            };
            x.MouseLeave += delegate {
                x.BackColor = Color.FromArgb(120, 44, 20, 12);
                x.ForeColor = Color.FromArgb(220, Ui.Gold);
            };
            x.Click += delegate { f.Close(); };
            f.Controls.Add(x);
            x.BringToFront();

            // 拖动图片可移动
            MouseEventHandler drag = delegate(object sender, MouseEventArgs e) {
                // Uses the same caption-press drag as the main form, attached to both the form and
                // the picture so either one moves the window.
                if (e.Button == MouseButtons.Left) {
                    ReleaseCapture();
                    SendMessage(f.Handle, 0xA1, 2, 0);
                }
            };
            f.MouseDown += drag;
            pb.MouseDown += drag;
            // The PictureBox shows img until the window closes, so the image is disposed only
            // then, together with the form.
            f.FormClosed += delegate { img.Dispose(); f.Dispose(); };
            f.Show(this);
            return true;
        }

        /// <summary>
        /// Null or blank URLs are ignored. UseShellExecute lets the system open the address with
        /// its default handler, and failures are shown in a message box.
        /// </summary>
        void OpenUrl(string url) {
            if (url == null || url.Trim().Length == 0) return;
            try {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            } catch (Exception ex) {
                ShowTip("无法打开网页：" + ex.Message);
            }
        }

        /// <summary>
        /// Returns true only when some start attempt did not throw, and the caller closes the
        /// launcher on true. An empty server list returns false without a message.
        /// </summary>
        bool EnterGame() {
            if (cfg.Servers.Count == 0) return false;
            ServerDef sel = cfg.Servers[cfg.Selected - 1];
            // Replaces the placeholders in ClientArgs with the selected server's values: a
            // template "-s {ip}:{port}" becomes "-s " + Ip + ":" + Port.
            string args = cfg.ClientArgs
                .Replace("{ip}", sel.Ip)
                .Replace("{port}", sel.Port)
                .Replace("{name}", sel.Name);

            // 1) 客户端已打进 pak：解出并运行
            string packed = ExtractFromPak(cfg.ClientExe);
            if (packed != null && TryStart(packed, args)) return true;
            // 2) 直接按名称启动
            if (TryStart(cfg.ClientExe, args)) return true;
            // 3) 启动器目录下的同名程序/脚本/快捷方式
            string local = FindLocalClient(cfg.ClientExe);
            if (local != null && TryStart(local, args)) return true;
            // 4) 已注册的 URL 协议
            if (IsProtocolRegistered(cfg.ClientExe) && TryStart(cfg.ClientExe + ":" + args, ""))
                return true;
            // Reached only when all four attempts failed.
            ShowTip("未找到客户端启动程序：" + cfg.ClientExe + "\r\n请将完整客户端打包进 game_client.pak。");
            return false;
        }

        /// <summary>
        /// Tries the name as given, then with .exe appended. A found entry is written into _runtime
        /// under the launcher folder, replacing any earlier copy, and that path is returned; read
        /// or write errors move on to the next name.
        /// </summary>
        string ExtractFromPak(string exeName) {
            string pak = Path.Combine(baseDir, "game_client.pak");
            string[] names = new string[] { exeName, exeName + ".exe" };
            foreach (string n in names) {
                try {
                    byte[] data = PakReader.ReadFile(pak, n);
                    if (data == null || data.Length == 0) continue;
                    // 解到本地再运行
                    string outDir = Path.Combine(baseDir, "_runtime");
                    if (!Directory.Exists(outDir)) Directory.CreateDirectory(outDir);
                    string outPath = Path.Combine(outDir, n);
                    File.WriteAllBytes(outPath, data);
                    return outPath;
                } catch { }
            }
            return null;
        }

        bool TryStart(string fileName, string args) {
            try {
                // The working directory is the launcher folder, so relative paths used by the
                // started program resolve there. Any exception from Process.Start becomes false.
                Process.Start(new ProcessStartInfo(fileName, args) { UseShellExecute = true, WorkingDirectory = baseDir });
                return true;
            } catch { return false; }
        }

        string FindLocalClient(string name) {
            // Checked in this order and the first existing file wins, so a name without an
            // extension comes before any of the suffixed forms.
            string[] cand = new string[] { name, name + ".exe", name + ".cmd", name + ".bat", name + ".lnk" };
            foreach (string c in cand) {
                string p = Path.Combine(baseDir, c);
                if (File.Exists(p)) return p;
            }
            return null;
        }

        /// <summary>
        /// Windows marks a URL protocol by an HKEY_CLASSES_ROOT key of that name carrying a "URL
        /// Protocol" value; a missing key, a missing value or an access error gives false.
        /// </summary>
        bool IsProtocolRegistered(string name) {
            try {
                using (RegistryKey k = Registry.ClassesRoot.OpenSubKey(name)) {
                    return k != null && k.GetValue("URL Protocol") != null;
                }
            } catch { return false; }
        }

        void ShowTip(string text) {
            MessageBox.Show(this, text, cfg.GameName, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Resets progress to 0 and sets working so that OnTick starts polling, then starts the
        /// Updater with the shared cfg.
        /// </summary>
        internal void StartUpdateCheck() {
            progress = 0;
            startTicks = Environment.TickCount;
            working = true;
            updater = new Updater(cfg, baseDir);
            updater.RunAsync();
        }

        /// <summary>
        /// Creates a desktop shortcut named after the game, pointing at this executable, using its
        /// folder as the working directory and its first icon, unless one already exists.
        /// WScript.Shell is reached through late-bound COM calls; if the ProgID is absent or any
        /// step fails, the exception is swallowed.
        /// </summary>
        internal static void EnsureShortcut(Config cfg) {
            try {
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                string lnk = Path.Combine(desktop, cfg.GameName + ".lnk");
                if (File.Exists(lnk)) return;
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                if (t == null) return;
                object shell = Activator.CreateInstance(t);
                object sc = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
                Type tsc = sc.GetType();
                tsc.InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] { Application.ExecutablePath });
                tsc.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[] { Path.GetDirectoryName(Application.ExecutablePath) });
                tsc.InvokeMember("IconLocation", BindingFlags.SetProperty, null, sc, new object[] { Application.ExecutablePath + ",0" });
                tsc.InvokeMember("Description", BindingFlags.SetProperty, null, sc, new object[] { cfg.GameName });
                tsc.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
                // Releases both COM objects explicitly instead of leaving them to finalization.
                Marshal.ReleaseComObject(sc);
                Marshal.ReleaseComObject(shell);
            } catch { }
        }
    }
}
