/*
 * Drives the real game scenes through EngineHost as a player would: key presses, clicks and frames
 * move the game forward, and the tests read on-screen texts, component state and the log. The
 * constructor points DORVINIX_PREFS at a fresh temp file and resets the shared enemy attack
 * coordinator, so each test starts from the same state. ReadLines and StartVillageAfterOpening are
 * shared steps. The first waits for each dialogue line and confirms it with Space. The second
 * enters the village past its opening. The capital test plays the boss encounter from the intro to
 * the ending.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DorviNix.Enemies;
using DorviNix.Play;
using DorviNix.Player;
using DorviNix.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Xunit;
using static Player;

/// <summary>The capital, the music, death, and the skills in the village.</summary>
public class CapitalTests
{
    /// <summary>
    /// Centre of the fountain; the capital's two demons and Abbadon must each start within 6.5
    /// units of it.
    /// </summary>
    private static readonly Vector3 Fountain = new Vector3(2f, 0f, 49.5f);

    public CapitalTests()
    {
        // Every test uses the same temp prefs file, named through DORVINIX_PREFS and deleted
        // first, so settings saved by one test cannot reach the next; File.Delete does nothing
        // when the file is absent.
        string prefs = Path.Combine(Path.GetTempPath(), "dorvinix-capital-tests.txt");
        Environment.SetEnvironmentVariable("DORVINIX_PREFS", prefs);
        File.Delete(prefs);
        // EnemyAttackCoordinator keeps its attack slots and global pause across runs.
        EnemyCombatTests.ResetAttackCoordinator();
    }

    /// <summary>
    /// Looked up by name on each access, so it finds the hero of whichever scene is loaded now.
    /// </summary>
    private static GameObject Hero => GameObject.Find("Галахад");

    /// <summary>Waits for each dialogue line in full (typing ends with a short guard), then continues with Space.</summary>
    private static void ReadLines(params string[] lines)
    {
        foreach (string line in lines)
        {
            // Fails the test if the line is not shown within 8 seconds; the 0.2 s wait is the
            // guard that lets the typing finish before Space is pressed.
            RunUntil(() => EngineHost.ScreenTexts().Contains(line), 8f);
            EngineHost.Run(0.2f);
            Player.Press(Key.Space);
        }
    }

    /// <summary>Starts the village and skips the opening with its button, as a player would.</summary>
    private static void StartVillageAfterOpening()
    {
        GameScenes.Start(GameScenes.Village);
        RunUntil(() => EngineHost.ScreenTexts().Contains("Встать"), 6f);
        // Clicks the opening's skip button once "Встать" is on screen; the extra second lets the
        // village settle before the test acts.
        Player.Click(1789f, 1033f);
        EngineHost.Run(1f);
    }

    [Fact]
    public void CapitalIntroAmbushAbbadonStrikeFinisherAndEnding()
    {
        GameScenes.Start(GameScenes.Capital);
        EngineHost.Step();
        Assert.Contains("победить Аббадона у фонтана", EngineHost.ScreenTexts());
        var boss = GameObject.Find("Король_Аббадон_У_Фонтана").GetComponent<TargetableEnemy>();
        foreach (string name in new[] { "Демон_У_Фонтана_01", "Демон_У_Фонтана_02", boss.name })
        {
            Assert.InRange(Vector3.Distance(GameObject.Find(name).transform.position, Fountain), 0f, 6.5f);
        }

        ReadLines("У фонтана разверзлась печать. Срази Аббадона, Галахад.", "Я покончу с этим здесь.");

        // Abbadon comes from the fountain and marks where Galahad stands: one strike, 72.
        var health = Hero.GetComponent<PlayerHealth>();
        // Allows up to 25 s for the first hit; health must then read 28, exactly the one 72-point
        // strike and nothing more.
        RunUntil(() => health.Current < health.Max, 25f);
        Assert.Equal(28f, health.Current, 1);

        // Galahad closes in, weakens him with three swings and finishes him with F.
        EngineHost.PressKey(Key.W);
        // Distance is measured in the ground plane, so a height difference between hero and boss
        // cannot stop the loop from ending; W is held for at most 3 s.
        RunUntil(() => Vector3.ProjectOnPlane(Hero.transform.position - boss.transform.position, Vector3.up).magnitude < 1.6f, 3f);
        EngineHost.ReleaseKey(Key.W);
        // Each swing holds the left button for a single frame, then waits 1.4 s so it plays out
        // before the next.
        for (int i = 0; i < 3; i++)
        {
            EngineHost.PressMouse(0);
            EngineHost.Step();
            EngineHost.ReleaseMouse(0);
            EngineHost.Run(1.4f);
        }

        // Three swings must leave the boss at the finisher threshold rather than dead.
        Assert.True(boss.CanBeFinished);
        Player.Press(Key.F);
        // The finisher may destroy the boss outright, and Unity's == then makes it equal null,
        // hence the check before IsAlive.
        RunUntil(() => boss == null || !boss.IsAlive, 2f);
        ReadLines(
            "Наконец-то. Его трон пуст, а тело открыто свету.",
            "Ты победил, мой верный клинок. Ты снял последнюю печать.",
            "Победа, Галахад! Как сладко звучит твой праведный меч, когда он рубит мои цепи.",
            "Нет... я нёс свет, а стал рукой бездны.",
            "Радуйся со мной. Город запомнит, что именно ты открыл мне врата.",
            "Святые небеса молчат. Значит, я остался один.");
        EngineHost.Run(1f);
        // After the closing dialogue the flow controller records the win and the objective text
        // stays. Health still at 28 shows nothing struck during the ending, and movement control
        // is back.
        Assert.True(CapitalArrivalFlowController.Active.AbbadonDefeated);
        Assert.Contains("победить Аббадона у фонтана", EngineHost.ScreenTexts());
        Assert.Equal(28f, health.Current, 1);
        Assert.True(Hero.GetComponent<PlayerMovementCameraRelative>().enabled);
    }

    /// <summary>
    /// No music in the menu; from the village on, the two tracks take turns, each started from
    /// 0:00 once per turn while the other still sounds, and the capital's load changes nothing.
    /// </summary>
    [Fact]
    public void MusicAlternatesTheTwoTracksAcrossBothGameplayScenesAndNotInTheMenu()
    {
        // The game starts in the menu here, where no music object may exist yet.
        GameScenes.Start();
        EngineHost.Run(1f);
        Assert.Null(GameObject.Find("DorviNix_Background_Music"));
        // This click leads from the menu into the village, which must become the active scene
        // within 10 s.
        Player.Click(308f, 766f);
        RunUntil(() => SceneManager.GetActiveScene().name == GameScenes.Village, 10f);

        GameObject music = GameObject.Find("DorviNix_Background_Music");
        // One child AudioSource per track; indexes 0 and 1 are tracked side by side below.
        AudioSource[] sources = music.GetComponentsInChildren<AudioSource>();
        var starts = new List<string>();
        var last = new float[2];
        var playing = new bool[2];
        // 22 s of single Steps at 60 per second; at 10 s the capital replaces the village while
        // the music keeps running.
        for (int frame = 0; frame < 22 * 60; frame++)
        {
            if (frame == 10 * 60)
            {
                SceneManager.LoadScene(GameScenes.Capital);
            }

            EngineHost.Step();
            for (int i = 0; i < 2; i++)
            {
                // A start is a source that has just begun playing or whose time went backwards,
                // meaning it restarted from 0:00. For example, time 47.3 followed by 0.02 counts
                // as a new start.
                if (sources[i].isPlaying && (!playing[i] || sources[i].time < last[i]))
                {
                    starts.Add(sources[i].clip.name);
                    // Every start after the first must come while the other track still sounds, so
                    // turns overlap instead of leaving silence.
                    Assert.True(starts.Count == 1 || sources[1 - i].isPlaying);
                }

                playing[i] = sources[i].isPlaying;
                last[i] = sources[i].time;
            }

            // On every frame at least one source is playing audibly.
            Assert.Contains(sources, s => s.isPlaying && s.volume > 0f);
        }

        Assert.Equal(GameScenes.Capital, SceneManager.GetActiveScene().name);
        // The very same music object survives the capital's load.
        Assert.Same(music, GameObject.Find("DorviNix_Background_Music"));
        Assert.Equal(new[] { "backgroundMusic01", "backgroundMusic02", "backgroundMusic01", "backgroundMusic02" }, starts);
    }

    [Fact]
    public void DemonHitsKillGalahadAndTheDeathIsLoggedOnce()
    {
        StartVillageAfterOpening();
        var health = Hero.GetComponent<PlayerHealth>();
        var controller = Hero.GetComponent<CharacterController>();
        // The CharacterController is disabled around the teleport because an enabled controller
        // overrides a direct position change.
        controller.enabled = false;
        Hero.transform.position = new Vector3(-12.6f, 0f, 9.4f); // by the first altar
        controller.enabled = true;

        // The nearby demons are left to do the killing; up to 90 s is allowed.
        RunUntil(() => health.IsDead, 90f);
        // Five more seconds after death give time for a second death message, which Assert.Single
        // would catch.
        EngineHost.Run(5f);
        Assert.Equal(0f, health.Current);
        Assert.Single(EngineHost.Log, line => line.Contains("Галахад погиб."));
    }

    [Fact]
    public void RightClickDashSlashesAndQHealsInTheVillage()
    {
        StartVillageAfterOpening();
        var slash = Hero.GetComponent<HolyDashSlashController>();
        var stamina = Hero.GetComponent<PlayerStamina>();
        Vector3 start = Hero.transform.position;

        // Button 1 is the right click, which starts the dash slash.
        Player.Click(1789f, 1033f, 1);
        EngineHost.Run(0.8f);
        Assert.True(stamina.Current < stamina.Max);
        // The dash covers 6 units within 0.8 s, to one decimal.
        Assert.Equal(6f, Vector3.Distance(start, Hero.transform.position), 1);
        Assert.False(slash.IsReady);
        Assert.Contains("6", EngineHost.ScreenTexts()); // the "Разруб" slot counts down its 6 s

        var health = Hero.GetComponent<PlayerHealth>();
        // 50 damage followed by one Q ends at 95; the second Q changes nothing while the Эликсир
        // slot shows its 12.
        health.Damage(50f);
        Player.Press(Key.Q);
        Assert.Equal(95f, health.Current);
        Assert.Contains("12", EngineHost.ScreenTexts()); // the "Эликсир" slot
        Player.Press(Key.Q);
        Assert.Equal(95f, health.Current);
    }
}
