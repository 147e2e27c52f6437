// The host's part and no more: loads every plug-in in this program's folder through the BepInEx
// stand-in's loader (doing the prefab's part of the blank assets they load), sets up the game's scene as
// host with the local player, and runs frames.
// Standard input, one command a line: a key name (F5) presses that key for one frame; a number runs
// that many frames; end of input ends it.
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.InputSystem;

string folder = AppContext.BaseDirectory;
Paths.ConfigPath = Path.Combine(folder, "BepInEx", "config");
Prefabs.Register();
Chainloader.Start(folder);
GameScene.Host();

string line;
while ((line = Console.ReadLine()) != null)
{
    line = line.Trim();
    if (int.TryParse(line, out int frames))
    {
        Frames.Run(frames);
    }
    else if (Enum.TryParse(line, true, out Key key) && key != Key.None)
    {
        Keyboard.Press(key);
        Frames.Run(1);
    }
    else if (line.Length > 0)
    {
        Console.Error.WriteLine($"Not a key or a frame count: {line}");
    }
}
