// Stand-in for the game client DalriVia.exe: appends the command line it got to log.txt in its own
// folder and exits.
using System;
using System.IO;

internal static class Game {
    static void Main(string[] args) {
        File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log.txt"), String.Join(" ", args) + "\n");
    }
}
