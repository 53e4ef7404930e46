using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>What a person does at the keyboard and mouse, a frame at a time.</summary>
internal static class Player
{
    public static void Press(Key key)
    {
        EngineHost.PressKey(key);
        EngineHost.Step();
        EngineHost.ReleaseKey(key);
        EngineHost.Step();
    }

    public static void Hold(Key key, float seconds)
    {
        EngineHost.PressKey(key);
        EngineHost.Run(seconds);
        EngineHost.ReleaseKey(key);
        EngineHost.Step();
    }

    public static void Click(float x, float y, int button = 0)
    {
        EngineHost.MoveMouse(x, y);
        EngineHost.PressMouse(button);
        EngineHost.Step();
        EngineHost.ReleaseMouse(button);
        EngineHost.Step();
    }
}
