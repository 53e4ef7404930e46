/*
 * Opens the settings panel from the main menu and works its controls with the mouse. It checks the
 * stored values, the percentages and on/off labels on screen, that changes survive a restart of
 * the menu, reset, closing by the control and by Escape, and that a closed panel leaves the
 * settings event. The constructor points the preferences at this class's own file, empties it and
 * starts the menu, so each test opens a fresh menu on default values. Controls are found by image
 * name, optionally under a named row, and clicked at the centre of the screen points they cover.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using DorviNix.Play;
using DorviNix.Settings;
using DorviNix.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

public class SettingsPanelTests
{
    private static readonly string PrefsPath = Path.Combine(Path.GetTempPath(), "dorvinix-settings-panel-tests.txt");

    public SettingsPanelTests()
    {
        Environment.SetEnvironmentVariable("DORVINIX_PREFS", PrefsPath);
        File.Delete(PrefsPath);
        GameScenes.Start();
        EngineHost.Step();
    }

    [Fact]
    public void SettingsButtonOpensThePanel()
    {
        Click("Настройки");
        Assert.Contains("НАСТРОЙКИ", EngineHost.ScreenTexts());
        Assert.Contains("Громкость музыки", EngineHost.ScreenTexts());
        // The default music volume shows as 50%.
        Assert.Contains("50%", EngineHost.ScreenTexts());
    }

    [Fact]
    public void CloseControlAndEscapeBringTheMenuBack()
    {
        Click("Настройки");
        Click("Закрыть");
        Assert.DoesNotContain("НАСТРОЙКИ", EngineHost.ScreenTexts());
        Click("Настройки");
        Assert.Contains("НАСТРОЙКИ", EngineHost.ScreenTexts());
        // Escape is pressed and released over two frames, like a key press, and closes the panel
        // just as the close control does.
        EngineHost.PressKey(Key.Escape);
        EngineHost.Step();
        EngineHost.ReleaseKey(Key.Escape);
        EngineHost.Step();
        Assert.DoesNotContain("НАСТРОЙКИ", EngineHost.ScreenTexts());
        Click("Настройки");
        Assert.Contains("НАСТРОЙКИ", EngineHost.ScreenTexts());
    }

    [Fact]
    public void MusicAndInvertChangesAreShownAndSurviveARestart()
    {
        Click("Настройки");
        Click("Громкость музыки/+");
        Click("Инверсия камеры Y/Переключить");
        // One "+" step moves 0.5 to 0.6, shown as 60%.
        Assert.Equal(0.6f, DorviNixGameSettings.MusicVolume01, 3);
        Assert.True(DorviNixGameSettings.InvertCameraY);
        Assert.Contains("60%", EngineHost.ScreenTexts());
        Assert.Equal(2, Count("Вкл")); // invert Y and fullscreen
        // The menu starts again without the file being deleted, so the values below must come back
        // from it.
        EngineHost.Start(GameScenes.MainMenu, typeof(DorviNixSettingsPanel).Assembly);
        EngineHost.Step();
        Click("Настройки");
        Assert.Equal(0.6f, DorviNixGameSettings.MusicVolume01, 3);
        Assert.True(DorviNixGameSettings.InvertCameraY);
        Assert.Contains("60%", EngineHost.ScreenTexts());
        Assert.Equal(2, Count("Вкл")); // invert Y and fullscreen
    }

    [Fact]
    public void ResetBringsBackDefaults()
    {
        Click("Настройки");
        Click("Громкость музыки/+");
        Click("Инверсия камеры Y/Переключить");
        Click("Сбросить");
        Assert.Equal(0.5f, DorviNixGameSettings.MusicVolume01, 3);
        Assert.False(DorviNixGameSettings.InvertCameraY);
        Assert.DoesNotContain("60%", EngineHost.ScreenTexts());
        Assert.Equal(1, Count("Вкл")); // fullscreen only
    }

    [Fact]
    public void EveryValueChangesThroughItsControl()
    {
        Click("Настройки");
        Click("Громкость эффектов/−");
        Click("Чувствительность камеры X/+");
        Click("Чувствительность камеры Y/−");
        Click("Полный экран/Переключить");
        Assert.Equal(0.4f, DorviNixGameSettings.EffectsVolume01, 3);
        Assert.Equal(0.6f, DorviNixGameSettings.CameraX01, 3);
        Assert.Equal(0.4f, DorviNixGameSettings.CameraY01, 3);
        Assert.False(DorviNixGameSettings.Fullscreen);
        Assert.Equal(2, Count("40%"));
        // Each control moved its value one step of 0.1 from 0.5. The two 40% labels are effects
        // and camera Y; the two off labels are fullscreen and invert Y, which is still off.
        Assert.Equal(2, Count("Выкл"));
    }

    [Fact]
    public void PanelFollowsOutsideChangesUntilDestroyedAndClicksNeedTheSameControl()
    {
        Click("Настройки");
        DorviNixGameSettings.SetCameraY(0.2f);
        // One frame is enough for the open panel to show a value changed outside it.
        EngineHost.Step();
        Assert.Contains("20%", EngineHost.ScreenTexts());

        // Pressed on "+" and released on "−": nothing fires.
        Click("Громкость музыки/+", "Громкость музыки/−");
        Assert.Equal(0.5f, DorviNixGameSettings.MusicVolume01, 3);

        // Taken before closing, because the close removes the panel.
        var panel = UnityEngine.Object.FindFirstObjectByType<DorviNixSettingsPanel>();
        Click("Закрыть");
        // The event's private static field is read by reflection. It is null when no handler is
        // left, hence the empty array below.
        var handlers = (Delegate)typeof(DorviNixGameSettings).GetField("SettingsChanged", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        // The cast to object compares references, so Unity's == is not used on the destroyed
        // panel.
        Assert.DoesNotContain(handlers?.GetInvocationList() ?? new Delegate[0], d => d.Target == (object)panel);
    }

    private static int Count(string text) => EngineHost.ScreenTexts().Count(t => t == text);

    internal static void Click(string path, string releasePath = null)
    {
        Vector2 press = CentreOf(path);
        // With no release path, the press and the release land on the same point.
        Vector2 release = releasePath == null ? press : CentreOf(releasePath);
        EngineHost.MoveMouse(press.x, press.y);
        EngineHost.PressMouse(0);
        EngineHost.Step();
        EngineHost.MoveMouse(release.x, release.y);
        EngineHost.ReleaseMouse(0);
        EngineHost.Step();
    }

    /// <summary>Finds the control's image by "object" or "row/object" and the middle of its hits on a 40-pixel screen grid (every control is larger).</summary>
    private static Vector2 CentreOf(string path)
    {
        string[] parts = path.Split('/');
        var rect = UnityEngine.Object.FindObjectsByType<UnityEngine.UI.Image>(FindObjectsSortMode.None)
            .First(i => i.name == parts[^1] && (parts.Length == 1 || i.transform.parent.name == parts[0])).rectTransform;
        // 48 × 27 points, 40 px apart from (20, 20) to (1900, 1060), cover the 1920 × 1080 screen.
        var hits = Enumerable.Range(0, 48).SelectMany(x => Enumerable.Range(0, 27).Select(y => new Vector2(x * 40 + 20, y * 40 + 20)))
            .Where(p => RectTransformUtility.RectangleContainsScreenPoint(rect, p)).ToList();
        // For a control whose hits run from x 140 to 260 and y 500 to 540, the centre is (200,
        // 520). With no hits, Min would throw.
        return new Vector2((hits.Min(p => p.x) + hits.Max(p => p.x)) / 2f, (hits.Min(p => p.y) + hits.Max(p => p.y)) / 2f);
    }
}
