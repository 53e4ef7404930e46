/*
 * Builds a small scene with a top-down camera and a hero through EngineHost, then drives mouse and
 * keyboard input frame by frame. The tests check that the camera follows the hero, orbits with the
 * mouse and shakes on a hit, that mouse sensitivity follows the settings, and how Abbadon's
 * area-strike telegraph and its damage behave. StartScene's builder lambda fills cameraTransform
 * and hero, so every test calls StartScene, directly or through Turn, before it reads them.
 */
using System;
using System.IO;
using DorviNix.Boss;
using DorviNix.CameraRig;
using DorviNix.Enemies;
using DorviNix.Play;
using DorviNix.Player;
using DorviNix.Settings;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Object = UnityEngine.Object;

public class CameraAndTelegraphTests
{
    private static readonly string PrefsPath = Path.Combine(Path.GetTempPath(), "dorvinix-camera-telegraph-tests.txt");
    /// <summary>
    /// Both are set inside the scene builder in StartScene, so they stay null until a scene has
    /// started.
    /// </summary>
    private Transform cameraTransform;
    private Transform hero;

    public CameraAndTelegraphTests()
    {
        // xUnit creates a new instance for each test, so every test points DORVINIX_PREFS at this
        // temp file and deletes the file first.
        Environment.SetEnvironmentVariable("DORVINIX_PREFS", PrefsPath);
        File.Delete(PrefsPath);
    }

    [Fact]
    public void CameraFollowsTheWalkTurnsWithTheMouseAndShakesOnAHit()
    {
        StartScene(() =>
        {
            hero.gameObject.AddComponent<PlayerAttackController>();
            GameObject demon = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            demon.transform.position = new Vector3(0f, 1f, 1.3f);
            demon.AddComponent<TargetableEnemy>();
        });
        Vector3 rest = cameraTransform.position;
        Vector3 offset = rest - hero.position;
        Assert.True(offset.y > 2f && offset.z < -2f); // above and behind

        // A left click with the demon 1.3 units in front of the hero lands a hit; the loop keeps
        // the camera's largest distance from rest over 90 frames as the shake size.
        EngineHost.PressMouse(0);
        EngineHost.Step();
        EngineHost.ReleaseMouse(0);
        float shake = 0f;
        for (int i = 0; i < 90; i++)
        {
            EngineHost.Step();
            shake = Mathf.Max(shake, Vector3.Distance(cameraTransform.position, rest));
        }

        Assert.InRange(shake, 0.005f, 0.5f);
        Assert.True(Vector3.Distance(cameraTransform.position, rest) < 0.001f); // faded

        // After 1 s of W the camera is more than 2 units further forward. After 1.5 s more it must
        // be back at its starting offset within 0.05.
        EngineHost.PressKey(Key.W);
        EngineHost.Run(1f);
        EngineHost.ReleaseKey(Key.W);
        Assert.True(cameraTransform.position.z > rest.z + 2f);
        EngineHost.Run(1.5f);
        Assert.True(hero.position.z > 2.5f);
        Assert.True(Vector3.Distance(cameraTransform.position - hero.position, offset) < 0.05f);

        // The mouse moves only sideways, so the orbit must swing more than 10 degrees around the
        // vertical while the camera's distance stays the same to two decimals.
        EngineHost.MoveMouse(150f, 0f);
        EngineHost.Step();
        Vector3 turned = cameraTransform.position - hero.position;
        Assert.True(Vector3.Angle(Vector3.ProjectOnPlane(offset, Vector3.up), Vector3.ProjectOnPlane(turned, Vector3.up)) > 10f);
        Assert.Equal(offset.magnitude, turned.magnitude, 2);
    }

    [Fact]
    public void MouseTurnScalesWithCameraXAndInvertFlipsY()
    {
        (float yaw, float pitch) normal = Turn(0.5f, false);
        (float yaw, float pitch) fast = Turn(1f, false);
        (float yaw, float pitch) inverted = Turn(0.5f, true);

        // Moving the mouse by (100, 40) gives a positive yaw and a negative pitch change; Pitch
        // grows as the camera looks further down.
        Assert.True(normal.yaw > 0f && normal.pitch < 0f);
        Assert.Equal(1.8f, fast.yaw / normal.yaw, 2); // multiplier 1.8 at slider 1, 1.0 at 0.5
        Assert.Equal(normal.yaw, inverted.yaw, 3);
        Assert.Equal(-normal.pitch, inverted.pitch, 3);
    }

    /// <summary>
    /// In the first row the hero stays in the circle of an unweakened Abbadon and ends with 28
    /// health. Walking out with D, or weakening him with the 999 area hit, keeps all 100.
    /// </summary>
    [Theory]
    [InlineData(false, false, 28f)]
    [InlineData(true, false, 100f)]
    [InlineData(false, true, 100f)]
    public void AbbadonStrikeHitsOnlyAPlayerStillInTheCircleWhileHeIsNotWeakened(bool leave, bool weaken, float health)
    {
        StartScene(() =>
        {
            // As CapitalArrivalFlowController builds Abbadon without the prefab, unscaled.
            GameObject boss = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            boss.transform.position = new Vector3(0f, 1f, 5f);
            boss.AddComponent<CharacterController>();
            boss.AddComponent<TargetableEnemy>();
            boss.AddComponent<AbbadonBossController>();
        });
        AbbadonAoeTelegraph telegraph = null;
        // Waits up to 180 frames for Abbadon to start his strike; the telegraph must then sit on
        // the hero, within 0.1.
        for (int i = 0; i < 180 && telegraph == null; i++)
        {
            EngineHost.Step();
            telegraph = Object.FindFirstObjectByType<AbbadonAoeTelegraph>();
        }

        Assert.NotNull(telegraph);
        Assert.True(Vector3.Distance(telegraph.transform.position, hero.position) < 0.1f);
        Transform fill = telegraph.transform.Find("Fill");
        float start = fill.localScale.x;
        if (leave)
        {
            EngineHost.PressKey(Key.D);
        }

        if (weaken)
        {
            Object.FindFirstObjectByType<TargetableEnemy>().ReceiveAreaDamage(999f, null, true);
        }

        // After 1.4 s health is still untouched; the strike lands within the next 0.8 s, and after
        // that no telegraph is left.
        EngineHost.Run(1.4f);
        EngineHost.ReleaseKey(Key.D);
        Assert.True(weaken ? fill == null : fill.localScale.x > start + 4f); // grows toward the 6.4 diameter
        Assert.Equal(100f, hero.GetComponent<PlayerHealth>().Current);
        EngineHost.Run(0.8f);
        Assert.Equal(health, hero.GetComponent<PlayerHealth>().Current, 1);
        Assert.Null(Object.FindFirstObjectByType<AbbadonAoeTelegraph>());
    }

    [Fact]
    public void TelegraphProgressIsClampedAndHasNoCollider()
    {
        StartScene(null);
        // With radius 2, Fill's world scale x is the diameter, 4 × progress with progress clamped
        // to 0..1: -1 gives 0, 0.5 gives 2 and 3 gives 4.
        AbbadonAoeTelegraph telegraph = AbbadonAoeTelegraph.Create(new Vector3(2f, 0f, 3f), 2f);
        Transform fill = telegraph.transform.Find("Fill");
        float Diameter(float progress)
        {
            telegraph.SetProgress(progress);
            return fill.lossyScale.x;
        }

        Assert.Equal(0f, Diameter(-1f), 3);
        Assert.Equal(2f, Diameter(0.5f), 3);
        Assert.Equal(4f, Diameter(1f), 3);
        Assert.Equal(4f, Diameter(3f), 3);
        // One frame is stepped before the check, so a collider removed with Destroy, which Unity
        // defers to the end of the frame, no longer counts.
        EngineHost.Step();
        Assert.Empty(telegraph.GetComponentsInChildren<Collider>());
    }

    /// <summary>
    /// Restarts the scene and applies the camera X and invert Y settings. It then moves the mouse
    /// by (100, 40) for one frame and returns the change in the camera's yaw and pitch, in degrees.
    /// </summary>
    private (float yaw, float pitch) Turn(float cameraX, bool invert)
    {
        StartScene(null);
        DorviNixGameSettings.SetCameraX(cameraX);
        DorviNixGameSettings.SetInvertCameraY(invert);
        Vector3 before = cameraTransform.forward;
        EngineHost.MoveMouse(100f, 40f);
        EngineHost.Step();
        Vector3 after = cameraTransform.forward;
        float Yaw(Vector3 f) => MathF.Atan2(f.x, f.z) * Mathf.Rad2Deg;
        float Pitch(Vector3 f) => MathF.Asin(-f.y) * Mathf.Rad2Deg;
        return (Yaw(after) - Yaw(before), Pitch(after) - Pitch(before));
    }

    /// <summary>"Main Camera" first, then the player "Галахад", as a gameplay scene places them.</summary>
    private void StartScene(Action extra)
    {
        GameScenes.Register();
        EngineHost.RegisterScene("CameraTest", () =>
        {
            var cameraObject = new GameObject("Main Camera") { tag = "MainCamera" };
            cameraObject.AddComponent<Camera>();
            cameraObject.AddComponent<TopDownCameraController>();
            cameraTransform = cameraObject.transform;
            var player = new GameObject("Галахад") { tag = "Player" };
            player.AddComponent<CharacterController>().center = new Vector3(0f, 1f, 0f);
            player.AddComponent<PlayerMovementCameraRelative>();
            player.AddComponent<PlayerHealth>();
            hero = player.transform;
            extra?.Invoke();
        });
        // The single Step runs a first frame, so every test starts reading the scene after that
        // frame.
        EngineHost.Start("CameraTest", typeof(TopDownCameraController).Assembly);
        EngineHost.Step();
    }
}
