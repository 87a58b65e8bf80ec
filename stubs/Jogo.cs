// Stand-in for the game (STFU.exe), which can't be had here: when started it
// appends one line to aberto.txt in its working folder and exits.
using System;
using System.IO;

static class Jogo
{
    static void Main()
    {
        File.AppendAllText("aberto.txt", "aberto em " + Environment.CurrentDirectory + Environment.NewLine);
    }
}
