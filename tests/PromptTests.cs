/*
 * Writes a launcher version.txt, starts the servers and invokes the Launcher assembly's private
 * static Program.Main with no arguments, then reports the caption of the first form it opens. With
 * the higher of the two versions, a form captioned "ZalroTec" opens first; with the lower one, the
 * launcher window "LansaNor" does.
 */
using System;
using System.Reflection;
using Xunit;

// Program.Main asks about a newer launcher before it opens the window.
public class PromptTests
{
    [Fact]
    public void OnlyALargerLauncherVersionBringsThePromptFirst()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", StandIns.NewFolder());
        Assert.Equal("ZalroTec", FirstFormOfMain("1795373728"));
        Assert.Equal("LansaNor", FirstFormOfMain("1795373727"));
    }

    static string FirstFormOfMain(string version)
    {
        using (StandIns s = new StandIns())
        {
            s.Write("version.txt", version + "\n", "launcher");
            s.Start();
            MethodInfo main = Assembly.Load("Launcher").GetType("Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            // FirstFormOf closes each form that Main opens, so that Main can return.
            return Window.FirstFormOf(() => main.Invoke(null, new object[] { new string[0] }));
        }
    }
}
