/*
 * Builds small scenes in code and checks how demons take hits, get finished, split, die and strike
 * back. Start registers scene "T" with Galahad at the origin and a KillCreditTracker, runs the
 * given builder, then subscribes to KillRegistered, so every credited kill lands in kills.
 * BuildDemon shapes the game's demon for a case: renderers stripped, a CC_Base bone chain added,
 * AI on or off. Swing and Finish press the attack and finisher inputs and wait for each to play
 * out, and Pieces reads the cut halves. The attack coordinator's static slots and pause are reset
 * before and after every test because they outlive a scene.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DorviNix;
using DorviNix.Combat;
using DorviNix.Enemies;
using DorviNix.Play;
using DorviNix.Player;
using DorviNix.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Xunit;
using static Player;

public class EnemyCombatTests : IDisposable
{
    /// <summary>
    /// Each KillRegistered call in order, as owner and victim; tests compare it with the credits
    /// they expect.
    /// </summary>
    private readonly List<(KillCreditOwner Owner, GameObject Victim)> kills = new List<(KillCreditOwner, GameObject)>();
    /// <summary>
    /// Galahad's transform, set once Start has loaded the scene.
    /// </summary>
    private Transform player;

    /// <summary>The start's demon (GameScenes.BuildDemon), optionally without its part renderers
    /// or with CC_Base bones, its AI on or off.</summary>
    public static GameObject BuildDemon(string name, Vector3 position, bool parts = true, bool bones = false, bool ai = true)
    {
        GameObject demon = GameScenes.BuildDemon(name);
        demon.transform.position = position;
        // Renderers and added bones both hang under the demon's first child.
        Transform parent = demon.transform.GetChild(0);
        // With parts true this iterates an empty array, so the demon keeps its visuals; with parts
        // false every renderer under the first child is destroyed at once.
        foreach (Renderer part in parts ? new Renderer[0] : parent.GetComponentsInChildren<Renderer>())
        {
            UnityEngine.Object.DestroyImmediate(part.gameObject);
        }

        foreach (string bone in bones ? new[] { "CC_Base_Hip", "CC_Base_Waist", "CC_Base_Spine01" } : new string[0])
        {
            // Each bone is parented to the previous one and sits 0.4 up from it, giving a chain
            // Hip → Waist → Spine01 under the first child.
            parent = new GameObject(bone) { transform = { parent = parent, localPosition = Vector3.up * 0.4f } }.transform;
        }

        // Sets the private activeInPrototype flag, which turns the demon's AI on or off.
        EngineHost.SetField(demon.GetComponent<DemonAIController>(), "activeInPrototype", ai);
        return demon;
    }

    /// <summary>Galahad (PlayerHealth, PlayerAttackController) at the origin facing +z, and the kill tracker.</summary>
    private void Start(Action build)
    {
        // A fixed seed makes any random choices during the run repeat from run to run.
        UnityEngine.Random.InitState(3);
        EngineHost.RegisterScene("T", () =>
        {
            var hero = new GameObject("Галахад", typeof(CharacterController), typeof(PlayerHealth), typeof(PlayerAttackController)) { tag = "Player" };
            hero.GetComponent<CharacterController>().center = Vector3.up;
            new GameObject("KillCreditTracker").AddComponent<KillCreditTracker>();
            build();
        });
        EngineHost.Start("T", typeof(RuntimeHierarchy).Assembly);
        player = GameObject.Find("Галахад").transform;
        // Subscribed after the scene is built and before the first Step, so kills from the first
        // frame on are recorded.
        KillCreditTracker.KillRegistered += (owner, victim, reason) => kills.Add((owner, victim));
        EngineHost.Step();
    }

    /// <summary>
    /// xUnit creates a new instance for each test and disposes it afterwards, so the coordinator is
    /// reset both before and after every test.
    /// </summary>
    public EnemyCombatTests() => Dispose();

    /// <summary>EnemyAttackCoordinator keeps its statics across runs (it has no reset): each test
    /// starts and leaves it with free slots and no global pause.</summary>
    public void Dispose() => ResetAttackCoordinator();

    internal static void ResetAttackCoordinator()
    {
        // Both members are private statics reached by reflection: clearing ActiveAttackers frees
        // every attack slot, and zeroing nextGlobalAttackTime lifts the global pause.
        Type coordinator = typeof(DemonAIController).Assembly.GetType("DorviNix.Enemies.EnemyAttackCoordinator");
        ((HashSet<int>)coordinator.GetField("ActiveAttackers", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null)).Clear();
        coordinator.GetField("nextGlobalAttackTime", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, 0f);
    }

    private static T Find<T>(string name) where T : Component => GameObject.Find(name).GetComponent<T>();

    /// <summary>
    /// One left-click swing: the button is held for a single frame, then 1.4 s passes so the swing
    /// ends before the next one.
    /// </summary>
    private static void Swing(int count = 1)
    {
        for (int i = 0; i < count; i++)
        {
            EngineHost.PressMouse(0);
            EngineHost.Step();
            EngineHost.ReleaseMouse(0);
            EngineHost.Run(1.4f);
        }
    }

    /// <summary>
    /// The F finisher, held for one frame, then 1.3 s for it to play out.
    /// </summary>
    private static void Finish()
    {
        EngineHost.PressKey(Key.F);
        EngineHost.Step();
        EngineHost.ReleaseKey(Key.F);
        EngineHost.Run(1.3f);
    }

    private static List<string> Pieces()
    {
        // Throws if no cut has created Runtime_DismemberedParts yet.
        Transform root = GameObject.Find("Runtime_DismemberedParts").transform;
        return Enumerable.Range(0, root.childCount).Select(i => root.GetChild(i).name).ToList();
    }

    /// <summary>
    /// Any logged line containing "Exception" fails the test.
    /// </summary>
    private static void AssertNoErrors() => Assert.DoesNotContain(EngineHost.Log, line => line.Contains("Exception"));

    [Fact]
    public void NormalHitsWeakenTheDemonToTheFinisherThresholdAndItDodgesOrFlinches()
    {
        Start(() =>
        {
            // The demon stands 1.1 units ahead on +z, in reach of the hero's swing; with AI off it
            // stands still.
            BuildDemon("Демон", new Vector3(0f, 0f, 1.1f), ai: false);
            new GameObject("HitStopController", typeof(HitStopController));
        });
        var enemy = Find<TargetableEnemy>("Демон");
        var animator = enemy.GetComponentInChildren<Animator>();
        Swing();
        // One swing takes 34% of health: 1.00 → 0.66.
        Assert.Equal(0.66f, enemy.NormalizedHealth, 3);
        Assert.True(animator.GetBool("Dodge"));
        // Five swings would reach 1 − 5 × 0.34 = −0.70, but normal hits stop at 0.2. The third
        // swing already meets that floor, since 0.32 − 0.34 is below 0.2, which is why other tests
        // finish after Swing(3).
        Swing(4);
        Assert.True(enemy.IsAlive && enemy.IsWaitingForExecution && enemy.CanBeFinished);
        Assert.Equal(0.2f, enemy.NormalizedHealth, 3);
        Assert.False(animator.GetBool("Dodge")); // the flinch cancels the dodge
        Assert.Contains("F - Добить", EngineHost.ScreenTexts());
        // No kill credit is given while the demon waits for its finisher.
        Assert.Empty(kills);

        // The scene's own hit stop controller goes with its scene mid-run and hands time back.
        Player.Click();
        // The click starts a hit, and hit stop must slow time below 1 within a second.
        RunUntil(() => Time.timeScale < 1f, 1f);
        // Reloading T destroys the scene's HitStopController while time is slowed; on the way out
        // it must restore timeScale 1 and the 0.02 fixed step.
        SceneManager.LoadScene("T");
        EngineHost.Step();
        Assert.Equal(1f, Time.timeScale);
        Assert.Equal(0.02f, Time.fixedDeltaTime, 5);
        AssertNoErrors();
    }

    [Fact]
    public void TheDiagonalFinisherSplitsTheWaitingDemonAndCreditsGalahadOnce()
    {
        // The demon stands on a raised floor (top at 0) over a lower one (top at -6).
        Start(() =>
        {
            BuildDemon("Демон", new Vector3(0f, 0f, 1.1f), ai: false);
            // A box's top is its centre plus half its height: −0.25 + 0.25 = 0 for the bridge, and
            // −6.5 + 0.5 = −6 for the ground.
            new GameObject("Bridge", typeof(BoxCollider)) { transform = { position = new Vector3(0f, -0.25f, 1.1f), localScale = new Vector3(4f, 0.5f, 4f) } };
            new GameObject("Ground", typeof(BoxCollider)) { transform = { position = new Vector3(0f, -6.5f, 1.1f), localScale = new Vector3(20f, 1f, 20f) } };
        });
        var enemy = Find<TargetableEnemy>("Демон");
        // Three swings bring it to the threshold and the finisher kills it: one credit, to
        // Галахад, for this demon.
        Swing(3);
        Finish();
        Assert.False(enemy.IsAlive);
        Assert.Equal(new[] { (KillCreditOwner.Галахад, enemy.gameObject) }, kills);
        Assert.Single(Pieces(), "Demon_DiagonalUpperPreparedHalf");
        Assert.Single(Pieces(), "Demon_DiagonalLowerPreparedHalf");
        // The demon's own renderers are hidden, so only the halves show.
        Assert.All(enemy.transform.GetChild(0).GetComponentsInChildren<Renderer>(), r => Assert.False(r.enabled));

        // The halves' blood pools on the raised floor, and their wobbling mesh copies go with them.
        EngineHost.Run(1f);
        // y 0.012 is just above the raised floor's top at 0, not on the lower ground 6 units
        // further down.
        Assert.All(UnityEngine.Object.FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None).Where(p => p.name == "Лужа_Крови_Частицы"), p => Assert.Equal(0.012f, p.transform.position.y, 3));
        // The jiggle copies' meshes are kept before the parts go, to check afterwards that they
        // were destroyed with them.
        List<Mesh> meshes = GameObject.Find("Runtime_DismemberedParts").GetComponentsInChildren<DismemberedSoftBodyJiggle>().SelectMany(j => j.GetComponentsInChildren<MeshFilter>()).Select(f => f.sharedMesh).ToList();
        Assert.NotEmpty(meshes);
        RunUntil(() => GameObject.Find("Runtime_DismemberedParts").transform.childCount == 0, 15f);
        // One extra Step because Unity destroys objects at the end of the frame; a destroyed Mesh
        // then compares equal to null.
        EngineHost.Step();
        Assert.All(meshes, mesh => Assert.True(mesh == null));
        AssertNoErrors();
    }

    [Fact]
    public void DeathFallsBackToPlainRemovalAndToTheRagdollAndTheBareCapsuleDiesToo()
    {
        Start(() => { });
        var front = new Vector3(0f, 0f, 1.1f);
        Func<GameObject> capsule = () =>
        {
            GameObject body = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            body.transform.position = front + Vector3.up;
            body.AddComponent<CharacterController>();
            body.AddComponent<TargetableEnemy>();
            return body;
        };
        // The lazy Select runs inside ToList, so each body is built, swung at three times and
        // finished before the next appears, all on the same spot.
        var bodies = new[] { () => BuildDemon("Plain", front, parts: false, ai: false), capsule, () => BuildDemon("Ragdoll", front, parts: false, bones: true, ai: false) }
            .Select(build =>
            {
                GameObject body = build();
                Swing(3);
                Finish();
                return body;
            }).ToList();
        // Without part renderers the demon and the bare capsule are simply removed; Unity's ==
        // makes the destroyed objects equal null.
        Assert.True(bodies[0] == null && bodies[1] == null);
        // With the bone chain the demon stays as a ragdoll: its controller is off and the hip's
        // Rigidbody is now moved by physics.
        Assert.False(bodies[2].GetComponent<CharacterController>().enabled);
        Assert.False(Find<Rigidbody>("CC_Base_Hip").isKinematic);
        // All three are credited once each to Галахад, in build order.
        Assert.Equal(bodies.Select(body => (KillCreditOwner.Галахад, body)), kills);

        // A cut plane set after the ragdoll's Awake leaves the hip out: the waist loses its joint to it.
        GameObject cut = BuildDemon("Cut", front, parts: false, bones: true, ai: false);
        cut.AddComponent<DemonRagdollController>().ConfigureCutPlaneFilter(front + Vector3.up * 0.6f, Vector3.up, 1f, 0f);
        Swing(3);
        Finish();
        // Spine01 is the only bone left with a joint, the one to the waist.
        Assert.Equal("CC_Base_Spine01", Assert.Single(cut.GetComponentsInChildren<CharacterJoint>()).name);
        AssertNoErrors();
    }

    [Fact]
    public void DemonsStrikeForEighteenOnlyInReachAndAngleAndAtMostTwoAtOnce()
    {
        var angles = new[] { 0f, 90f, 180f, 270f };
        Start(() =>
        {
            foreach (float angle in angles)
            {
                // Placed 1.2 units from the hero at 0°, 90°, 180° and 270°: ahead, right, behind
                // and left.
                var demon = BuildDemon("Demon_" + angle, Quaternion.Euler(0f, angle, 0f) * Vector3.forward * 1.2f);
                // Facing the player, except the first, which turns its back; none move or turn.
                demon.transform.rotation = Quaternion.Euler(0f, angle == 0f ? 0f : angle + 180f, 0f);
                demon.GetComponentInChildren<Animator>().SetTrigger("Attack_01");
                demon.GetComponentInChildren<Animator>().ResetTrigger("Attack_01");
                // runSpeed and rotationSpeed at 0 keep each demon where and how it was placed.
                EngineHost.SetField(demon.GetComponent<DemonAIController>(), "runSpeed", 0f);
                EngineHost.SetField(demon.GetComponent<DemonAIController>(), "rotationSpeed", 0f);
            }
        });
        var health = player.GetComponent<PlayerHealth>();
        var animators = angles.Select(a => GameObject.Find("Demon_" + a).GetComponentInChildren<Animator>()).ToList();
        var ends = new float[4];
        var starts = new int[4];
        int maxAtOnce = 0;
        float damage = 0f;
        // 900 frames, 15 s at 60 per second.
        for (int frame = 0; frame < 900; frame++)
        {
            float before = health.Current;
            EngineHost.Step();
            // Damage is the drop over this Step only; the heal below comes after the sum, so it is
            // never counted.
            damage += before - health.Current;
            for (int i = 0; i < 4; i++)
            {
                // A set trigger reads true through GetBool; resetting it once seen counts each
                // swing start exactly once.
                if (animators[i].GetBool("Attack_01"))
                {
                    animators[i].ResetTrigger("Attack_01");
                    // Each swing is treated as running for 1.05 s, and the number of unexpired
                    // ends is how many demons swing at once.
                    ends[i] = Time.time + 1.05f;
                    starts[i]++;
                }
            }

            maxAtOnce = Math.Max(maxAtOnce, ends.Count(end => end > Time.time));
            // Healing below 40 keeps health above zero, since both allowed strikes together take
            // only 2 × 18 = 36.
            if (health.Current < 40f)
            {
                health.HealFull();
            }
        }

        // Only the three facing the player land, 18 each; the last two swings may not have landed yet.
        int frontStarts = starts.Sum() - starts[0];
        Assert.Equal(2, maxAtOnce);
        Assert.True(starts[0] > 0 && frontStarts > 2);
        // Damage must be whole strikes. For example, 126 = 7 × 18, and with frontStarts at 8 that
        // count of 7 lies in the allowed 6..8.
        Assert.Equal(0f, damage % 18f, 3);
        Assert.InRange(damage / 18f, frontStarts - 2, frontStarts);

        // Out of reach: the player steps away as a swing starts.
        while (!animators.Skip(1).Any(a => a.GetBool("Attack_01")))
        {
            // Steps until one of the three facing demons has just started a swing.
            EngineHost.Step();
        }

        // The hero is moved 6 units behind the start before the swing lands, and no damage follows
        // in the next 0.8 s. So reach is checked when the hit lands, not when the swing starts.
        player.position = new Vector3(0f, 0f, -6f);
        float held = health.Current;
        EngineHost.Run(0.8f);
        Assert.Equal(held, health.Current);
    }

    /// <summary>A demon walking the open at 60 fps is not taken for stuck: no sideways bypass starts.</summary>
    [Fact]
    public void AWanderingDemonInTheOpenNeverStartsAStuckRecovery()
    {
        // The demon starts 40 units out and alone, with nothing in its way; its AI stays on.
        Start(() => BuildDemon("Демон", new Vector3(0f, 0f, 40f)));
        var ai = Find<DemonAIController>("Демон");
        var bypassUntil = typeof(DemonAIController).GetField("obstacleBypassUntil", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        Vector3 start = ai.transform.position;
        for (int frame = 0; frame < 8 * 60; frame++)
        {
            EngineHost.Step();
            // obstacleBypassUntil stays at 0 on every frame, so no bypass is ever scheduled.
            Assert.Equal(0f, (float)bypassUntil.GetValue(ai));
        }

        // The demon did move, so the check above was not passed by a demon standing still.
        Assert.True(Vector3.Distance(start, ai.transform.position) > 1f);
    }

    [Fact]
    public void TheAltarFallsToFiveHitsAndKeepsTwoOfItsDemonsAlive()
    {
        // The altar's demons load from this resource path, so they are the test's demon.
        EngineHost.RegisterResource("Enemies/Demon_1_lvl", () => BuildDemon("Demon_1_lvl", Vector3.zero));
        Start(() =>
        {
            // An altar with a prebuilt visual.
            var stone = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // A real material gives the renderer a sharedMaterial that the altar can swap for its
            // broken one.
            stone.GetComponent<Renderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            stone.transform.SetParent(new GameObject("Altar") { transform = { position = new Vector3(0f, 0f, 40f) } }.transform, false);
            stone.transform.parent.gameObject.AddComponent<VillageDemonAltar>();
        });
        var altar = Find<VillageDemonAltar>("Altar");
        Func<List<TargetableEnemy>> alive = () => UnityEngine.Object.FindObjectsByType<TargetableEnemy>(FindObjectsSortMode.None).Where(e => e.IsAlive).ToList();
        // 12 s lets the altar bring up two live demons, each within 6.5 units of it.
        EngineHost.Run(12f);
        Assert.Equal(2, alive().Count);
        Assert.All(alive(), e => Assert.InRange(Vector3.Distance(e.transform.position, altar.transform.position), 0f, 6.5f));
        // One demon is killed, and 6 s later the altar has replaced it, back to two.
        alive()[0].ReceiveAreaDamage(999f, null, false);
        EngineHost.Run(6f);
        Assert.Equal(2, alive().Count);

        // The hero stands 1.5 units in front of the altar, facing it along +z.
        player.position = altar.transform.position - new Vector3(0f, 0f, 1.5f);
        // Four swings leave the altar standing; the fifth breaks it and swaps its visual for the
        // runtime broken material.
        Swing(4);
        Assert.False(altar.IsDestroyed);
        Swing();
        Assert.True(altar.IsDestroyed);
        Assert.Equal("Altar_Broken_Runtime", altar.GetComponentInChildren<Renderer>().sharedMaterial.name);
        AssertNoErrors();
    }

    [Fact]
    public void ClampedHitsNeverKillAndAFinisherNeedsAReadyTarget()
    {
        Start(() => BuildDemon("Демон", Vector3.zero, ai: false));
        var enemy = Find<TargetableEnemy>("Демон");
        // Local factory that varies only the finisher flag, damage and clamp; every other argument
        // is fixed.
        AttackDefinition Hit(bool finisher, float damage, bool clamp) => AttackDefinition.Create(
            PlayerAttackKind.VerticalTopDown, finisher, finisher, "A", "H", damage, clamp, finisher, 2f, 1f, 75f, 0.5f, 0.1f, 0.1f, 1f, false, 20f);
        // A finisher on a target that is not waiting for one does nothing, so health stays 1.
        enemy.ReceiveAttack(Hit(true, 999f, false), player);
        Assert.Equal(1f, enemy.NormalizedHealth);
        // Even 5000 damage, clamped, whether from a hit or from an area, leaves the demon alive
        // and finishable.
        enemy.ReceiveAttack(Hit(false, 5000f, true), player);
        enemy.ReceiveAreaDamage(5000f, null, true);
        Assert.True(enemy.IsAlive && enemy.CanBeFinished);
        // Once the demon is waiting, an ordinary unclamped 20-point hit kills it.
        enemy.ReceiveAttack(Hit(false, 20f, false), player);
        Assert.False(enemy.IsAlive);
    }

    [Fact]
    public void EachVictimIsCreditedOnceToItsKillersSide()
    {
        Start(() =>
        {
            BuildDemon("A", new Vector3(3f, 0f, 0f), parts: false, ai: false);
            BuildDemon("B", new Vector3(-3f, 0f, 0f), parts: false, ai: false);
            new GameObject("Tagged") { tag = "Player" };
            new GameObject("Rock");
        });
        // A dies to damage sourced from B, another demon, so the credit goes to Враг; B dies with
        // no source and is credited to Окружение.
        Find<TargetableEnemy>("A").ReceiveAreaDamage(999f, Find<Transform>("B"), false);
        Find<TargetableEnemy>("B").ReceiveAreaDamage(999f, null, false);
        // A second registration for the same victim is refused and adds nothing to kills.
        Assert.False(KillCreditTracker.RegisterKill(GameObject.Find("A"), player, "again"));
        Assert.Equal(new[] { KillCreditOwner.Враг, KillCreditOwner.Окружение }, kills.Select(k => k.Owner));
        Assert.Equal(KillCreditOwner.Галахад, KillCreditTracker.ResolveOwner(player));
        // Any object tagged Player resolves to Галахад, not only the hero; an untagged object
        // falls back to Окружение.
        Assert.Equal(KillCreditOwner.Галахад, KillCreditTracker.ResolveOwner(Find<Transform>("Tagged")));
        Assert.Equal(KillCreditOwner.Окружение, KillCreditTracker.ResolveOwner(Find<Transform>("Rock")));
    }

    [Theory]
    [InlineData(PlayerAttackKind.VerticalTopDown, "Demon_LeftPreparedHalf", "Demon_RightPreparedHalf")]
    [InlineData(PlayerAttackKind.DiagonalRightLeft, "Demon_DiagonalUpperPreparedHalf", "Demon_DiagonalLowerPreparedHalf")]
    [InlineData(PlayerAttackKind.HorizontalLeftToRight, "Demon_LowerPreparedHalf", "Demon_UpperPreparedHalf")]
    [InlineData(PlayerAttackKind.HorizontalRightToLeft, "Demon_LowerPreparedHalf", "Demon_UpperPreparedHalf")]
    public void TheSplitFollowsTheCutOfTheFinisher(PlayerAttackKind kind, string first, string second)
    {
        Start(() => BuildDemon("Демон", Vector3.zero, ai: false));
        var enemy = Find<TargetableEnemy>("Демон");
        // Clamped area damage first brings the demon to the finisher threshold, so the finisher
        // that follows is accepted.
        enemy.ReceiveAreaDamage(999f, null, true);
        enemy.ReceiveAttack(AttackDefinition.Create(kind, true, true, "A", "H", 999f, false, true, 1.55f, 0.78f, 105f, 0.48f, 0.16f, 0.42f, 1.18f, true, 20f), player);
        // The halves appear under Runtime_DismemberedParts in the given order; both horizontal
        // directions give lower then upper.
        Assert.Equal(new[] { first, second }, Pieces());
    }
}
