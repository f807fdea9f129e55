// Stand-in for the game RIVER.exe, which is a host program and is not rebuilt here. It only writes
// the arguments it was started with, one per line, to river-args.txt in its working folder, so
// that the updater's restart can be seen.
using System.IO;

static class River
{
    static void Main(string[] args)
    {
        File.WriteAllLines("river-args.txt", args);
    }
}
