// The launcher's start: `Game [--game DIR] [--seconds N] [--at SECONDS "Page/Path:Item"]... [--no-quit] [--melon NAME]`.
// It runs the game in DIR (default: the current folder) for N seconds of game time (default 30), pressing the BoneMenu
// items given with --at when their time comes, prints the BoneMenu tree and quits; with --no-quit it ends without
// quitting, as a crashed or killed game does; --melon registers one more (empty) melon of that name.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BoneLib.StandIn;
using Game;

string folder = Directory.GetCurrentDirectory();
float seconds = 30f;
bool quit = true;
var extra = new List<string>();
var presses = new List<(float At, string Page, string Item)>();
for (int i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--game": folder = args[++i]; break;
        case "--seconds": seconds = float.Parse(args[++i], CultureInfo.InvariantCulture); break;
        case "--no-quit": quit = false; break;
        case "--melon": extra.Add(args[++i]); break;
        case "--at":
            float at = float.Parse(args[++i], CultureInfo.InvariantCulture);
            var path = args[++i];
            int colon = path.LastIndexOf(':');
            presses.Add((at, path[..colon], path[(colon + 1)..]));
            break;
        default: Console.Error.WriteLine($"Unknown argument {args[i]}"); return 2;
    }
}

var game = new Launcher(folder, extra.ToArray());
game.LoadLevel();
var due = presses.OrderBy(p => p.At).ToList();
for (float t = 0f; t < seconds; t += Launcher.FrameSeconds)
{
    while (due.Count > 0 && due[0].At <= t)
    {
        Console.WriteLine($"Pressing {due[0].Page} > {due[0].Item}");
        Menu.Find(due[0].Page, due[0].Item).Press();
        due.RemoveAt(0);
    }
    game.Frame();
}
Console.WriteLine("BoneMenu:");
Menu.Print(Console.Out);
if (!quit) return 0;
game.Quit();
Console.WriteLine("Quit.");
return 0;
