using System;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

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
        Click(button);
    }

    /// <summary>Runs frames until done holds, for the given time at most, and asserts that it holds.</summary>
    public static void RunUntil(Func<bool> done, float seconds)
    {
        for (float t = 0f; t < seconds && !done(); t += 1f / 60f)
        {
            EngineHost.Step();
        }

        Assert.True(done());
    }

    /// <summary>A click where the mouse already is, which leaves the camera as it is.</summary>
    public static void Click(int button = 0)
    {
        EngineHost.PressMouse(button);
        EngineHost.Step();
        EngineHost.ReleaseMouse(button);
        EngineHost.Step();
    }
}
