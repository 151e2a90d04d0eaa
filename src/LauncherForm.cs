/*
 * A borderless window draws a background image scaled to the screen, and places every panel and
 * hotspot from rectangles given in the background's 1672x941 design coordinates, which Sc converts
 * to pixels. Once the window is shown, a background thread loads the news and link lists and then
 * runs the updater, while a thread-pool timer polls the game server every 30 seconds. These
 * workers hand their results to the UI thread with BeginInvoke, which sets the fields that OnPaint
 * draws from and usually invalidates the affected area. Mouse handlers hit-test the same rectangle
 * table to highlight, drag the window, scroll the news list, and dispatch clicks to links, the
 * settings menu or the game launch. The game can be launched only after the updater finds the game
 * executable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// Launcher do Solrovik ON: painel desenhado sobre a imagem de fundo, com as notícias do site, atualização embutida
/// e o status do servidor consultado na porta 7171.
/// </summary>
internal class LauncherForm : Form
{
    /// <summary>
    /// Design size of the background image; every rectangle below is in these units and is
    /// multiplied by sc before use.
    /// </summary>
    const float W = 1672f, H = 941f;

    /// <summary>
    /// Hotspots in design units, looked up by name in Hit and in the click switch; the "l:" entries
    /// are the side link list and resolve to the same link keys as the top bar once the prefix is
    /// stripped.
    /// </summary>
    static readonly Dictionary<string, RectangleF> R = new Dictionary<string, RectangleF>()
    {
        {"inicio", new RectangleF(548, 32, 120, 85)}, {"discord", new RectangleF(680, 32, 120, 85)},
        {"site", new RectangleF(820, 32, 120, 85)}, {"wiki", new RectangleF(950, 32, 120, 85)},
        {"youtube", new RectangleF(1082, 32, 120, 85)}, {"loja", new RectangleF(1212, 32, 120, 85)},
        {"min", new RectangleF(1497, 20, 46, 40)}, {"gear", new RectangleF(1551, 20, 46, 40)}, {"close", new RectangleF(1605, 20, 46, 40)},
        {"vertodas", new RectangleF(1190, 158, 115, 30)},
        {"l:discord", new RectangleF(1372, 212, 250, 50)}, {"l:site", new RectangleF(1372, 268, 250, 50)},
        {"l:wiki", new RectangleF(1372, 323, 250, 50)}, {"l:youtube", new RectangleF(1372, 379, 250, 50)}, {"l:loja", new RectangleF(1372, 435, 250, 50)},
        {"vip", new RectangleF(1403, 670, 190, 50)}, {"play", new RectangleF(640, 772, 390, 140)},
        {"config", new RectangleF(1080, 806, 182, 42)}, {"conta", new RectangleF(1080, 857, 182, 42)}, {"banner", new RectangleF(1305, 792, 340, 120)}
    };

    static readonly RectangleF NewsTop = new RectangleF(747, 198, 556, 236);
    static readonly RectangleF NewsList = new RectangleF(747, 440, 556, 290);
    static readonly RectangleF StatusBox = new RectangleF(40, 664, 305, 80);
    static readonly RectangleF VersionBox = new RectangleF(362, 664, 175, 80);
    static readonly RectangleF UpdBox = new RectangleF(45, 840, 545, 62);

    static readonly Color Gold = Color.FromArgb(240, 200, 120), Light = Color.FromArgb(225, 215, 200), Dim = Color.FromArgb(150, 140, 128), Panel = Color.FromArgb(255, 15, 14, 18);

    /// <summary>
    /// sc is the single design-to-pixel factor, fixed in the constructor; bg is the background
    /// already resized to the client area, so painting never resamples it.
    /// </summary>
    readonly Updater up; readonly Bitmap bg; readonly float sc;
    /// <summary>
    /// ReleaseCapture and SendMessage let Windows drag the borderless window from any spot that is
    /// not a hotspot (see OnMouseDown).
    /// </summary>
    [DllImport("user32.dll")] static extern bool ReleaseCapture();
    [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr h, int m, IntPtr w, IntPtr l);

    /// <summary>
    /// Name of the hotspot under the mouse, or "" for none.
    /// </summary>
    string hover = "";
    bool ready;
    /// <summary>
    /// Starts true so the play button reads "Atualizando..." until the first update run finishes.
    /// </summary>
    bool busy = true;
    string updText = "Procurando atualizações...";
    /// <summary>
    /// -1 means progress is unknown: the bar animates and the percentage shows "...".
    /// </summary>
    int updPct = -1;
    /// <summary>
    /// Each entry is {title, body}; entry 0 is the featured item and the rest fill the scrolling
    /// list.
    /// </summary>
    List<string[]> news = new List<string[]>();
    string newsError = "";
    /// <summary>
    /// Scroll offset of the news list in design units, kept between 0 and newsMax.
    /// </summary>
    int newsScroll;
    Dictionary<string, string> links = new Dictionary<string, string>();
    /// <summary>
    /// null until the first server check completes; then true or false.
    /// </summary>
    bool? online;
    /// <summary>
    /// players and uptime stay -1 when the server reply lacks them, and the status box then shows
    /// "-".
    /// </summary>
    int players = -1;
    long uptime = -1;
    string clientVersion = "";
    System.Threading.Timer statusTimer;
    int newsMax;

    public LauncherForm(string dir)
    {
        up = new Updater(dir);
        Text = "LansaNor";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        DoubleBuffered = true;
        BackColor = Color.Black;
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        // Maior tamanho que cabe na tela (no máximo 1280 px de largura), sempre na proporção 1672x941 (nunca distorce).
        Rectangle work = Screen.PrimaryScreen.WorkingArea;
        // Worked example on a 1366x728 working area: 0.94*1366/1672 is about 0.768 and
        // 0.94*728/941 about 0.7272, so sc is 0.7272 and ClientSize becomes 1215x684, both sizes
        // truncated by the int casts.
        sc = Math.Min(0.76555026f, Math.Min(0.94f * work.Width / W, 0.94f * work.Height / H));
        ClientSize = new Size((int)(W * sc), (int)(H * sc));

        using (Stream s = typeof(LauncherForm).Assembly.GetManifestResourceStream("fundo.jpg"))
        using (Image img = Image.FromStream(s))
        {
            // Drawing the resized copy once here lets OnPaint blit it with DrawImageUnscaled on
            // every repaint.
            bg = new Bitmap(ClientSize.Width, ClientSize.Height);
            using (Graphics gg = Graphics.FromImage(bg))
            {
                gg.InterpolationMode = InterpolationMode.HighQualityBicubic;
                gg.DrawImage(img, 0, 0, ClientSize.Width, ClientSize.Height);
            }
        }

        links["site"] = "https://kronoson.example/"; links["conta"] = "https://kronoson.example/";
        // The updater reports progress from its worker thread, so the update is marshalled to the
        // UI thread and only the update box is repainted.
        up.Progress = (text, pct) => BeginInvoke((Action)(() => { updText = text; updPct = pct; Invalidate(Sc(UpdBox)); }));
        System.Windows.Forms.Timer tk = new System.Windows.Forms.Timer { Interval = 120 };
        // Repainting about every 120 ms while progress is unknown is what animates the
        // indeterminate bar in DrawBar, which derives its fill from the clock.
        tk.Tick += delegate { if (updPct < 0) Invalidate(Sc(UpdBox)); };
        tk.Start();

        // The workers start in Shown because their BeginInvoke calls need the window handle to
        // exist.
        Shown += delegate
        {
            new Thread(Work) { IsBackground = true }.Start();
            // Due time 0 runs the first check at once, then every 30 seconds on a thread-pool
            // thread.
            statusTimer = new System.Threading.Timer(delegate { CheckServer(); }, null, 0, 30000);
        };
        FormClosed += delegate { if (statusTimer != null) statusTimer.Dispose(); };
    }

    /// <summary>
    /// Example: with sc 0.7272, the play rectangle (640, 772, 390, 140) rounds to (465, 561, 284,
    /// 102) in client pixels.
    /// </summary>
    Rectangle Sc(RectangleF r) { return Rectangle.Round(new RectangleF(r.X * sc, r.Y * sc, r.Width * sc, r.Height * sc)); }

    /// <summary>
    /// Font sizes are design pixels scaled by sc, with a 6 px floor so text stays legible on small
    /// screens.
    /// </summary>
    Font F(string family, float px, FontStyle st) { return new Font(family, Math.Max(6f, px * sc), st, GraphicsUnit.Pixel); }

    // ---------- dados: notícias, links, atualização (fora da janela: nada trava nunca) ----------

    void Work()
    {
        // News, links and the update run one after another on this thread; a news failure only
        // sets newsError and does not stop the later steps.
        try
        {
            string raw = Updater.Get("https://kronoson.example/launcher/noticias.txt").Replace("\r\n", "\n");
            var list = new List<string[]>();
            // Items are separated by a blank line. The first line of an item is its title and the
            // rest is its body, so "A\nB\nC" gives {"A", "B\nC"} and a lone "A" gives {"A", ""}.
            foreach (string part in raw.Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                // A run of three newlines leaves a stray leading newline on the next part;
                // trimming removes it, and a part that trims to nothing is skipped.
                string it = part.Trim('\n', ' ');
                if (it.Length == 0) continue;
                int i = it.IndexOf('\n');
                list.Add(i < 0 ? new[] { it, "" } : new[] { it.Substring(0, i).Trim(), it.Substring(i + 1).Trim() });
            }
            // The whole list is swapped in on the UI thread, so DrawNews never sees a partly built
            // list.
            BeginInvoke((Action)(() => { news = list; Invalidate(); }));
        }
        catch { BeginInvoke((Action)(() => { newsError = "Não consegui carregar as notícias (sem internet?)."; Invalidate(); })); }

        try
        {
            string raw = Updater.Get("https://kronoson.example/launcher/links.txt").Replace("\r", "");
            foreach (string line in raw.Split('\n'))
            {
                int i = line.IndexOf('=');
                if (i <= 0) continue;
                string key = line.Substring(0, i).Trim().ToLowerInvariant(), val = line.Substring(i + 1).Trim();
                if (val.StartsWith("http://") || val.StartsWith("https://")) BeginInvoke((Action)(() => links[key] = val));
            }
        }
        catch { }

        RunUpdate();
    }

    void RunUpdate()
    {
        // The play button is disabled while the updater runs, which also covers a rerun started
        // from the settings menu.
        BeginInvoke((Action)(() => { busy = true; ready = false; Invalidate(); }));
        bool ok = up.Run();
        BeginInvoke((Action)(() =>
        {
            busy = false;
            // Whether the game can be played depends only on the executable existing, not on the
            // update result. A failed update with an old install still enables play, while a
            // failed first download leaves the bar at 0 and play unavailable.
            bool hasGame = File.Exists(Path.Combine(up.Dir, up.Exe));
            updPct = 100;
            if (ok) updText = up.Downloaded > 0 ? "Jogo atualizado (" + up.Downloaded + " arquivos). Bom jogo!" : "O jogo está em dia. Bom jogo!";
            else updText = hasGame ? "Não consegui atualizar: dá para jogar com a versão que você tem." : "Não consegui baixar o jogo: " + up.Error;
            // Version holds milliseconds since the Unix epoch in UTC, shown in local time; text
            // that does not parse leaves the previous value.
            if (up.Version.Length > 0)
                try { clientVersion = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(double.Parse(up.Version)).ToLocalTime().ToString("dd/MM/yyyy HH:mm"); } catch { }
            if (!ok && !hasGame) updPct = 0;
            ready = hasGame;
            Invalidate();
        }));
    }

    // Pergunta o status estendido (info) ao servidor e lê o XML que volta: jogadores e uptime.
    void CheckServer()
    {
        // ok, pl and upt keep their offline and unknown defaults if the connection, write or parse
        // fails at any step.
        bool ok = false; int pl = -1; long upt = -1;
        try
        {
            Uri u = new Uri("https://kronoson.example/");
            using (TcpClient t = new TcpClient())
            {
                IAsyncResult ar = t.BeginConnect(u.Host, Cfg.GamePort, null, null);
                // Both the connect and each read are capped at 4 seconds, so one check cannot
                // block its timer thread for long.
                if (ar.AsyncWaitHandle.WaitOne(4000) && t.Connected)
                {
                    t.EndConnect(ar);
                    Stream s = t.GetStream(); s.ReadTimeout = 4000;
                    // A fixed request is written; the reply is read until the server closes the
                    // stream, a read times out (caught), or more than 64 KiB has arrived.
                    byte[] req = { 6, 0, 0xFF, 0xFF, (byte)'i', (byte)'n', (byte)'f', (byte)'o' };
                    s.Write(req, 0, req.Length);
                    var ms = new MemoryStream(); byte[] buf = new byte[4096]; int n;
                    try { while ((n = s.Read(buf, 0, buf.Length)) > 0) { ms.Write(buf, 0, n); if (ms.Length > 65536) break; } }
                    catch { }
                    string xml = Encoding.UTF8.GetString(ms.ToArray());
                    // The server counts as online only if the reply contains "<tsqp"; a reply
                    // without the players or uptime attributes still counts as online and leaves
                    // those values at -1.
                    ok = xml.Contains("<tsqp");
                    Match mp = Regex.Match(xml, "players online=\"(\\d+)\"");
                    Match mu = Regex.Match(xml, "uptime=\"(\\d+)\"");
                    if (mp.Success) pl = int.Parse(mp.Groups[1].Value);
                    if (mu.Success) upt = long.Parse(mu.Groups[1].Value);
                }
            }
        }
        catch { }
        // BeginInvoke throws once the window handle is gone, so a tick that arrives after closing
        // is swallowed here.
        try { BeginInvoke((Action)(() => { online = ok; players = pl; uptime = upt; Invalidate(Sc(StatusBox)); })); } catch { }
    }

    // ---------- desenho ----------

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        // Panels are drawn over the background in order, and the hover highlight comes last so it
        // sits on top; play is excluded because DrawPlay gives it its own highlight.
        g.DrawImageUnscaled(bg, 0, 0);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;

        DrawStatus(g);
        DrawVersion(g);
        DrawNews(g);
        DrawUpdate(g);
        DrawPlay(g);

        if (hover.Length > 0 && hover != "play" && R.ContainsKey(hover))
        {
            Rectangle rr = Sc(R[hover]);
            using (SolidBrush b = new SolidBrush(Color.FromArgb(46, 255, 210, 120))) g.FillRectangle(b, rr);
            using (Pen p = new Pen(Color.FromArgb(170, 255, 205, 110), Math.Max(1, 2 * sc))) g.DrawRectangle(p, rr);
        }
    }

    void Fill(Graphics g, RectangleF r) { using (SolidBrush b = new SolidBrush(Panel)) g.FillRectangle(b, Sc(r)); }

    /// <summary>
    /// Position and size are in design units and are scaled here; text that does not fit is cut at
    /// a word and ends in an ellipsis.
    /// </summary>
    void Txt(Graphics g, string s, Font f, Color c, float x, float y, float w, float h, StringAlignment al)
    {
        using (SolidBrush b = new SolidBrush(c))
        using (StringFormat sf = new StringFormat { Alignment = al, LineAlignment = StringAlignment.Near, Trimming = StringTrimming.EllipsisWord })
            g.DrawString(s, f, b, new RectangleF(x * sc, y * sc, w * sc, h * sc), sf);
    }

    void DrawStatus(Graphics g)
    {
        Fill(g, StatusBox);
        // Three states: green when online, red when offline, and grey while the first check is
        // pending.
        Color bd = online == true ? Color.FromArgb(90, 220, 80) : (online == false ? Color.FromArgb(220, 70, 60) : Dim);
        using (SolidBrush b = new SolidBrush(bd)) g.FillEllipse(b, (StatusBox.X + 10) * sc, (StatusBox.Y + 9) * sc, 14 * sc, 14 * sc);
        string t = online == true ? "Servidor Online" : (online == false ? "Servidor Offline" : "Verificando o servidor...");
        using (Font f = F("Georgia", 19, FontStyle.Bold))
            Txt(g, t, f, online == false ? Color.FromArgb(235, 110, 95) : Color.FromArgb(120, 225, 100), StatusBox.X + 32, StatusBox.Y + 2, 270, 26, StringAlignment.Near);
        using (Font f = F("Georgia", 16, FontStyle.Regular))
        {
            Txt(g, "Jogadores online: " + (online == true && players >= 0 ? players.ToString() : "-"), f, Gold, StatusBox.X + 10, StatusBox.Y + 30, 290, 22, StringAlignment.Near);
            string t2 = "-";
            if (online == true && uptime >= 0)
            {
                // Example: an uptime of 93784 s gives "1d 2h", and 3725 s gives "1h 2min".
                long d = uptime / 86400, h = (uptime % 86400) / 3600, m = (uptime % 3600) / 60;
                t2 = d > 0 ? d + "d " + h + "h" : h + "h " + m + "min";
            }
            Txt(g, "Ligado há: " + t2, f, Gold, StatusBox.X + 10, StatusBox.Y + 54, 290, 22, StringAlignment.Near);
        }
    }

    void DrawVersion(Graphics g)
    {
        Fill(g, VersionBox);
        using (Font f = F("Georgia", 15, FontStyle.Bold)) Txt(g, "Versão do jogo:", f, Light, VersionBox.X + 10, VersionBox.Y + 10, 160, 22, StringAlignment.Near);
        using (Font f = F("Georgia", 15, FontStyle.Regular)) Txt(g, clientVersion.Length > 0 ? clientVersion : "-", f, Gold, VersionBox.X + 10, VersionBox.Y + 40, 160, 22, StringAlignment.Near);
    }

    // As notícias do site: a primeira em destaque, o resto rolando na lista.
    void DrawNews(Graphics g)
    {
        // The header strip fades from transparent to the panel color, so the featured story blends
        // into the background image above it.
        Rectangle head = Sc(new RectangleF(NewsTop.X, NewsTop.Y + 72, NewsTop.Width, 42));
        Rectangle body = Sc(new RectangleF(NewsTop.X, NewsTop.Y + 112, NewsTop.Width, NewsTop.Height - 112));
        using (LinearGradientBrush b = new LinearGradientBrush(new Rectangle(head.X, head.Y - 1, head.Width, head.Height + 2), Color.FromArgb(0, 15, 14, 18), Panel, 90f)) g.FillRectangle(b, head);
        using (SolidBrush b = new SolidBrush(Panel)) g.FillRectangle(b, body);
        Fill(g, NewsList);

        // An error message takes priority over "loading"; when either one shows, the list and its
        // scroll limit are not recomputed.
        if (newsError.Length > 0 || news.Count == 0)
        {
            using (Font f = F("Georgia", 18, FontStyle.Regular)) Txt(g, newsError.Length > 0 ? newsError : "Carregando as notícias...", f, Light, NewsTop.X + 16, NewsTop.Y + 160, 520, 60, StringAlignment.Near);
            return;
        }
        using (Font f = F("Georgia", 30, FontStyle.Bold)) Txt(g, news[0][0], f, Color.White, NewsTop.X + 16, NewsTop.Y + 128, 524, 40, StringAlignment.Near);
        using (Font f = F("Georgia", 17, FontStyle.Regular)) Txt(g, news[0][1], f, Light, NewsTop.X + 16, NewsTop.Y + 170, 524, 60, StringAlignment.Near);

        Rectangle clip = Sc(NewsList);
        g.SetClip(clip);
        // The list starts below the featured item, at index 1. Each body is measured at the scaled
        // width and divided by sc back into design units, so a later item's y depends on the
        // heights of every item before it.
        float y = NewsList.Y + 12 - newsScroll;
        using (Font fb = F("Georgia", 20, FontStyle.Bold))
        using (Font fl = F("Georgia", 15, FontStyle.Regular))
        {
            for (int i = 1; i < news.Count; i++)
            {
                Txt(g, news[i][0], fb, Gold, NewsList.X + 18, y, 520, 28, StringAlignment.Near);
                SizeF s2 = g.MeasureString(news[i][1], fl, (int)(520 * sc));
                float hh = s2.Height / sc + 4;
                Txt(g, news[i][1], fl, Light, NewsList.X + 18, y + 28, 520, hh, StringAlignment.Near);
                y += 28 + hh + 14;
                using (Pen p = new Pen(Color.FromArgb(70, 200, 170, 120))) g.DrawLine(p, (NewsList.X + 18) * sc, (y - 8) * sc, (NewsList.Right - 18) * sc, (y - 8) * sc);
            }
        }
        // newsMax is how far the list can scroll from its top, measured at paint time;
        // OnMouseWheel uses it as the limit.
        newsMax = Math.Max(0, (int)(y + newsScroll - NewsList.Bottom));
        g.ResetClip();
        // Drawn after the clip is reset, over the empty list area, when only the featured item
        // exists.
        if (news.Count == 1) using (Font f = F("Georgia", 15, FontStyle.Italic)) Txt(g, "Sem outras notícias por enquanto.", f, Dim, NewsList.X + 18, NewsList.Y + 14, 520, 24, StringAlignment.Near);
    }

    void DrawUpdate(Graphics g)
    {
        Fill(g, UpdBox);
        using (Font f = F("Georgia", 15, FontStyle.Regular)) Txt(g, updText, f, Light, UpdBox.X + 10, UpdBox.Y + 2, 525, 22, StringAlignment.Near);
        DrawBar(g, new RectangleF(UpdBox.X + 12, UpdBox.Y + 32, 440, 18), updPct);
        using (Font f = F("Georgia", 18, FontStyle.Bold)) Txt(g, updPct < 0 ? "..." : updPct + "%", f, Light, UpdBox.X + 462, UpdBox.Y + 28, 75, 26, StringAlignment.Far);
    }

    void DrawBar(Graphics g, RectangleF area, int pct)
    {
        Rectangle r = Sc(area);
        using (SolidBrush b = new SolidBrush(Color.FromArgb(40, 38, 44))) g.FillRectangle(b, r);
        // When the percentage is unknown, the fill is taken from the clock's milliseconds (0 to
        // 99) and redrawn by the 120 ms timer; known values above 100 are clamped.
        int v = pct < 0 ? ((DateTime.Now.Millisecond / 10) % 100) : Math.Min(100, pct);
        if (v > 0)
        {
            // Example: a bar 337 px wide at 50% gets a 168 px fill; Math.Max keeps any positive
            // percentage at least 1 px wide.
            Rectangle inner = new Rectangle(r.X, r.Y, Math.Max(1, r.Width * v / 100), r.Height);
            using (LinearGradientBrush b = new LinearGradientBrush(new Rectangle(inner.X, inner.Y - 1, inner.Width + 1, inner.Height + 2), Color.FromArgb(90, 230, 80), Color.FromArgb(30, 140, 40), 90f)) g.FillRectangle(b, inner);
        }
        using (Pen p = new Pen(Color.FromArgb(120, 200, 170, 120))) g.DrawRectangle(p, r);
    }

    void DrawPlay(Graphics g)
    {
        Rectangle r = Sc(R["play"]);
        // While not ready, the button is dimmed and labelled by busy: "Atualizando..." during a
        // run and "Indisponível" once a run ends without an executable.
        if (!ready)
        {
            using (SolidBrush b = new SolidBrush(Color.FromArgb(150, 0, 0, 0))) g.FillRectangle(b, r);
            using (Font f = F("Georgia", 18, FontStyle.Bold)) Txt(g, busy ? "Atualizando..." : "Indisponível", f, Light, R["play"].X, R["play"].Bottom - 34, R["play"].Width, 26, StringAlignment.Center);
        }
        else if (hover == "play") using (SolidBrush b = new SolidBrush(Color.FromArgb(50, 255, 230, 150))) g.FillRectangle(b, r);
    }

    // ---------- interação ----------

    string Hit(Point p) { foreach (var kv in R) if (Sc(kv.Value).Contains(p)) return kv.Key; return ""; }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        // Hit returns the first rectangle in R that contains the point, or "". The hand cursor and
        // repaint happen only when the hovered hotspot changes, and play shows the hand only when
        // it is ready.
        string h = Hit(e.Location);
        if (h != hover) { hover = h; Cursor = h.Length > 0 && (h != "play" || ready) ? Cursors.Hand : Cursors.Default; Invalidate(); }
        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e) { if (hover.Length > 0) { hover = ""; Invalidate(); } base.OnMouseLeave(e); }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        // A left press outside every hotspot is handed to Windows as a caption drag, so clicks on
        // hotspots still reach OnMouseClick.
        if (e.Button == MouseButtons.Left && Hit(e.Location).Length == 0) { ReleaseCapture(); SendMessage(Handle, 0xA1, (IntPtr)2, IntPtr.Zero); }
        base.OnMouseDown(e);
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        // One wheel notch (delta 120) scrolls 30 design units, and scrolling down increases the
        // offset. The limit is the newsMax from the last paint.
        if (Sc(NewsList).Contains(e.Location)) { newsScroll = Math.Max(0, Math.Min(newsMax, newsScroll - e.Delta / 4)); Invalidate(Sc(NewsList)); }
        base.OnMouseWheel(e);
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        if (e.Button != MouseButtons.Left) return;
        string h = Hit(e.Location);
        switch (h)
        {
            // "inicio" is a hotspot with no action; it still highlights on hover.
            case "": case "inicio": break;
            case "min": WindowState = FormWindowState.Minimized; break;
            case "close": Close(); break;
            case "play": Play(); break;
            case "gear": case "config": Settings(e.Location); break;
            case "vertodas": Open("noticias", "site"); break;
            case "vip": case "banner": Open("loja"); break;
            case "conta": Open("conta", "site"); break;
            default:
                // Remaining keys are the top bar and side list entries, so "l:wiki" and "wiki"
                // both open links["wiki"].
                Open(h.StartsWith("l:") ? h.Substring(2) : h);
                break;
        }
    }

    void Open(string key, string fallback = null)
    {
        string url;
        // The main key is tried first, then the fallback; if neither is set, a "coming soon"
        // message box is shown.
        if (!links.TryGetValue(key, out url) && (fallback == null || !links.TryGetValue(fallback, out url)))
        {
            MessageBox.Show("Em breve!", "Solrovik ON"); return;
        }
        try { Process.Start(url); } catch { }
    }

    void Settings(Point at)
    {
        ContextMenuStrip m = new ContextMenuStrip();
        m.Items.Add("Verificar todos os arquivos do jogo de novo", null, delegate
        {
            // Ignored while an update run is in progress.
            if (busy) return;
            // The cache file is deleted first, so the rerun hashes every file again, as the menu
            // text says.
            try { File.Delete(Path.Combine(up.Dir, "launcher-cache.txt")); } catch { }
            new Thread(RunUpdate) { IsBackground = true }.Start();
        });
        m.Items.Add("Abrir a pasta do jogo", null, delegate { try { Process.Start("explorer.exe", "\"" + up.Dir + "\""); } catch { } });
        // Disposal is posted so it runs after the Closed event has finished with the menu.
        m.Closed += delegate { BeginInvoke((Action)m.Dispose); };
        m.Show(this, at);
    }

    void Play()
    {
        if (!ready) return;
        // The game starts with its own folder as working directory; the launcher closes only if
        // the start succeeded, and on failure the error is shown.
        try { Process.Start(new ProcessStartInfo { FileName = Path.Combine(up.Dir, up.Exe), WorkingDirectory = up.Dir, UseShellExecute = false }); Close(); }
        catch (Exception ex) { MessageBox.Show("Não consegui abrir o jogo: " + ex.Message, "Solrovik ON"); }
    }
}
