/*
 * Each test serves some files, runs the launcher's verify mode on a folder and checks three
 * things: its printed report, its exit code and what ends up on disk. The report gives how many
 * files were downloaded, how many of those replaced a differing local file, and which exe was
 * chosen. Some tests call Verificar twice on the same folder, because the second run reads what
 * the first one left there, including launcher-cache.txt.
 */
using System;
using System.IO;
using Xunit;

// Launcher.exe --verificar DIR against the update server stand-in.
public class VerificarTests
{
    [Fact]
    public void FillsAnEmptyFolder()
    {
        using (StandIns s = new StandIns().WithGame())
        {
            s.Write("data/things/itens.dat", "itens");
            s.Write("modules/game/a b.otml", "modulo");
            s.Start(gameServer: false);
            string dir = StandIns.NewFolder();
            int exit;
            // Three downloads: the two files written here and LansaNor.exe, which the last assert
            // compares byte for byte with the copy under client/files.
            Assert.Equal("ok\nbaixados=3\nconsertados=0\nexe=LansaNor.exe\n", StandIns.Verificar(dir, out exit));
            Assert.Equal(0, exit);
            Assert.Equal("itens", File.ReadAllText(Path.Combine(dir, "data", "things", "itens.dat")));
            Assert.Equal("modulo", File.ReadAllText(Path.Combine(dir, "modules", "game", "a b.otml")));
            Assert.Equal(File.ReadAllBytes(Path.Combine(s.Data, "client", "files", "LansaNor.exe")), File.ReadAllBytes(Path.Combine(dir, "LansaNor.exe")));
        }
    }

    [Fact]
    public void RepairsOnlyTheChangedFile()
    {
        using (StandIns s = new StandIns().WithGame())
        {
            s.Write("data/things/itens.dat", "itens");
            s.Write("data/mapa.otbm", "mapa");
            s.Start(gameServer: false);
            string dir = StandIns.NewFolder();
            int exit;
            // The first run fills the folder, and then one file is changed, so that the second run
            // has exactly one file to repair.
            StandIns.Verificar(dir, out exit);
            File.WriteAllText(Path.Combine(dir, "data", "mapa.otbm"), "estragado");
            // Only the changed file is downloaded again, and it counts as repaired because a local
            // copy already existed; itens.dat still matches and is not fetched.
            Assert.StartsWith("ok\nbaixados=1\nconsertados=1\n", StandIns.Verificar(dir, out exit));
            Assert.Equal("mapa", File.ReadAllText(Path.Combine(dir, "data", "mapa.otbm")));
        }
    }

    [Fact]
    public void KeepsTheOldFileWhenTheDownloadArrivesDifferent()
    {
        using (StandIns s = new StandIns())
        {
            string served = s.Write("data/mapa.otbm", "mapa");
            s.Start(gameServer: false);
            // The served file changes after Start, so the file that arrives no longer matches what
            // the server lists for it.
            File.WriteAllText(served, "outro mapa");
            string dir = StandIns.NewFolder();
            string local = Path.Combine(dir, "data", "mapa.otbm");
            Directory.CreateDirectory(Path.GetDirectoryName(local));
            File.WriteAllText(local, "velho");
            int exit;
            Assert.StartsWith("erro: o arquivo data/mapa.otbm chegou diferente do esperado\n", StandIns.Verificar(dir, out exit));
            Assert.Equal(1, exit);
            // A failed download leaves the old local file untouched and removes the temporary
            // ".baixando" copy beside it.
            Assert.Equal("velho", File.ReadAllText(local));
            Assert.False(File.Exists(local + ".baixando"));
        }
    }

    // Files of Cfg.SmallFile or more trust launcher-cache.txt while size and write time agree.
    [Fact]
    public void LargeFileTrustsTheCacheUntilItIsDeleted()
    {
        using (StandIns s = new StandIns())
        {
            // 2 << 20 is 2,097,152 characters of 'a'.
            string served = s.Write("grande.spr", new string('a', 2 << 20));
            s.Start(gameServer: false);
            string dir = StandIns.NewFolder(), big = Path.Combine(dir, "grande.spr");
            // The copy matches the served file, so the first run downloads nothing and records the
            // file's size and write time in the cache.
            File.Copy(served, big);
            DateTime written = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            File.SetLastWriteTimeUtc(big, written);
            int exit;
            Assert.StartsWith("ok\nbaixados=0\n", StandIns.Verificar(dir, out exit));
            // Same length, restored write time: the cache entry still agrees, so the wrong content
            // goes unnoticed and nothing is downloaded.
            File.WriteAllText(big, new string('b', 2 << 20));
            File.SetLastWriteTimeUtc(big, written);
            Assert.StartsWith("ok\nbaixados=0\n", StandIns.Verificar(dir, out exit));
            // Without the cache the content is checked again, and the 'b' file is replaced by the
            // served 'a' file.
            File.Delete(Path.Combine(dir, "launcher-cache.txt"));
            Assert.StartsWith("ok\nbaixados=1\nconsertados=1\n", StandIns.Verificar(dir, out exit));
            Assert.Equal('a', File.ReadAllText(big)[0]);
        }
    }

    // A manifest written by the test: keys leaving DIR are neither checked nor written, and with
    // no "binary" the game exe is Cfg.ExeName, checked like any other file.
    [Fact]
    public void SkipsKeysOutsideTheFolderAndFallsBackToCfgExeName()
    {
        using (StandIns s = new StandIns().WithGame())
        {
            s.Write("fora.txt", "fora", "");
            s.Start(gameServer: false);
            string outside = Path.Combine(s.Data, "fora.txt");
            // Both "../fora.txt" and the absolute path of fora.txt lie outside DIR. Only
            // LansaNor.exe carries its real checksum, and the manifest has no "binary" key.
            s.Write("manifest.json", "{\"files\":{\"../fora.txt\":\"1\",\"" + outside + "\":\"1\",\"LansaNor.exe\":\"" + Crc(Path.Combine(s.Data, "client", "files", "LansaNor.exe")) + "\"},\"version\":1}", "client");
            string dir = StandIns.NewFolder();
            int exit;
            // One download: the exe. Both outside keys are ignored.
            Assert.Equal("ok\nbaixados=1\nconsertados=0\nexe=LansaNor.exe\n", StandIns.Verificar(dir, out exit));
            Assert.True(File.Exists(Path.Combine(dir, "LansaNor.exe")));
            // Nothing is written beside DIR, and the served fora.txt keeps its content.
            Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(dir), "fora.txt")));
            Assert.Equal("fora", File.ReadAllText(outside));
        }
    }

    static string Crc(string path)
    {
        // Calls the launcher's own public static Crc.OfFile, so that the manifest holds a checksum
        // in the form the launcher computes.
        return (string)System.Reflection.Assembly.Load("Launcher").GetType("Crc").GetMethod("OfFile").Invoke(null, new object[] { path });
    }
}
