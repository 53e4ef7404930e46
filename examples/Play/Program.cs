/*
 * Drives the game from standard input. Engine log lines and scene loads are echoed to the console,
 * and the game starts at the main menu. Each non-blank line is then split on spaces into a command
 * word and its arguments, which press keys or the mouse, advance time through EngineHost, or print
 * the on-screen texts. The loop ends at the end of input, on quit, or once the engine reports a
 * quit request.
 */
using System;
using System.Globalization;
using DorviNix.Play;
using UnityEngine;
using UnityEngine.InputSystem;

// The start: does Unity's player's part for the game. It reads typed commands from standard input,
// one a line, and runs frames between them (see README).
EngineHost.LogWritten += line => Console.WriteLine("[log] " + line);
EngineHost.SceneLoaded += name => Console.WriteLine("[scene] " + name);
GameScenes.Start();
EngineHost.Step();

string line;
while (!EngineHost.QuitRequested && (line = Console.ReadLine()) != null)
{
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0)
    {
        continue;
    }

    // Numbers use the invariant culture, so "0.5" reads the same whatever the system locale.
    float Number(int index) => float.Parse(words[index], CultureInfo.InvariantCulture);
    switch (words[0])
    {
        case "wait":
            EngineHost.Run(Number(1));
            break;
        case "press":
        case "hold":
            Key key = Enum.Parse<Key>(words[1], true);
            EngineHost.PressKey(key);
            // A press holds the key for one frame at 60 fps; "hold w 2" keeps W down for two
            // seconds before the release frame.
            EngineHost.Run(words[0] == "hold" ? Number(2) : 1f / 60f);
            EngineHost.ReleaseKey(key);
            EngineHost.Step();
            break;
        case "mouse":
            EngineHost.MoveMouse(Number(1), Number(2));
            EngineHost.Step();
            break;
        case "click":
        case "rclick":
            // click uses button 0 and rclick button 1; the press and the release each get a frame
            // of their own.
            int button = words[0] == "click" ? 0 : 1;
            EngineHost.MoveMouse(Number(1), Number(2));
            EngineHost.PressMouse(button);
            EngineHost.Step();
            EngineHost.ReleaseMouse(button);
            EngineHost.Step();
            break;
        case "screen":
            EngineHost.ScreenTexts().ForEach(text => Console.WriteLine("[screen] " + text));
            break;
        case "quit":
            return;
        default:
            Console.WriteLine("Unknown command: " + words[0]);
            break;
    }
}
