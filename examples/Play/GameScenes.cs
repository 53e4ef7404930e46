using System.Reflection;
using DorviNix.Audio;
using DorviNix.UI;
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

        public static void Register()
        {
            EngineHost.RegisterScene(MainMenu, () => new GameObject("Main Menu").AddComponent<MainMenuCorruptionController>());
            EngineHost.RegisterResource(DorviNixAudioCatalog.ResourcesPath, CreateAudioCatalog);
        }

        /// <summary>Registers the scenes and starts the game with the given first scene.</summary>
        public static void Start(string firstScene = MainMenu)
        {
            Register();
            EngineHost.Start(firstScene, typeof(MainMenuCorruptionController).Assembly);
        }

        /// <summary>The audio catalog with a silent placeholder clip of three seconds for every entry.</summary>
        private static Object CreateAudioCatalog()
        {
            var catalog = ScriptableObject.CreateInstance<DorviNixAudioCatalog>();
            foreach (FieldInfo field in typeof(DorviNixAudioCatalog).GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
            {
                if (field.FieldType == typeof(AudioClip))
                {
                    field.SetValue(catalog, AudioClip.Create(field.Name, 3 * 44100, 1, 44100, false));
                }
            }

            return catalog;
        }
    }
}
