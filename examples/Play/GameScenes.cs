using System.Linq;
using System.Reflection;
using DorviNix.Audio;
using DorviNix.CameraRig;
using DorviNix.Enemies;
using DorviNix.Player;
using DorviNix.UI;
using DorviNix.World;
using UnityEngine;

namespace DorviNix.Play
{
    /// <summary>
    /// What the Unity scene files and Resources folders would hold (they are not part of this
    /// repository): only the objects the game's code looks up, with blank placeholders for art.
    /// </summary>
    public static class GameScenes
    {
        public const string MainMenu = "MainMenu";
        public const string Village = "PrototypeCombat";
        public const string Capital = "HumanCapitalEntrance";

        /// <summary>The renderers PreparedDemonDismembermentSplitter cuts a demon into.</summary>
        private static readonly string[] DemonParts = new[] { "Left", "Right" }
            .SelectMany(side => new[] { "Body", "DownBody", "Hand", "Head", "UpBody" }.Select(part => side + part))
            .ToArray();

        public static void Register()
        {
            EngineHost.RegisterScene(MainMenu, () => new GameObject("Main Menu").AddComponent<MainMenuCorruptionController>());
            EngineHost.RegisterScene(Village, BuildVillage);
            EngineHost.RegisterScene(Capital, () => BuildPlayer());
            EngineHost.RegisterResource(DorviNixAudioCatalog.ResourcesPath, CreateAudioCatalog);
            EngineHost.RegisterResource("Enemies/Demon_1_lvl", () => BuildDemon("Demon_1_lvl"));
        }

        /// <summary>Registers the scenes and starts the game with the given first scene.</summary>
        public static void Start(string firstScene = MainMenu)
        {
            Register();
            EngineHost.Start(firstScene, typeof(MainMenuCorruptionController).Assembly);
        }

        /// <summary>The main camera, then Galahad with his controls, HUD and sword socket.</summary>
        public static GameObject BuildPlayer()
        {
            var camera = new GameObject("Main Camera", typeof(Camera), typeof(AudioListener), typeof(TopDownCameraController)) { tag = "MainCamera" };
            camera.transform.position = new Vector3(0f, 9f, -8f);

            var player = new GameObject("Галахад") { tag = "Player" };
            player.AddComponent<CharacterController>().center = Vector3.up;
            foreach (System.Type type in new[] { typeof(PlayerHealth), typeof(PlayerStamina), typeof(PlayerMovementCameraRelative), typeof(PlayerDash), typeof(PlayerAttackController), typeof(PlayerTargetingController), typeof(PlayerAnimationDriver), typeof(ElixirOfLightController), typeof(DorviNixHUD), typeof(AudioSource) })
            {
                player.AddComponent(type);
            }

            new GameObject("Galahad_Model", typeof(Animator)).transform.SetParent(player.transform, false);
            var sword = new GameObject("Sword_Pos", typeof(SwordBladeTrailController));
            sword.transform.SetParent(player.transform, false);
            sword.transform.localPosition = new Vector3(0.35f, 1.1f, 0.2f);
            return player;
        }

        private static void BuildVillage()
        {
            BuildPlayer();
            var gate = new GameObject("Village_Gate_Flow");
            var flow = gate.AddComponent<VillageGateFlowController>();
            EngineHost.SetField(flow, "northLeftDoorHinge", BuildHinge("North_Gate_Left_Hinge", 14.4f));
            EngineHost.SetField(flow, "northRightDoorHinge", BuildHinge("North_Gate_Right_Hinge", 17.6f));
            EngineHost.SetField(flow, "southNextSceneName", Capital);

            // Street lanterns along the village, with shadows, the last one unlit.
            for (int i = 0; i < 6; i++)
            {
                var lantern = new GameObject($"Street_Lantern_{i + 1:00}").AddComponent<Light>();
                lantern.transform.position = new Vector3(i % 2 == 0 ? -3f : 9f, 2.6f, -20f + i * 9f);
                lantern.intensity = 1f + i * 0.2f;
                lantern.range = 4f + i;
                lantern.shadows = LightShadows.Soft;
                lantern.enabled = i < 5;
            }
        }

        private static Transform BuildHinge(string name, float x)
        {
            var hinge = new GameObject(name);
            hinge.transform.position = new Vector3(x, 0f, 33.6f);
            return hinge.transform;
        }

        /// <summary>
        /// A demon: a visual with an Animator (its controller's "Dodge" trigger) and blank part
        /// renderers named as the splitter expects, under a root with CharacterController,
        /// TargetableEnemy, DemonAIController and DemonEyeEnergyVfx.
        /// </summary>
        public static GameObject BuildDemon(string name)
        {
            var demon = new GameObject(name);
            var visual = new GameObject("Visual", typeof(Animator));
            visual.transform.SetParent(demon.transform, false);
            EngineHost.AddAnimatorParameter(visual.GetComponent<Animator>(), "Dodge", AnimatorControllerParameterType.Trigger);
            foreach (string part in DemonParts)
            {
                GameObject mesh = GameObject.CreatePrimitive(PrimitiveType.Cube);
                mesh.name = part;
                mesh.transform.SetParent(visual.transform, false);
                Object.DestroyImmediate(mesh.GetComponent<Collider>());
            }

            demon.AddComponent<CharacterController>().center = Vector3.up;
            demon.AddComponent<TargetableEnemy>();
            demon.AddComponent<DemonAIController>();
            demon.AddComponent<DemonEyeEnergyVfx>();
            return demon;
        }

        /// <summary>
        /// The audio catalog with a silent placeholder clip of three seconds for every entry; the two
        /// music tracks last twelve, longer than the music's 5 s cross-fade.
        /// </summary>
        private static Object CreateAudioCatalog()
        {
            var catalog = ScriptableObject.CreateInstance<DorviNixAudioCatalog>();
            foreach (FieldInfo field in typeof(DorviNixAudioCatalog).GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
            {
                if (field.FieldType == typeof(AudioClip))
                {
                    field.SetValue(catalog, AudioClip.Create(field.Name, (field.Name.StartsWith("backgroundMusic") ? 12 : 3) * 44100, 1, 44100, false));
                }
            }

            return catalog;
        }
    }
}
