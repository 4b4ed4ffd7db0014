// Stand-in for the game, TelviTo.exe, which the launcher starts at the end. It only appends one
// line with its arguments to started.txt in its working folder, so that a run can see that the
// launcher started it, in which folder and with what.
using System;
using System.IO;

static class TelviTo
{
    private static void Main(string[] args)
    {
        File.AppendAllText("started.txt", string.Join(" ", args) + Environment.NewLine);
    }
}
