using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Job 2: Program.Main asks about a newer launcher before it opens the window.
public class PromptTests
{
    [Fact]
    public void OnlyALargerLauncherVersionBringsThePromptFirst()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", StandIns.NewFolder());
        Assert.Equal("ZalroTec", FirstFormOfMain("1795373728"));
        Assert.Equal("LansaNor", FirstFormOfMain("1795373727"));
    }

    // Runs Program.Main, answers the prompt by closing it and closes the window once its work ends.
    static string FirstFormOfMain(string version)
    {
        using (StandIns s = new StandIns())
        {
            s.Write("version.txt", version + "\n", "launcher");
            s.Start();
            MethodInfo main = Assembly.Load("Launcher").GetType("Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            Thread ui = new Thread(() => main.Invoke(null, new object[] { new string[0] }));
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            string first = null;
            while (!ui.Join(100))
                foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
                {
                    if (first == null) first = f.Text;
                    FieldInfo busy = f.GetType().GetField("busy", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (f.IsHandleCreated && (busy == null || !(bool)busy.GetValue(f))) f.BeginInvoke((Action)f.Close);
                }
            return first;
        }
    }
}
