/*
 * Opens the launcher's LauncherForm on its own STA thread and reads its private fields by
 * reflection. The tests assert on the news, links, update text, client version and server status
 * that the form gathers from the served files and the game server. Window runs methods on the
 * form's thread through BeginInvoke, and it waits for the background work with bounded polls of
 * "busy" and "online". FirstFormOf runs code that opens forms, records the first caption and
 * closes each form once it is not busy. Each test must reach Idle before reading results, and it
 * disposes the window last, which closes the form and waits for its thread to end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// LauncherForm as Program opens it, on a thread of its own under Xvfb; its state is read by reflection.
// Every wait is bounded and every thread is a background one, so a window that stops answering
// fails its test and does not keep the test run from ending.
sealed class Window : IDisposable
{
    /// <summary>
    /// Looked up once; every field and method lookup below goes through this type.
    /// </summary>
    static readonly Type Launcher = Assembly.Load("Launcher").GetType("LauncherForm");
    public Form Form;
    readonly Thread ui;

    public Window(string dir)
    {
        ManualResetEvent made = new ManualResetEvent(false);
        Exception failed = null;
        // The form is created on this thread, so Application.Run, Invoke and Close all belong to
        // it. The thread ends when the form closes, which is what Closed observes.
        ui = new Thread(() =>
        {
            try { Form = (Form)Activator.CreateInstance(Launcher, dir); }
            catch (Exception e) { failed = e; }
            // Set whether or not creation threw, so the constructor never waits out the full 30 s
            // on a failure.
            made.Set();
            if (Form != null) Application.Run(Form);
        }) { IsBackground = true };
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        Assert.True(made.WaitOne(30000), "the window was not made");
        if (failed != null) throw new Exception("the window was not made", failed);
    }

    public T Get<T>(string field)
    {
        // Reads the field straight from the test thread, without going through the form's thread.
        return (T)Launcher.GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
    }

    void Do(Action action)
    {
        IAsyncResult r = Form.BeginInvoke(action);
        Assert.True(r.AsyncWaitHandle.WaitOne(30000), "the window did not answer");
        // EndInvoke rethrows any exception the action raised on the form's thread, so that
        // exception fails the test here.
        Form.EndInvoke(r);
    }

    // Runs a method of the window on its thread.
    public void Call(string method, params object[] args)
    {
        MethodInfo m = Launcher.GetMethod(method, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        // An exception inside the method reaches the test wrapped in a TargetInvocationException.
        Do(() => m.Invoke(Form, args));
    }

    // Runs the update again on a new thread, as the settings menu does, and lets the window take its results.
    public Window Rerun()
    {
        Thread t = new Thread(() => Launcher.GetMethod("RunUpdate", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Form, null)) { IsBackground = true };
        t.Start();
        Assert.True(t.Join(60000), "the update did not end");
        // An empty action queued behind whatever RunUpdate posted to the form; once it runs, those
        // earlier posts have been handled.
        Do(delegate { });
        return this;
    }

    // Waits until the work thread has ended and the server status has come.
    public Window Idle()
    {
        // At most 300 × 100 ms = 30 s. The loop stops once busy is false and online has a value;
        // only busy is asserted afterwards.
        for (int i = 0; i < 300 && (Get<bool>("busy") || Get<bool?>("online") == null); i++) Thread.Sleep(100);
        Assert.False(Get<bool>("busy"));
        return this;
    }

    /// <summary>
    /// True when the form's thread has ended, meaning Application.Run returned after the form
    /// closed.
    /// </summary>
    public bool Closed(int ms) { return ui.Join(ms); }

    // Runs an action on a new thread, closing each form that it opens (a launcher window once its
    // work has ended) but the one given; returns the caption of the first.
    public static string FirstFormOf(Action action, Form other = null)
    {
        Thread t = new Thread(() => action()) { IsBackground = true };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        string first = null;
        // Polls for up to 600 × 100 ms = 60 s, or until the action's thread ends.
        for (int i = 0; i < 600 && !t.Join(100); i++)
            foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f != other).ToArray())
            {
                // The caption stays null if no form other than "other" ever opens.
                first = first ?? f.Text;
                FieldInfo busy = f.GetType().GetField("busy", BindingFlags.NonPublic | BindingFlags.Instance);
                // A form without a "busy" field, such as a message box, is closed at once. A
                // launcher window is closed only once its handle exists and its work has ended.
                if (f.IsHandleCreated && (busy == null || !(bool)busy.GetValue(f))) f.BeginInvoke((Action)f.Close);
            }
        Assert.True(t.Join(0), "a form stayed open");
        return first;
    }

    public void Dispose()
    {
        // Closes the form only if its thread is still running; a form closed by Play is already
        // gone.
        if (!Closed(0)) Do(Form.Close);
        Assert.True(Closed(30000), "the window did not close");
    }
}

public class WindowTests
{
    [Fact]
    public void ShowsNewsLinksUpdateAndServerStatus()
    {
        using (StandIns s = new StandIns().WithGame())
        {
            s.Write("data/things/itens.dat", "itens");
            // Entries are split at blank lines in either line-ending style, and a run of several
            // blank lines yields no empty entry. The first line of each entry is its title and the
            // rest is its body, so "Terceira" has an empty body.
            s.Write("noticias.txt", "Primeira\nCorpo da primeira.\r\n\r\nSegunda\nCorpo\n\n\nTerceira\n", "launcher");
            // Expected: keys lower-cased and trimmed ("Wiki" becomes "wiki"). The ftp link, the
            // empty key and the line without "=" are dropped. "site" and "conta" appear even
            // though the file does not list them.
            s.Write("links.txt", "discord=https://discord.example/x\nWiki = http://wiki.example/\nloja=ftp://loja.example/\n=https://vazio.example/\nsem igual\n", "launcher");
            s.Start();
            string dir = StandIns.NewFolder();
            using (Window w = new Window(dir).Idle())
            {
                List<string[]> news = w.Get<List<string[]>>("news");
                Assert.Equal(new[] { "Primeira", "Corpo da primeira." }, news[0]);
                Assert.Equal(new[] { "Segunda", "Corpo" }, news[1]);
                Assert.Equal(new[] { "Terceira", "" }, news[2]);
                Assert.Equal(3, news.Count);
                Assert.Equal(new Dictionary<string, string> { { "site", "https://kronoson.example/" }, { "conta", "https://kronoson.example/" }, { "discord", "https://discord.example/x" }, { "wiki", "http://wiki.example/" } }, w.Get<Dictionary<string, string>>("links"));
                // Two files: itens.dat and the exe that WithGame adds.
                Assert.Equal("Jogo atualizado (2 arquivos). Bom jogo!", w.Get<string>("updText"));
                Assert.True(w.Get<bool>("ready"));
                string version = File.ReadAllText(Path.Combine(s.Data, "client", "manifest.json"));
                // `"version": ` is 11 characters long, and the 13 characters that follow are read
                // as milliseconds since 1970, shown in local time as dd/MM/yyyy HH:mm.
                version = version.Substring(version.IndexOf("\"version\": ") + 11, 13);
                Assert.Equal(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(long.Parse(version)).ToLocalTime().ToString("dd/MM/yyyy HH:mm"), w.Get<string>("clientVersion"));
                // The updater's record keeps a checksum per data file plus the version under
                // "__version". The exe is not recorded in it.
                string memory = File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "otcr", "otclient", "otclient", "ote_updater.json"));
                Assert.Contains("\"data/things/itens.dat\":\"", memory);
                Assert.DoesNotContain("LansaNor.exe", memory);
                Assert.Contains("\"__version\":\"" + version + "\"", memory);
                Assert.True(w.Get<bool?>("online"));
                Assert.Equal(17, w.Get<int>("players"));
                Assert.InRange(w.Get<long>("uptime"), 0, 60);

                // The settings menu's check runs the same Updater again: nothing to do now.
                File.Delete(Path.Combine(dir, "launcher-cache.txt"));
                // With the cache deleted, every file is checked again and all of them match, so
                // the text changes to the up-to-date message.
                Assert.Equal("O jogo está em dia. Bom jogo!", w.Rerun().Idle().Get<string>("updText"));
            }
        }
    }

    [Fact]
    public void NewsListScrollsToItsEndAndNoFurther()
    {
        using (StandIns s = new StandIns())
        {
            // Twelve two-line entries separated by blank lines, more than the list shows at once.
            s.Write("noticias.txt", string.Join("\n\n", Enumerable.Range(1, 12).Select(i => "Notícia " + i + "\nTexto " + i)), "launcher");
            s.Start(gameServer: false);
            using (Window w = new Window(StandIns.NewFolder()).Idle())
            {
                float sc = w.Get<float>("sc");
                // One wheel notch down (delta -120) at a window point scaled by sc, so the point
                // lands on the same spot at any display scale.
                MouseEventArgs down = new MouseEventArgs(MouseButtons.None, 0, (int)(1025 * sc), (int)(585 * sc), -120);
                int last = -1;
                // Scrolls until one notch no longer moves the list, with at most 40 notches.
                // Refresh repaints before the next notch.
                for (int i = 0; i < 40 && w.Get<int>("newsScroll") != last; i++)
                {
                    last = w.Get<int>("newsScroll");
                    w.Call("OnMouseWheel", down);
                    w.Call("Refresh");
                }
                // The list did scroll, and the last notch left it where it was.
                Assert.InRange(last, 30, 1000);
                Assert.Equal(last, w.Get<int>("newsScroll"));
            }
        }
    }

    // Open: the key's link, else the fallback's, else "Em breve!" (the caption of the launcher's messages).
    [Fact]
    public void LinkWithoutAnyUrlSaysEmBreve()
    {
        // No game, no links file and no game server: only the links the launcher has without
        // links.txt.
        using (new StandIns().Start(gameServer: false))
        using (Window w = new Window(StandIns.NewFolder()).Idle())
        {
            // "noticias" falls back to "site", which has a link, so no message opens and the
            // result is null.
            Assert.Null(Window.FirstFormOf(() => w.Call("Open", "noticias", "site"), w.Form));
            // "wiki" has no link and its fallback is null, so a message opens, captioned "Solrovik
            // ON".
            Assert.Equal("Solrovik ON", Window.FirstFormOf(() => w.Call("Open", "wiki", null), w.Form));
        }
    }

    [Fact]
    public void PlayStartsTheGameInItsFolderAndCloses()
    {
        using (StandIns s = new StandIns().WithGame().Start())
        {
            string dir = StandIns.NewFolder();
            // Not in a using block, because Play closes the window itself.
            Window w = new Window(dir).Idle();
            w.Call("Play");
            Assert.True(w.Closed(10000));
            string ran = Path.Combine(dir, "jogo-rodou.txt");
            // The game runs as a separate process, so its file can appear after the window has
            // closed; the test polls for up to 10 s.
            for (int i = 0; i < 100 && !File.Exists(ran); i++) Thread.Sleep(100);
            // The recorded folder equals dir, which shows that the game was started with the game
            // folder as its working directory.
            Assert.Equal(dir + "\n", File.ReadAllText(ran));
        }
    }

    [Fact]
    public void WithoutServersShowsTheFailures()
    {
        // Start is never called, so neither the update server nor the game server answers.
        string dir = StandIns.NewFolder();
        using (Window w = new Window(dir).Idle())
        {
            Assert.Equal("Não consegui carregar as notícias (sem internet?).", w.Get<string>("newsError"));
            Assert.StartsWith("Não consegui baixar o jogo: ", w.Get<string>("updText"));
            Assert.False(w.Get<bool>("ready"));
            // Online is false rather than null, so the failed status check still counts as an
            // answer and Idle can end.
            Assert.False(w.Get<bool?>("online"));
        }
    }
}
