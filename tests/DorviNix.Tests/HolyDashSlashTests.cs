/*
 * Checks the dash slash, which the game attaches to the player itself. StartScene builds a named
 * scene with Galahad (stamina, dash and attack components) and bare capsule enemies, starts it,
 * and returns whatever HolyDashSlashController ended up on the player. The static targets list and
 * player are rebuilt each time the builder runs, and Health reads an enemy's normalized health by
 * build order. The tests cover when the controller appears, what a right click spends and moves,
 * which targets the path hits, the cooldown, and what disabling mid-dash undoes.
 */
using System.Collections.Generic;
using DorviNix.Enemies;
using DorviNix.Player;
using DorviNix.World;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static Player;

public class HolyDashSlashTests
{
    /// <summary>
    /// Filled in the builder in the order the positions were given; Health(i) indexes into it.
    /// </summary>
    private static readonly List<TargetableEnemy> targets = new List<TargetableEnemy>();
    private static GameObject player;

    /// <summary>Starts a scene holding the game's player at the origin, facing +z, and the given enemies.</summary>
    private static HolyDashSlashController StartScene(string sceneName, params Vector3[] enemies)
    {
        EngineHost.RegisterScene(sceneName, () =>
        {
            // Cleared inside the builder so a new scene does not keep the previous scene's
            // enemies.
            targets.Clear();
            player = new GameObject("Галахад") { tag = "Player" };
            player.AddComponent<CharacterController>().center = Vector3.up;
            player.AddComponent<PlayerStamina>();
            player.AddComponent<PlayerDash>();
            // No HolyDashSlashController is added here; it must come from the game.
            player.AddComponent<PlayerAttackController>();
            foreach (Vector3 position in enemies)
            {
                var enemy = new GameObject("Демон");
                enemy.transform.position = position;
                var body = enemy.AddComponent<CapsuleCollider>();
                body.center = Vector3.up;
                body.radius = 0.4f;
                targets.Add(enemy.AddComponent<TargetableEnemy>());
            }
        });
        EngineHost.Start(sceneName, typeof(HolyDashSlashController).Assembly);
        // A quarter second lets the controller appear before the caller looks for it.
        EngineHost.Run(0.25f);
        return player.GetComponent<HolyDashSlashController>();
    }

    private static float Health(int index) => targets[index].NormalizedHealth;

    [Fact]
    public void ControllerIsAddedToThePlayerOnlyOutsideMenus()
    {
        HolyDashSlashController slash = StartScene("HolyDashField");
        Assert.NotNull(slash);
        // Asking again for the same scene must not add a second controller.
        HolyDashSlashController.TryCreateForScene(SceneManager.GetActiveScene());
        Assert.Single(player.GetComponents<HolyDashSlashController>());

        // A scene named HolyDashMenu gets no controller, not even a second later.
        Assert.Null(StartScene("HolyDashMenu"));
        EngineHost.Run(1f);
        Assert.Null(player.GetComponent<HolyDashSlashController>());
    }

    [Fact]
    public void RightClickSpendsStaminaDashesAndHitsOnlyTheEnemyOnThePath()
    {
        HolyDashSlashController slash = StartScene("HolyDashField", new Vector3(0f, 0f, 3f), new Vector3(3f, 0f, 3f));
        PlayerStamina stamina = player.GetComponent<PlayerStamina>();
        float startZ = player.transform.position.z;

        // Click(1) is the right button.
        Player.Click(1);
        Assert.True(stamina.Current < stamina.Max);
        Assert.False(slash.IsReady);

        // The impact's shock ring plays out before its emitter goes.
        GameObject ring = null;
        RunUntil(() => (ring = GameObject.Find("Holy Impact Ring")) != null, 1f);
        ParticleSystem.MainModule main = ring.GetComponent<ParticleSystem>().main;
        // The ring may vanish only once its delay plus lifetime has passed; the loop steps 1/60 s
        // at a time until it is gone, checking each frame.
        float ringEnds = main.startDelay.constant + main.startLifetime.constant;
        for (float t = 0f; ring != null; t += 1f / 60f)
        {
            EngineHost.Step();
            Assert.True(ring != null || t >= ringEnds);
        }

        // The hero ends 6 units forward, to two decimals; the enemy at x 3 is off the path and
        // untouched.
        Assert.Equal(6f, player.transform.position.z - startZ, 2);
        Assert.True(Health(0) < 1f);
        Assert.Equal(1f, Health(1));
        float remaining = slash.CooldownRemaining;
        // Mid-cooldown the value lies strictly between 0 and 1; after 1 s the remaining time has
        // shrunk, and 6 s more make the slash ready again at 0.
        Assert.InRange(slash.CooldownNormalized, 0.01f, 0.99f);
        EngineHost.Run(1f);
        Assert.True(slash.CooldownRemaining < remaining);
        EngineHost.Run(6f);
        Assert.True(slash.IsReady);
        Assert.Equal(0f, slash.CooldownNormalized);
    }

    [Fact]
    public void CooldownLowStaminaAndLeftClickDuringTheDashDoNothing()
    {
        HolyDashSlashController slash = StartScene("HolyDashField");
        PlayerStamina stamina = player.GetComponent<PlayerStamina>();
        PlayerAttackController attack = player.GetComponent<PlayerAttackController>();

        Player.Click(1);
        EngineHost.Run(0.25f);
        // 0.25 s in, the dash is still running and left clicks are swallowed, so no normal attack
        // starts.
        Assert.True(slash.BlocksNormalAttackInput);
        EngineHost.PressMouse(0);
        EngineHost.Step();
        EngineHost.ReleaseMouse(0);
        Assert.False(attack.IsAttacking);
        EngineHost.Run(1f);
        Assert.False(slash.BlocksNormalAttackInput);

        float stamBefore = stamina.Current;
        float z = player.transform.position.z;
        // During cooldown a right click neither moves the hero nor spends stamina; the check is >=
        // because stamina may refill meanwhile.
        Player.Click(1);
        EngineHost.Run(1f);
        Assert.Equal(z, player.transform.position.z, 3);
        Assert.True(stamina.Current >= stamBefore);

        EngineHost.Run(8f);
        // After 8 s the cooldown is over, but stamina reduced by Max − 10 is too little, so the
        // slash stays ready and the hero stays put.
        stamina.Spend(stamina.Max - 10f);
        Player.Click(1);
        EngineHost.Run(1f);
        Assert.True(slash.IsReady);
        Assert.Equal(z, player.transform.position.z, 3);
    }

    [Fact]
    public void PathHitsEachLiveTargetAheadOnceAndNothingBesideBehindOrBeyond()
    {
        // On the path, grazing it, beside it, behind the start, past the end.
        StartScene("HolyDashField",
            new Vector3(0f, 0f, 2f), new Vector3(1.3f, 0f, 4f), new Vector3(2.6f, 0f, 3f),
            new Vector3(0f, 0f, -2.5f), new Vector3(0f, 0f, 8.5f));
        // The altar sits 0.5 off the path's centre line, 5 units ahead, and takes damage too.
        var altarObject = new GameObject("Алтарь");
        altarObject.transform.position = new Vector3(-0.5f, 0f, 5f);
        VillageDemonAltar altar = altarObject.AddComponent<VillageDemonAltar>();

        Player.Click(1);
        EngineHost.Run(1f);

        // One 60-damage cut from 100, clamped above the finisher threshold of 20.
        Assert.Equal(0.4f, Health(0), 3);
        // The enemy at x 1.3 only grazes the path with its 0.4 radius and is still hit. The one at
        // x 2.6 is not, nor are those behind at −2.5 or past the 6-unit end at 8.5.
        Assert.Equal(0.4f, Health(1), 3);
        Assert.Equal(1f, Health(2));
        Assert.Equal(1f, Health(3));
        Assert.Equal(1f, Health(4));
        Assert.True(altar.NormalizedHealth < 1f);
    }

    [Fact]
    public void DisablingMidDashStopsMotionEffectsAndBlocking()
    {
        HolyDashSlashController slash = StartScene("HolyDashField");
        Player.Click(1);
        // 0.3 s in, the hero has moved but the dash has not finished.
        EngineHost.Run(0.3f);
        float z = player.transform.position.z;
        Assert.True(z > 0.1f);

        // Disabling the controller must freeze the hero where it is, remove the attached VFX, end
        // the input block and leave PlayerDash enabled.
        slash.enabled = false;
        EngineHost.Run(1f);

        Assert.False(slash.BlocksNormalAttackInput);
        Assert.Equal(z, player.transform.position.z, 3);
        Assert.Null(GameObject.Find("VFX_HolyDashSlash_Attached"));
        Assert.True(player.GetComponent<PlayerDash>().enabled);
    }
}
