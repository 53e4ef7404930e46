/*
 * Plays the village scene through player input: the opening dialogue and quest HUD,
 * camera-relative WASD and the Shift dash, and entry by the north gate. It also covers altar
 * demons that wander, strike and are finished, the lanterns, the demons' eye glow and dodge,
 * breaking both altars during the King's pause, and the south gate run to the capital.
 * StartVillage seeds Random, waits for the opening, clicks the skip point and can walk in through
 * the north gate; Teleport and LiveDemons are the other shared steps. The constructor gives each
 * test an empty preferences file and clears the attack coordinator's statics; xUnit calls Dispose
 * afterwards, which clears them again.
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
using UnityEngine.UI;
using Xunit;
using static Player;
using Object = UnityEngine.Object;

/// <summary>The village (PrototypeCombat) of the start's scenes, played as the typed commands do.</summary>
public class VillageTests : IDisposable
{
    /// <summary>
    /// The skip button's point at the top right. Later clicks reuse it as a place for the mouse,
    /// also for sword swings and right clicks.
    /// </summary>
    private const float SkipX = 1789f, SkipY = 1033f;

    public VillageTests()
    {
        string prefs = Path.Combine(Path.GetTempPath(), "dorvinix-village-tests.txt");
        Environment.SetEnvironmentVariable("DORVINIX_PREFS", prefs);
        File.Delete(prefs);
        // Also called here so the reset comes before the test, not only after it.
        Dispose();
    }

    /// <summary>EnemyAttackCoordinator keeps its statics across runs: free slots, no global pause.</summary>
    public void Dispose()
    {
        EnemyCombatTests.ResetAttackCoordinator();
    }

    /// <summary>
    /// Looked up by tag on every use, since each start builds a new hero.
    /// </summary>
    private static Transform Hero => GameObject.FindWithTag("Player").transform;

    /// <summary>
    /// Matches a whole screen text, not part of one.
    /// </summary>
    private static bool Shows(string text) => EngineHost.ScreenTexts().Contains(text);

    /// <summary>Starts in the village, skips the opening with its button and, if asked, goes in by the north gate.</summary>
    private static void StartVillage(bool enter)
    {
        GameScenes.Start(GameScenes.Village);
        UnityEngine.Random.InitState(7);
        EngineHost.Run(3.5f);
        Player.Click(SkipX, SkipY);
        EngineHost.Run(0.5f);
        if (enter)
        {
            // Three seconds of W bring Galahad to the north gate's prompt, E opens the gate, and 3
            // s covers the fade until he stands inside, as the gate test below times it.
            Player.Hold(Key.W, 3f);
            Player.Press(Key.E);
            EngineHost.Run(3f);
        }
    }

    /// <summary>Moves a character as the game's own teleports do (controller off, move, on).</summary>
    private static void Teleport(Component body, Vector3 position)
    {
        var controller = body.GetComponent<CharacterController>();
        controller.enabled = false;
        body.transform.position = position;
        controller.enabled = true;
    }

    private static List<TargetableEnemy> LiveDemons() =>
        Object.FindObjectsByType<TargetableEnemy>(FindObjectsSortMode.None).Where(e => e.IsAlive).ToList();

    private static void Swing()
    {
        Player.Click(SkipX, SkipY);
        // 1.4 s between swings, the same spacing the three-hit weakening test uses.
        EngineHost.Run(1.4f);
    }

    [Theory]
    [InlineData("1", "Что?.. Кто это? У меня в голове?")]
    [InlineData("2", "Где я?.. Что происходит? Почему я слышу тебя в голове?")]
    [InlineData("click", "Где я?.. Что происходит? Почему я слышу тебя в голове?")]
    public void NewGamePlaysTheOpeningThenGivesControlsAndTheQuestHud(string choice, string reply)
    {
        GameScenes.Start();
        EngineHost.Step();
        // The New Game button's centre, as in MainMenuTests.
        Player.Click(308f, 766f);
        RunUntil(() => SceneManager.GetActiveScene().name == GameScenes.Village, 6f);
        EngineHost.Run(0.2f);
        // 0.2 s after the village loads, the black overlay is fully opaque and no text shows.
        Assert.Equal(1f, GameObject.Find("BlackOverlay").GetComponent<Image>().color.a);
        Assert.Empty(EngineHost.ScreenTexts());

        RunUntil(() => Shows("Встать"), 4f);
        Assert.Null(GameObject.Find("BlackOverlay"));
        // Movement stays off during the opening and is on again only after the final skip.
        Assert.False(Hero.GetComponent<PlayerMovementCameraRelative>().enabled);
        // 1 answers the stand prompt. Two voice lines follow, each closed with Space after 0.2 s
        // on screen.
        Player.Press(Key.Digit1);
        foreach (string line in new[] { "Очнись... Очнись же!", "Ты проснулся? Ты-ты слышишь меня?!" })
        {
            RunUntil(() => Shows(line) && Shows("Голос в голове"), 5f);
            EngineHost.Run(0.2f);
            Player.Press(Key.Space);
        }

        RunUntil(() => Shows("Кто ты?") && Shows("Где я?"), 2f);
        if (choice == "click")
        {
            // The click row expects the same reply as the 2 row, so (960, 114) lies on the second
            // answer.
            Player.Click(960f, 114f);
        }
        else
        {
            Player.Press(choice == "1" ? Key.Digit1 : Key.Digit2);
        }

        RunUntil(() => Shows(reply) && Shows("Галахад"), 5f);
        EngineHost.Run(0.2f);
        Player.Press(Key.Space);
        RunUntil(() => Shows("Святоликий Король"), 2f);

        Player.Click(SkipX, SkipY);
        RunUntil(() => Shows("убить 5 демонов 0/5"), 1f);
        // Assert.Subset only needs these HUD texts to be among the screen texts, which may hold
        // more.
        Assert.Subset(EngineHost.ScreenTexts().ToHashSet(), new HashSet<string> { "уничтожить алтари демонов 0/2", "Здоровье", "Стамина", "Эликсир", "Разруб" });
        Assert.False(Shows("Пропустить"));
        Assert.True(Hero.GetComponent<PlayerMovementCameraRelative>().enabled);
    }

    [Fact]
    public void WasdGoesWhereTheCameraLooksAndShiftDashesOnStaminaThatComesBack()
    {
        StartVillage(enter: false);
        // Moving the mouse 300 px turns the camera until its flat forward is more than 30° from
        // −z, so the moves below must follow the camera and not the world axes.
        EngineHost.MoveMouse(SkipX - 300f, SkipY);
        EngineHost.Step();
        Vector3 look = Vector3.ProjectOnPlane(Camera.main.transform.forward, Vector3.up);
        Assert.True(Vector3.Angle(look, -Vector3.forward) > 30f);
        // W, D, S and A must each move Galahad more than 1 m in half a second, within 3° of the
        // camera's flat forward turned by 0°, 90°, 180° and 270°.
        foreach ((Key key, float turn) in new[] { (Key.W, 0f), (Key.D, 90f), (Key.S, 180f), (Key.A, 270f) })
        {
            EngineHost.Run(0.5f);
            Vector3 start = Hero.position;
            Player.Hold(key, 0.5f);
            Vector3 moved = Hero.position - start;
            Assert.True(moved.magnitude > 1f && Vector3.Angle(Quaternion.Euler(0f, turn, 0f) * look, moved) < 3f, key.ToString());
        }

        var stamina = Hero.GetComponent<PlayerStamina>();
        EngineHost.Run(0.5f);
        Vector3 before = Hero.position;
        Player.Press(Key.LeftShift);
        // The dash costs 22 stamina, 100 − 22 = 78, and stamina is full again 2 s later.
        Assert.Equal(78f, stamina.Current);
        EngineHost.Run(0.5f);
        Assert.True(Vector3.Distance(Hero.position, before) > 1f);
        Assert.True(Vector3.Angle(look, Hero.position - before) < 3f);
        EngineHost.Run(1.5f);
        Assert.Equal(100f, stamina.Current);
    }

    [Fact]
    public void AtTheNorthGateEOpensItFadesAndPutsGalahadInside()
    {
        StartVillage(enter: false);
        Assert.False(Shows("E - вход в деревню"));
        Player.Hold(Key.W, 3f);
        // The entry prompt appears only after 3 s of W have brought Galahad to the gate.
        Assert.True(Shows("E - вход в деревню"));

        Transform hinge = GameObject.Find("North_Gate_Left_Hinge").transform;
        Player.Press(Key.E);
        Assert.False(Shows("E - вход в деревню"));
        EngineHost.Run(0.9f);
        // By 0.9 s the left wing has swung to −92° about y and Galahad is past z 30.
        Assert.True(Quaternion.Angle(hinge.localRotation, Quaternion.Euler(0f, -92f, 0f)) < 0.1f);
        Assert.True(Hero.position.z > 30f);
        EngineHost.Run(2.5f);
        // By 3.4 s he stands at (16, 0, 24.8), the wing is shut and the darkness object is gone.
        Assert.True(Vector3.Distance(Hero.position, new Vector3(16f, 0f, 24.8f)) < 0.01f);
        Assert.True(Quaternion.Angle(hinge.localRotation, Quaternion.identity) < 0.1f);
        Assert.Null(GameObject.Find("Village_PreEntry_Darkness"));
        Player.Hold(Key.W, 0.5f);
        // Half a second of W now takes him from z 24.8 to below 23.5, more than 1.3 m.
        Assert.True(Hero.position.z < 23.5f);
    }

    [Fact]
    public void AltarDemonsWanderNoticeAndStrikeAndFinishedOnesCountToFive()
    {
        StartVillage(enter: true);
        VillageDemonQuestController quest = VillageDemonQuestController.Active;
        List<TargetableEnemy> demons = LiveDemons();
        // Four demons start alive, each within 6.5 m of its nearest altar.
        Assert.Equal(4, demons.Count);
        Assert.All(demons, d => Assert.InRange(quest.Altars.Min(a => Vector3.Distance(a.transform.position, d.transform.position)), 0f, 6.5f));
        EngineHost.Run(10f);
        Vector3[] places = demons.Select(d => d.transform.position).ToArray();
        EngineHost.Run(5f);
        // Positions are sampled at 10 s and at 15 s; at least one demon must have moved more than
        // 0.5 m in between.
        Assert.Contains(demons, d => Vector3.Distance(d.transform.position, places[demons.IndexOf(d)]) > 0.5f);

        var health = Hero.GetComponent<PlayerHealth>();
        // 7 m in +z from the second altar, where a demon must hurt him within 10 s.
        Teleport(Hero, quest.Altars[1].transform.position + new Vector3(0f, 0f, 7f));
        RunUntil(() => health.Current < health.Max, 10f);

        for (int kill = 1; kill <= 5; kill++)
        {
            // Five kills are needed but only four demons start, so this waits up to 8 s for
            // another live demon.
            RunUntil(() => LiveDemons().Count > 0, 8f);
            TargetableEnemy demon = LiveDemons()[0];
            // With its AI off the demon stays where it is put, 1.3 m from the hero along z.
            EngineHost.SetField(demon.GetComponent<DemonAIController>(), "activeInPrototype", false);
            Teleport(demon, new Vector3(16f, 0f, 18f));
            Teleport(Hero, new Vector3(16f, 0f, 19.3f));
            // Up to six swings, stopping once the demon waits for the finisher.
            for (int i = 0; i < 6 && !demon.IsWaitingForExecution; i++)
            {
                Swing();
            }

            Player.Press(Key.F);
            EngineHost.Run(1.5f);
            Assert.Equal(kill, quest.DemonKills);
            // The finish adds children under Runtime_DismemberedParts.
            Assert.True(GameObject.Find("Runtime_DismemberedParts").transform.childCount > 0);
            Assert.Equal(2, demon.GetComponentsInChildren<ParticleSystem>(true).Count(p => p.GetComponent<Light>() != null && !p.gameObject.activeInHierarchy)); // the eye glow is out
        }

        Assert.True(Shows("убить 5 демонов 5/5"));
    }

    [Fact]
    public void TheVillagesLoadLightsItsLanternsWarmAndKeepsFourShadowLights()
    {
        GameScenes.Start(GameScenes.Village);
        Light[] lights = Object.FindObjectsByType<Light>(FindObjectsSortMode.None);
        Light[] lanterns = lights.Where(l => l.name.StartsWith("Street_Lantern")).ToArray();
        // Six lanterns, each enabled, with intensity at least 3.25, range at least 9.5, more red
        // than blue, and per-pixel lighting.
        Assert.Equal(6, lanterns.Length);
        Assert.All(lanterns, l => Assert.True(l.enabled && l.intensity >= 3.25f && l.range >= 9.5f && l.color.r > l.color.b && l.renderMode == LightRenderMode.ForcePixel));
        // Of all lights in the scene, exactly four non-directional ones cast shadows.
        Assert.Equal(4, lights.Count(l => l.type != LightType.Directional && l.shadows != LightShadows.None));
    }

    /// <summary>The start's demon glows from both eyes and dodges back from a first hit.</summary>
    [Fact]
    public void AltarDemonsGlowFromBothEyesAndAFreshOneDodgesBackFromAHit()
    {
        StartVillage(enter: true);
        List<TargetableEnemy> demons = LiveDemons();
        Assert.All(demons, d => Assert.All(new[] { "VFX_Левый_Глаз", "VFX_Правый_Глаз" }, eye =>
        {
            // Assert.Single fails unless each eye name occurs exactly once under the demon.
            Transform glow = Assert.Single(d.GetComponentsInChildren<Transform>(), t => t.name == eye);
            Assert.True(glow.GetComponent<Light>().enabled && glow.GetComponent<ParticleSystem>().isPlaying);
        }));

        TargetableEnemy demon = demons[0];
        EngineHost.SetField(demon.GetComponent<DemonAIController>(), "activeInPrototype", false);
        Teleport(demon, new Vector3(16f, 0f, 18f));
        Teleport(Hero, new Vector3(16f, 0f, 19.3f));
        Swing();
        // One swing at a fresh demon sets the Animator's Dodge flag.
        Assert.True(demon.GetComponentInChildren<Animator>().GetBool("Dodge"));
        Assert.True(Vector3.Distance(demon.transform.position, Hero.position) > 1.5f); // from 1.3

        // A demon made from a prefab with an eye material copies only that one, and frees the copy with it.
        GameObject prefab = GameScenes.BuildDemon("Demon_1_lvl");
        EngineHost.SetField(prefab.GetComponent<DemonEyeEnergyVfx>(), "visualRoot", prefab.transform.GetChild(0));
        Renderer[] parts = prefab.transform.GetChild(0).GetComponentsInChildren<Renderer>();
        // The first two renderers under the visual root get separate materials; only the one named
        // Red_Pbr is expected to be copied in the clone.
        Material skin = parts[0].sharedMaterial = new Material(Shader.Find("Standard")) { name = "Demon_Skin" };
        Material eye = parts[1].sharedMaterial = new Material(Shader.Find("Standard")) { name = "Red_Pbr" };
        GameObject clone = Object.Instantiate(prefab);
        Renderer[] cloneParts = clone.transform.GetChild(0).GetComponentsInChildren<Renderer>();
        Material eyeCopy = cloneParts[1].sharedMaterial;
        Assert.Same(skin, cloneParts[0].sharedMaterial);
        Assert.NotSame(eye, eyeCopy);
        Object.Destroy(clone);
        EngineHost.Run(0.1f);
        // After Destroy and 0.1 s of frames, the copy compares equal to null by Unity's ==, while
        // the prefab's material remains.
        Assert.True(eyeCopy == null && eye != null);
    }

    [Fact]
    public void BreakingBothAltarsPausesTheGameForTheKingsLineAndPlayGoesOnAfterIt()
    {
        const string line = "Отлично! Алтари люд... Демонов разрушены! Быстрее спеши в столицу!";
        StartVillage(enter: true);
        VillageDemonQuestController quest = VillageDemonQuestController.Active;
        foreach (VillageDemonAltar altar in quest.Altars)
        {
            // 1.5 m in +z from each altar, with at most eight swings per altar.
            Teleport(Hero, altar.transform.position + new Vector3(0f, 0f, 1.5f));
            for (int i = 0; i < 8 && !altar.IsDestroyed; i++)
            {
                Swing();
            }
        }

        Assert.Equal(2, quest.DestroyedAltars);
        RunUntil(() => Shows(line) && Shows("Король"), 5f);
        // timeScale is 0 while the King speaks; the first live demon's position is unchanged after
        // 1 s of frames, and movement is off.
        Assert.Equal(0f, Time.timeScale);
        Vector3 demon = LiveDemons()[0].transform.position;
        EngineHost.Run(1f);
        Assert.Equal(demon, LiveDemons()[0].transform.position);
        Assert.False(Hero.GetComponent<PlayerMovementCameraRelative>().enabled);

        Player.Press(Key.Space);
        EngineHost.Run(0.5f);
        Assert.False(Shows(line));
        // Space closes the line and restores timeScale 1 and movement, and the HUD counts 2/2.
        Assert.Equal(1f, Time.timeScale);
        Assert.True(Shows("уничтожить алтари демонов 2/2"));
        Assert.True(Hero.GetComponent<PlayerMovementCameraRelative>().enabled);
    }

    [Fact]
    public void AtTheSouthGateERunsToTownAtMorningAndLoadsTheCapitalWhereTheKingsLinesLockTheDashSlash()
    {
        var southGate = new Vector3(-8f, 0f, -24f);
        StartVillage(enter: false);
        Teleport(Hero, southGate);
        Player.Press(Key.E);
        EngineHost.Run(2f);
        Assert.False(Shows("E - Путь к городу"));
        // At the south gate before Galahad has entered the village, E shows no town prompt and the
        // scene stays the same.
        Assert.Equal(GameScenes.Village, SceneManager.GetActiveScene().name);

        // Just outside the north gate; E and 3 s take him inside, after which the south gate
        // offers the way to town.
        Teleport(Hero, new Vector3(16f, 0f, 34f));
        Player.Press(Key.E);
        EngineHost.Run(3f);
        Teleport(Hero, southGate);
        EngineHost.Step();
        Assert.True(Shows("E - Путь к городу"));
        Player.Press(Key.E);
        RunUntil(() => Shows("Вы побежали к городу, наступило утро"), 2f);
        Assert.Equal(GameScenes.Village, SceneManager.GetActiveScene().name);
        // The morning text shows while the village is still loaded, then the capital loads within
        // 3 s.
        RunUntil(() => SceneManager.GetActiveScene().name == GameScenes.Capital, 3f);

        // A right click during the King's arrival line neither moves Galahad nor spends stamina.
        const string line = "У фонтана разверзлась печать. Срази Аббадона, Галахад.";
        var stamina = Hero.GetComponent<PlayerStamina>();
        RunUntil(() => Shows(line), 5f);
        Vector3 start = Hero.position;
        Player.Click(SkipX, SkipY, 1);
        EngineHost.Run(0.8f);
        Assert.Equal(start, Hero.position);
        Assert.Equal(stamina.Max, stamina.Current);
        // null marks the end: after the second Space, Galahad's name must leave the screen.
        foreach (string next in new[] { "Я покончу с этим здесь.", null })
        {
            Player.Press(Key.Space);
            RunUntil(() => next == null ? !Shows("Галахад") : Shows(next), 5f);
            EngineHost.Run(0.3f);
        }

        Player.Click(SkipX, SkipY, 1);
        EngineHost.Run(0.8f);
        Assert.True(stamina.Current < stamina.Max);
        // Once the lines are over, the same right click spends stamina and moves him 6 m, checked
        // to one decimal place.
        Assert.Equal(6f, Vector3.Distance(start, Hero.position), 1);
    }
}
