// The launcher's start: `Game [--game DIR] [--seconds N] [--no-quit] [--melon NAME]`. It runs the game in DIR (default: the current
// folder) for N seconds of game time (default 30), prints the BoneMenu tree and quits; with --no-quit it ends without
// quitting, as a crashed or killed game does; --melon registers one more (empty) melon of that name.
using System;
using System.Globalization;
using System.IO;
using Game;

string folder = Directory.GetCurrentDirectory();
float seconds = 30f;
bool quit = true;
var extra = new System.Collections.Generic.List<string>();
for (int i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--game": folder = args[++i]; break;
        case "--seconds": seconds = float.Parse(args[++i], CultureInfo.InvariantCulture); break;
        case "--no-quit": quit = false; break;
        case "--melon": extra.Add(args[++i]); break;
        default: Console.Error.WriteLine($"Unknown argument {args[i]}"); return 2;
    }
}

var game = new Launcher(folder, extra.ToArray());
game.LoadLevel();
game.Run(seconds);
Console.WriteLine("BoneMenu:");
BoneLib.StandIn.Menu.Print(Console.Out);
if (!quit) return 0;
game.Quit();
Console.WriteLine("Quit.");
return 0;
