// Stand-in for the Flash Player projector, a host program this machine lacks: instead of playing
// the game it prints the loader URL that the launcher hands it, on one line, and exits.
using System;

public static class FlashPlayer {
    public static void Main(string[] args) {
        Console.WriteLine(string.Join(" ", args));
    }
}
