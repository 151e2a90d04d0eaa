using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Xunit;

// The stand-ins hold ports 443 and 7171, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The web, update and game server stand-ins of stubs/, run on a data folder that each test makes.
sealed class StandIns : IDisposable
{
    /// <summary>
    /// Found once per test run by walking up from the build output folder until one of its
    /// ancestors contains a stubs folder.
    /// </summary>
    static readonly string Stubs = FindStubs();
    public readonly string Data = NewFolder();
    Process web, game;

    static string FindStubs()
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir);
        return Path.Combine(dir, "stubs");
    }

    public static string NewFolder()
    {
        // The GUID in "N" format is 32 hex digits without dashes, so every test gets its own
        // folder name.
        string dir = Path.Combine(Path.GetTempPath(), "launcher-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    // Puts a file under client/files (rel '/' separated), or elsewhere in the data folder.
    public string Write(string rel, string text, string under = "client/files")
    {
        string full = Path.Combine(Data, under, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(full));
        File.WriteAllText(full, text);
        return full;
    }

    public StandIns WithGame()
    {
        string exe = Path.Combine(Data, "client", "files", "LansaNor.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(exe));
        File.Copy(Path.Combine(Stubs, "run", "LansaNor.exe"), exe);
        return this;
    }

    public StandIns Start(bool webServer = true, bool gameServer = true)
    {
        string certs = Environment.GetEnvironmentVariable("STAND_IN_CERTS");
        // The certificate and key come from the folder named by the STAND_IN_CERTS environment
        // variable.
        if (webServer) web = Run("web.py", 443, Data, Path.Combine(certs, "cert.pem"), Path.Combine(certs, "key.pem"));
        if (gameServer) game = Run("game.py", 7171, "17");
        return this;
    }

    static Process Run(string script, int port, params string[] args)
    {
        Process p = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Stubs, script) + "\" \"" + string.Join("\" \"", args) + "\"") { UseShellExecute = false });
        // Tries up to 100 connections with 100 ms sleeps between them, so a server has about 10
        // seconds to accept on its port.
        for (int i = 0; i < 100; i++, Thread.Sleep(100))
            try { using (new TcpClient("127.0.0.1", port)) return p; } catch (SocketException) { }
        throw new Exception(script + " did not start");
    }

    // Runs the built launcher as its users do: mono Launcher.exe --verificar DIR.
    public static string Verificar(string dir, out int exit)
    {
        using (Process p = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Launcher.exe") + "\" --verificar \"" + dir + "\"") { UseShellExecute = false }))
        {
            // A launcher still running after 120000 ms (two minutes) fails the test.
            Assert.True(p.WaitForExit(120000), "the launcher did not end");
            exit = p.ExitCode;
        }
        return File.ReadAllText(Path.Combine(dir, "launcher-resultado.txt"));
    }

    public void Dispose()
    {
        // Fields stay null for servers that Start skipped, and the wait frees the ports before the
        // next test.
        foreach (Process p in new[] { web, game })
            if (p != null) { p.Kill(); p.WaitForExit(); }
    }
}
