using System;
using System.IO;
using System.Linq;
using DorviNix.Play;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

/// <summary>The volume settings hold for the music and the sounds made during play.</summary>
public class AudioSettingsTests
{
    private static void StartWithPrefs(string prefs, string scene)
    {
        string path = Path.Combine(Path.GetTempPath(), "dorvinix-audio-tests.txt");
        Environment.SetEnvironmentVariable("DORVINIX_PREFS", path);
        File.WriteAllText(path, prefs + "\n");
        GameScenes.Start(scene);
        EngineHost.Step();
    }

    /// <summary>Music at 20% in the prefs, raised to 30% in the menu: the track plays at 0.42 × 0.3 in the village, after a cross-fade and across the capital's load.</summary>
    [Fact]
    public void MusicPlaysAtItsVolumeTimesTheMenusSettingThroughFadesAndTheCapital()
    {
        StartWithPrefs("DorviNix.Settings.MusicVolume=0.2", GameScenes.MainMenu);
        SettingsPanelTests.Click("Настройки");
        SettingsPanelTests.Click("Громкость музыки/+");
        SettingsPanelTests.Click("Закрыть");
        Player.Click(308f, 766f);
        Player.RunUntil(() => SceneManager.GetActiveScene().name == GameScenes.Village, 10f);

        AudioSource[] sources = GameObject.Find("DorviNix_Background_Music").GetComponentsInChildren<AudioSource>();
        float expected = 0.42f * 0.3f;
        Action playsAtTheSetting = () => Assert.Equal(expected, sources.Single(s => s.isPlaying).volume, 3);
        EngineHost.Run(1f);
        playsAtTheSetting();
        EngineHost.Run(8f); // the 12 s tracks cross-fade over 5 s
        Assert.All(sources, s => Assert.InRange(s.volume, 0.001f, expected + 0.001f));
        EngineHost.Run(4f);
        playsAtTheSetting();
        SceneManager.LoadScene(GameScenes.Capital);
        EngineHost.Step();
        playsAtTheSetting();
        EngineHost.Run(7f);
        playsAtTheSetting();
    }

    /// <summary>Effects at 40%: Galahad's and Abbadon's sources, and a demon's death one-shot, each at its own volume × 0.4.</summary>
    [Fact]
    public void EffectsScaleGalahadAbbadonAndTheOneShotsMadeDuringPlay()
    {
        StartWithPrefs("DorviNix.Settings.EffectsVolume=0.4", GameScenes.Capital);
        Assert.Equal(0.4f, GameObject.Find("Галахад").GetComponent<AudioSource>().volume, 3);
        Assert.Equal(0.4f, GameObject.Find("Король_Аббадон_У_Фонтана").GetComponent<AudioSource>().volume, 3);

        GameObject.Find("Демон_У_Фонтана_01").GetComponent<DorviNix.Enemies.TargetableEnemy>().ReceiveAreaDamage(1000f, null, false);
        EngineHost.Step();
        Assert.Equal(0.9f * 0.4f, GameObject.Find("SFX_DemonDeath").GetComponent<AudioSource>().volume, 3);
    }
}
