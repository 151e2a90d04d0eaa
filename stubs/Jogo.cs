// Stand-in for the game client that Play starts: it records that it ran, and in which folder,
// in jogo-rodou.txt in the folder that it runs in, and exits.
using System;
using System.IO;

static class Jogo
{
    static void Main()
    {
        File.WriteAllText("jogo-rodou.txt", Environment.CurrentDirectory + "\n");
        Console.WriteLine("Jogo rodou em " + Environment.CurrentDirectory);
    }
}
