// Stand-in for the game "Heaven Unmade", which is not rebuilt here: it prints the arguments that the
// launcher started it with, and leaves them in launched-with.txt beside itself.
using System;
using System.IO;

static class Game
{
    static void Main(string[] args)
    {
        string line = "Heaven Unmade (stand-in) started with: " + string.Join(" ", args);
        Console.WriteLine(line);
        File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launched-with.txt"), line + "\n");
    }
}
