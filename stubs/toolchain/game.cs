// Stand-in for the recompiled game, built by the stand-in cmake.exe. The game itself is not
// rebuilt: this only prints where it runs and whether its assets stand beside it.
using System;
using System.IO;

internal static class Game {
    private static int Main() {
        string exe = typeof(Game).Assembly.Location;
        string xex = Path.Combine(Path.GetDirectoryName(exe), "assets", "default.xex");
        Console.WriteLine("stand-in game " + exe);
        Console.WriteLine("assets/default.xex " + (File.Exists(xex) ? "found" : "missing"));
        return 0;
    }
}
