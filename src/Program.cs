/*
 * Runs in one of two modes. Given "--verificar" and a folder, it runs an Updater on that folder
 * without the GUI, writes a summary to launcher-resultado.txt there and exits 0 on success or 1 on
 * failure. Otherwise it offers to open the download page when a newer launcher version is
 * published, then shows LauncherForm on the per-user install folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

static class Program
{
    static string InstallDir
    {
        get
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(appData, Cfg.Folder);
        }
    }

    static void CheckLauncherVersion()
    {
        try
        {
            string txt = Updater.Get(Cfg.Base + "launcher/version.txt").Trim();
            long v = long.Parse(txt);
            // If downloading or parsing the remote number fails, the empty catch swallows the
            // error, so startup always reaches the form.
            if (v <= Cfg.Version) return;
            if (MessageBox.Show("Saiu uma versão nova do launcher. Quer abrir a página para baixar?", Cfg.Name, MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                Process.Start(Cfg.Base);
        }
        catch { }
    }

    [STAThread]
    static int Main(string[] args)
    {
        if (args.Length == 2 && args[0] == "--verificar")
        {
            Updater u = new Updater(args[1]);
            u.WriteMemory = false;
            // The folder is created first so the result file can be written there even when the
            // folder did not exist yet.
            Directory.CreateDirectory(args[1]);
            bool ok = u.Run();
            File.WriteAllText(Path.Combine(args[1], "launcher-resultado.txt"),
                (ok ? "ok" : "erro: " + u.Error) + "\nbaixados=" + u.Downloaded + "\nconsertados=" + u.Repaired + "\nexe=" + u.Exe + "\n");
            return ok ? 0 : 1;
        }

        Application.EnableVisualStyles();
        CheckLauncherVersion();
        Application.Run(new LauncherForm(InstallDir));
        return 0;
    }
}
