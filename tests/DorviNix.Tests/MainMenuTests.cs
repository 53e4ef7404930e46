/*
 * Runs the main menu and some runtime helpers through EngineHost and clicks at fixed screen
 * points. It checks the screen texts, the halo mesh facing the camera, the title flash, the
 * delayed scene load, the quit request, volume scaling from the settings, clamping of stored
 * values, the runtime root and a one-shot sound. xUnit builds a new instance per test, so the
 * constructor gives every test an emptied preferences file at the path named by DORVINIX_PREFS.
 * The engine state is static, so a test relies on what StartMenu or EngineHost.Start rebuilds, not
 * on earlier tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DorviNix;
using DorviNix.Audio;
using DorviNix.Play;
using DorviNix.Settings;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class MainMenuTests
{
    // Button centres on the 1920x1080 screen: the column starts 118 px from the left and 285 px
    // from the top, each button 380x58 and 72 px below the previous one.
    private static readonly Vector2 NewGame = new Vector2(308f, 766f);
    /// <summary>
    /// Credits is the third button. The first centre is 1080 − 285 − 58/2 = 766 and each next one
    /// is 72 lower, giving 694 (not clicked here), then 622, then 550 for Quit; x is 118 + 380/2 =
    /// 308.
    /// </summary>
    private static readonly Vector2 Credits = new Vector2(308f, 622f);
    private static readonly Vector2 Quit = new Vector2(308f, 550f);

    public MainMenuTests()
    {
        // File.Delete does not throw when the file is absent, so a first run needs no existing
        // file.
        string prefs = Path.Combine(Path.GetTempPath(), "dorvinix-menu-tests.txt");
        Environment.SetEnvironmentVariable("DORVINIX_PREFS", prefs);
        File.Delete(prefs);
    }

    private static void StartMenu()
    {
        GameScenes.Start();
        // One frame runs after the start, before a test reads the screen or clicks.
        EngineHost.Step();
    }

    private static void Click(Vector2 point) => Player.Click(point.x, point.y);

    [Fact]
    public void MenuShowsTitleAndFourButtons()
    {
        StartMenu();
        // Assert.Equal on the sequence also checks the order: title, subtitle, then the four
        // button labels from top to bottom.
        Assert.Equal(new[] { "DORVINIX", "ПРОБУЖДЕНИЕ КЛИНКА", "Новая игра", "Настройки", "Разработчики", "Выйти" }, EngineHost.ScreenTexts());

        // The halo's faces turn to the camera (Unity's front faces wind clockwise, normal b-a × c-a).
        Transform halo = GameObject.Find("Broken_Halo").transform;
        Mesh ring = halo.GetComponent<MeshFilter>().sharedMesh;
        Vector3 eye = Camera.main.transform.position;
        for (int i = 0; i < ring.triangles.Length; i += 3)
        {
            Vector3[] corner = Enumerable.Range(i, 3).Select(k => halo.TransformPoint(ring.vertices[ring.triangles[k]])).ToArray();
            // The strict > 0 also fails a zero-area triangle, whose cross product is zero.
            Assert.True(Vector3.Dot(Vector3.Cross(corner[1] - corner[0], corner[2] - corner[0]), eye - corner[0]) > 0f);
        }
    }

    [Fact]
    public void CreditsFlashTheTitleAndAClickOutsideDoesNothing()
    {
        StartMenu();
        Text title = UnityEngine.Object.FindObjectsByType<Text>(FindObjectsSortMode.None).Single(t => t.text == "DORVINIX");
        Color holy = title.color;
        Click(Credits);
        // The click changes the title colour at once, and 0.5 s later it has its first colour
        // again.
        Assert.NotEqual(holy, title.color);
        EngineHost.Run(0.5f);
        Assert.Equal(holy, title.color);

        List<string> before = EngineHost.ScreenTexts();
        // x 1500 lies far right of the button column, which ends at 118 + 380 = 498, so this point
        // misses every button.
        Click(new Vector2(1500f, 200f));
        EngineHost.Run(5f);
        Assert.Equal(before, EngineHost.ScreenTexts());
        Assert.False(EngineHost.QuitRequested);
        Assert.Equal("MainMenu", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
    }

    [Fact]
    public void NewGameRunsTheTransitionThenLoadsTheVillage()
    {
        StartMenu();
        var loaded = new List<string>();
        EngineHost.SceneLoaded += loaded.Add;
        try
        {
            // An empty PrototypeCombat scene is registered so the load after the transition has a
            // scene to open.
            EngineHost.RegisterScene("PrototypeCombat", () => { });
            Click(NewGame);
            EngineHost.Run(4f);
            Assert.Empty(loaded);
            EngineHost.Run(1f);
            // Nothing is loaded at 4 s and the scene is loaded by 5 s, so the transition ends
            // between the two.
            Assert.Equal(new[] { "PrototypeCombat" }, loaded);
        }
        finally
        {
            // Unsubscribed in finally because the event is static and would otherwise keep adding
            // later tests' loads to this list.
            EngineHost.SceneLoaded -= loaded.Add;
        }
    }

    [Fact]
    public void QuitEndsTheProgram()
    {
        StartMenu();
        Click(Quit);
        Assert.True(EngineHost.QuitRequested);
    }

    [Fact]
    public void SettingsScaleMusicAndEffectsSources()
    {
        AudioSource loop = null, named = null, effect = null;
        EngineHost.RegisterScene("Audio", () =>
        {
            loop = new GameObject("Wind").AddComponent<AudioSource>();
            loop.loop = true;
            named = new GameObject("Village Theme").AddComponent<AudioSource>();
            effect = new GameObject("Hit").AddComponent<AudioSource>();
            effect.volume = 0.8f;
        });
        EngineHost.Start("Audio", typeof(DorviNixGameSettings).Assembly);
        // The looping source starts at 0.5 under the default music setting.
        Assert.Equal(0.5f, loop.volume, 3);

        DorviNixGameSettings.SetMusicVolume(0.2f);
        DorviNixGameSettings.SetEffectsVolume(0.25f);
        Assert.Equal(0.2f, loop.volume, 3);
        Assert.Equal(0.2f, named.volume, 3);
        // Worked numbers: the looping source and the "Village Theme" source go from base 1 to 1 ×
        // 0.2, and the effect goes from base 0.8 to 0.8 × 0.25 = 0.2.
        Assert.Equal(0.2f, effect.volume, 3);

        // Volumes scale from each source's first-seen base, so they do not compound.
        DorviNixGameSettings.SetEffectsVolume(1f);
        Assert.Equal(0.8f, effect.volume, 3);
    }

    [Fact]
    public void StoredSettingsAreClamped()
    {
        // Both stored values lie outside 0 to 1, one above and one below.
        File.WriteAllLines(Environment.GetEnvironmentVariable("DORVINIX_PREFS"), new[] { "DorviNix.Settings.MusicVolume=3", "DorviNix.Settings.CameraX=-2" });
        StartMenu();
        Assert.Equal(1f, DorviNixGameSettings.MusicVolume01);
        Assert.Equal(0f, DorviNixGameSettings.CameraX01);
        // At the clamped CameraX of 0 the multiplier reads 0.2.
        Assert.Equal(0.2f, DorviNixGameSettings.CameraXMultiplier, 3);
    }

    [Fact]
    public void RuntimeRootIsReusedAndBlankNamesFallBack()
    {
        EngineHost.RegisterScene("Empty", () => { });
        EngineHost.Start("Empty", typeof(RuntimeHierarchy).Assembly);
        Transform root = RuntimeHierarchy.GetOrCreateRoot("Runtime_Test");
        // A second call with the same name returns the same Transform, not a new root.
        Assert.Same(root, RuntimeHierarchy.GetOrCreateRoot("Runtime_Test"));
        // A whitespace-only name falls back to the root named "Runtime".
        Assert.Equal("Runtime", RuntimeHierarchy.GetOrCreateRoot("  ").name);

        var child = new GameObject("Spark");
        child.transform.position = new Vector3(1f, 2f, 3f);
        RuntimeHierarchy.ParentToRoot(child, "Runtime_Test");
        Assert.Same(root, child.transform.parent);
        // Parenting keeps the child's world position at (1, 2, 3).
        Assert.Equal(new Vector3(1f, 2f, 3f), child.transform.position);
    }

    [Fact]
    public void PlayAtPointCreatesASourceAndDestroysItAfterTheClip()
    {
        StartMenu();
        DorviNixAudioCatalog.PlayAtPoint(DorviNixAudioCue.DemonDeath, new Vector3(4f, 0f, 2f), 3f);
        GameObject host = GameObject.Find("SFX_DemonDeath");
        AudioSource source = host.GetComponent<AudioSource>();
        Assert.True(source.isPlaying);
        Assert.Equal(0.5f, source.volume); // clamped to 1, times the default effects setting
        Assert.Equal(new Vector3(4f, 0f, 2f), host.transform.position);
        EngineHost.Run(3.1f);
        // Unity's != and == operators treat a destroyed object as null, which Assert.NotNull and
        // Assert.Null would not see. The host survives 3.1 s and is gone by 3.4 s.
        Assert.True(host != null);
        EngineHost.Run(0.3f);
        Assert.True(host == null);
    }
}
