/*
 * Builds a small gameplay scene by hand, with a camera behind the origin, Galahad with his health,
 * elixir, HUD and attack components, and a sword child with its trail, and drives it with keys and
 * clicks through the Player helpers. Demons are placed 1.5 m away at a given angle. The tests
 * check elixir healing and cooldown, the sword trail, the cursor around the opening intro,
 * weakening and finishing a demon, and which finisher runs, read from Galahad's distance to the
 * demon after F. The player field is filled by the scene callback, so it is set only once
 * StartScene has started that scene.
 */
using System;
using System.Linq;
using DorviNix.Combat;
using DorviNix.Enemies;
using DorviNix.Play;
using DorviNix.Player;
using DorviNix.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using static Player;

public class PlayerToolsTests
{
    private const string SceneName = "PlayerToolsTest";
    /// <summary>
    /// Reassigned by every StartScene call, so FinisherSnapDistance reads the player of the scene
    /// it has just built.
    /// </summary>
    private GameObject player;

    /// <summary>A small gameplay scene: main camera behind, Galahad at the origin facing +z, the sword with its trail.</summary>
    private void StartScene(Action extra = null, string sceneName = SceneName)
    {
        GameScenes.Register();
        EngineHost.RegisterScene(sceneName, () =>
        {
            var camera = new GameObject("Main Camera", typeof(Camera)) { tag = "MainCamera" };
            camera.transform.position = new Vector3(0f, 6f, -6f);
            camera.transform.LookAt(Vector3.zero);
            player = new GameObject("Galahad", typeof(CharacterController), typeof(PlayerHealth), typeof(ElixirOfLightController), typeof(DorviNixHUD), typeof(PlayerAttackController));
            new GameObject("Sword_Pos", typeof(SwordBladeTrailController)).transform.SetParent(player.transform, false);
            // extra runs inside the scene build, after Galahad exists, so the objects it adds are
            // there from the scene's start.
            extra?.Invoke();
        });
        EngineHost.Start(sceneName, typeof(PlayerAttackController).Assembly);
        EngineHost.Step();
    }

    private static TargetableEnemy PlaceDemon(float angle, params Type[] extra)
    {
        var demon = new GameObject("Demon", new[] { typeof(CapsuleCollider), typeof(TargetableEnemy) }.Concat(extra).ToArray());
        // The demon sits 1.5 m from the origin, turned by angle about y from +z: 0° gives (0, 0,
        // 1.5) straight in front of Galahad, and 30° gives about (0.75, 0, 1.30).
        demon.transform.position = Quaternion.Euler(0f, angle, 0f) * new Vector3(0f, 0f, 1.5f);
        return demon.GetComponent<TargetableEnemy>();
    }

    [Fact]
    public void QHealsAfterADemonsHitAndTheSlotShowsTheCooldown()
    {
        // Seeded so the demon's random choices repeat from run to run.
        UnityEngine.Random.InitState(5);
        StartScene(() => PlaceDemon(0f, typeof(CharacterController), typeof(DemonAIController)));
        var health = player.GetComponent<PlayerHealth>();
        RunUntil(() => health.Current < health.Max, 10f);
        float hurt = health.Current;
        // No "12" is on screen before Q; after Q the slot shows 12, the cooldown length that the
        // next test works out (half gone after 6 s, ready after 12 s).
        Assert.DoesNotContain("12", EngineHost.ScreenTexts());

        Player.Press(Key.Q);
        Assert.True(health.Current > hurt);
        Assert.Contains("12", EngineHost.ScreenTexts());

        float healed = health.Current;
        RunUntil(() => health.Current < healed, 5f);
        hurt = health.Current;
        Player.Press(Key.Q);
        // A second Q inside the cooldown leaves health unchanged.
        Assert.Equal(hurt, health.Current);
    }

    [Fact]
    public void ElixirCoolsDownThenHealsAgain()
    {
        StartScene();
        var health = player.GetComponent<PlayerHealth>();
        var elixir = player.GetComponent<ElixirOfLightController>();
        health.Damage(80f);
        Player.Press(Key.Q);
        // 100 − 80 = 20, and Q brings it to 65, a heal of 45.
        Assert.Equal(65f, health.Current);
        Assert.False(elixir.IsReady);
        // Just under 1 because Press has already run two frames of cooldown.
        Assert.InRange(elixir.CooldownNormalized, 0.99f, 1f);

        EngineHost.Run(6f);
        Assert.InRange(elixir.CooldownRemaining, 5.9f, 6f);
        Assert.InRange(elixir.CooldownNormalized, 0.49f, 0.5f);
        Player.Press(Key.Q);
        Assert.Equal(65f, health.Current);

        EngineHost.Run(6f);
        Assert.True(elixir.IsReady);
        Assert.Equal(0f, elixir.CooldownNormalized);
        Player.Press(Key.Q);
        // 65 + 45 would be 110, so the heal stops at the maximum of 100.
        Assert.Equal(100f, health.Current);
    }

    [Fact]
    public void ANormalSwingPlaysTheSwordTrailAndStopsIt()
    {
        StartScene();
        var trail = player.GetComponentInChildren<TrailRenderer>();
        Assert.False(trail.emitting);
        Player.Click();
        EngineHost.Run(0.6f);
        // The trail is on 0.6 s after the click and off again by 1.6 s.
        Assert.True(trail.emitting);
        EngineHost.Run(1f);
        Assert.False(trail.emitting);
    }

    /// <summary>
    /// The opening intro runs in PrototypeCombat (here the small scene under that name); the
    /// skip button at the top right ends it.
    /// </summary>
    [Fact]
    public void CursorIsFreeDuringTheIntroAndLockedAfterIt()
    {
        StartScene(sceneName: "PrototypeCombat");
        // After 3.5 s the intro shows its prompt while the cursor is still free and unlocked.
        EngineHost.Run(3.5f);
        Assert.Contains("Встать", EngineHost.ScreenTexts());
        Assert.True(Cursor.visible);
        Assert.Equal(CursorLockMode.None, Cursor.lockState);

        EngineHost.MoveMouse(1880f, 1040f);
        Player.Click();
        EngineHost.Run(1f);
        Assert.DoesNotContain("Встать", EngineHost.ScreenTexts());
        Assert.False(Cursor.visible);
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
    }

    [Fact]
    public void LmbWeakensADemonInFrontAndFFinishesIt()
    {
        TargetableEnemy demon = null;
        StartScene(() => demon = PlaceDemon(0f));
        Assert.DoesNotContain("F - Добить", EngineHost.ScreenTexts());
        for (int i = 0; i < 3; i++)
        {
            Player.Click();
            // Three clicks 1.4 s apart leave the demon waiting for the finisher and bring up its
            // prompt.
            EngineHost.Run(1.4f);
        }

        Assert.True(demon.IsWaitingForExecution);
        Assert.Contains("F - Добить", EngineHost.ScreenTexts());

        Player.Press(Key.F);
        EngineHost.Run(1.5f);
        // demon == null uses Unity's operator, which is true once the object is destroyed;
        // otherwise the demon must at least be dead.
        Assert.True(demon == null || !demon.IsAlive);
        Assert.DoesNotContain("F - Добить", EngineHost.ScreenTexts());
    }

    /// <summary>
    /// The finisher used shows in Galahad's snap: 1.25 m before the demon for the vertical one,
    /// 0.78 m for the diagonal one (also the built-in one used when the diagonal slot is broken).
    /// Expected 0 means both, by chance.
    /// </summary>
    [Theory]
    [InlineData(0f, 105f, false, false, 1.25f)]
    [InlineData(30f, 10f, false, false, 0.78f)]
    [InlineData(30f, 10f, false, true, 0.78f)]
    [InlineData(70f, 170f, true, false, 1.25f)]
    [InlineData(0f, 105f, true, false, 0f)]
    public void FinisherIsVerticalOrDiagonalAndFallsBackToTheOther(float demonAngle, float verticalAngle, bool randomize, bool brokenDiagonalSlot, float expected)
    {
        // Runs eight seeds, 0 to 7, each in a freshly started scene; Distinct keeps the set of
        // distances that came out.
        var distances = Enumerable.Range(0, 8).Select(seed => FinisherSnapDistance(demonAngle, verticalAngle, randomize, brokenDiagonalSlot, seed)).Distinct().ToArray();
        // An expected value of 0 stands for both distances, compared in ascending order as {0.78,
        // 1.25}. Any other expected value must be the only distance seen across all seeds.
        Assert.Equal(expected == 0f ? new[] { 0.78f, 1.25f } : new[] { expected }, distances.OrderBy(d => d));
    }

    private float FinisherSnapDistance(float demonAngle, float verticalAngle, bool randomize, bool brokenDiagonalSlot, int seed)
    {
        TargetableEnemy demon = null;
        StartScene(() => demon = PlaceDemon(demonAngle));
        var attack = player.GetComponent<PlayerAttackController>();
        EngineHost.SetField(attack, "randomizeFinisherAttack", randomize);
        EngineHost.SetField(attack, "finisherAttack", AttackDefinition.Create(
            PlayerAttackKind.VerticalTopDown, true, true, "Attack_VerticalTopDown", "Hit_VerticalTopDown", 999f, false, true,
            1.55f, 1.25f, verticalAngle, 0.48f, 0.16f, 0.42f, 1.18f, true, 20f));
        if (brokenDiagonalSlot)
        {
            // An empty AttackDefinition fills the diagonal slot. The row that sets this still
            // expects 0.78 from the built-in diagonal.
            EngineHost.SetField(attack, "diagonalRightLeftFinisherAttack", new AttackDefinition());
        }

        // Damages the demon directly, with no swings, before F is pressed.
        demon.ReceiveAreaDamage(100f, null, true);
        // Seeded after the scene start and the damage, just before F, so the finisher that gets
        // picked comes from this seed.
        UnityEngine.Random.InitState(seed);
        Player.Press(Key.F);
        Vector3 between = demon.transform.position - player.transform.position;
        // Only x and z count, and the result is rounded to two places so it can equal 0.78 or 1.25
        // exactly.
        return (float)Math.Round(new Vector2(between.x, between.z).magnitude, 2);
    }
}
