/*
 * Runs a two-step village sequence: the player starts outside the north gate, presses E there to
 * walk through into the village, and later presses E at the south gate to leave toward town.
 * Update watches for the key, and OnGUI draws the prompts and overlays from the same distance
 * checks. Each transition is a coroutine that sets busy, turns off player controls, runs gate
 * animations and screen fades in sequence, and then restores control. Until entry, a dark
 * transparent box covers the village and an invisible collider blocks the gate. Both are created
 * at runtime and hidden once the player is inside.
 */
using System.Collections;
using DorviNix.Player;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace DorviNix.World
{
    /// <summary>
    /// Village threshold staging for the playable simulator flow:
    /// north gate entry into the village -> south gate exit toward town.
    /// </summary>
    public sealed class VillageGateFlowController : MonoBehaviour
    {
        [Header("Player")]
        [SerializeField] private Transform player;
        /// <summary>
        /// Any of these player references left empty in the inspector is filled in by ResolvePlayer
        /// from the player object's components.
        /// </summary>
        [SerializeField] private CharacterController playerController;
        [SerializeField] private PlayerMovementCameraRelative movement;
        [SerializeField] private PlayerDash dash;
        [SerializeField] private HolyDashSlashController holyDashSlash;

        /// <summary>
        /// Prompt points are compared on the XZ plane only. Spawn yaws are Y rotations in degrees,
        /// applied by TeleportPlayer.
        /// </summary>
        [SerializeField] private Vector3 northPromptPoint = new Vector3(16.0f, 0.0f, 32.8f);
        [SerializeField] private Vector3 northOutsideSpawn = new Vector3(16.0f, 0.0f, 44.5f);
        [SerializeField] private Vector3 northInsideSpawn = new Vector3(16.0f, 0.0f, 24.8f);
        [SerializeField] private float northOutsideYaw = 180.0f;
        [SerializeField] private float northInsideYaw = 180.0f;
        [Header("North Gate")]
        [SerializeField] private Transform northLeftDoorHinge;
        [SerializeField] private Transform northRightDoorHinge;

        [Header("South Gate")]
        [SerializeField] private Vector3 southPromptPoint = new Vector3(-8.0f, 0.0f, -25.6f);
        [SerializeField] private Vector3 southFallbackSpawn = new Vector3(-17.4f, 0.0f, -47.5f);
        [SerializeField] private float southFallbackYaw = 205.0f;
        /// <summary>
        /// When this is blank or whitespace, leaving south teleports to the fallback spawn instead
        /// of loading a scene.
        /// </summary>
        [SerializeField] private string southNextSceneName;

        [Header("Interaction")]
        [SerializeField, Min(0.1f)] private float interactionRadius = 3.1f;
        [SerializeField, Min(0.01f)] private float gateOpenDuration = 0.85f;
        [SerializeField, Min(0.01f)] private float gateCloseDuration = 0.55f;
        [SerializeField, Min(0.01f)] private float fadeDuration = 0.62f;
        [SerializeField] private bool placePlayerAtNorthOutsideOnStart = true;
        private const string NorthPrompt = "E - вход в деревню";
        private const string SouthPrompt = "E - Путь к городу";
        private const string TownRunText = "Вы побежали к городу, наступило утро";

        [Header("Village Reveal")]
        [SerializeField] private bool darkenVillageBeforeEntry = true;
        [SerializeField] private Vector3 villageDarknessCenter = new Vector3(16.0f, 4.1f, 16.5f);
        [SerializeField] private Vector3 villageDarknessSize = new Vector3(54.0f, 8.2f, 31.0f);
        [SerializeField, Range(0.0f, 1.0f)] private float villageDarknessAlpha = 0.82f;
        /// <summary>
        /// This flag has an effect only when darkenVillageBeforeEntry is also true, because the
        /// blocker is only created from CreateVillageDarknessOccluder.
        /// </summary>
        [SerializeField] private bool blockNorthGateBeforeEntry = true;
        [SerializeField] private Vector3 villageBlockerSize = new Vector3(9.5f, 3.2f, 0.7f);

        private Quaternion northLeftClosedRotation;
        private Quaternion northRightClosedRotation;
        private GUIStyle promptStyle;
        private GUIStyle transitionTextStyle;
        /// <summary>
        /// This flag switches which gate responds: false means only the north gate can be used,
        /// true means only the south gate.
        /// </summary>
        private bool enteredVillage;
        /// <summary>
        /// Set for the whole length of a transition coroutine. It suppresses input and prompts so a
        /// second coroutine cannot start on top of the first.
        /// </summary>
        private bool busy;
        /// <summary>
        /// These are alpha values for the full-screen black overlay and the town text, driven by
        /// the coroutines and read by OnGUI.
        /// </summary>
        private float fadeAlpha;
        private float transitionTextAlpha;
        private GameObject villageDarknessOccluder;
        private GameObject villageDarknessBlocker;
        private Material villageDarknessMaterial;

        private void Awake()
        {
            ResolvePlayer();
            // Hinge rotations are recorded before Start snaps the gates shut, so the scene's
            // authored pose is treated as "closed". A missing hinge records identity, but the gate
            // methods skip all work unless both hinges exist.
            northLeftClosedRotation = northLeftDoorHinge != null ? northLeftDoorHinge.localRotation : Quaternion.identity;
            northRightClosedRotation = northRightDoorHinge != null ? northRightDoorHinge.localRotation : Quaternion.identity;
        }

        private void Start()
        {
            if (placePlayerAtNorthOutsideOnStart)
            {
                TeleportPlayer(northOutsideSpawn, northOutsideYaw);
            }

            SetNorthGateOpenImmediate(false);
            CreateVillageDarknessOccluder();
            // enteredVillage is still false here, so the darkness and blocker start out visible.
            SetVillageDarknessVisible(!enteredVillage);
        }

        private void Update()
        {
            if (busy || player == null)
            {
                return;
            }

            Keyboard keyboard = Keyboard.current;
            if (keyboard == null || !keyboard.eKey.wasPressedThisFrame)
            {
                return;
            }

            // The north check returns after starting its coroutine. Because enteredVillage picks
            // exactly one gate, a single press can never start both routines.
            if (!enteredVillage && IsPlayerNear(northPromptPoint))
            {
                StartCoroutine(EnterVillageRoutine());
                return;
            }

            if (enteredVillage && IsPlayerNear(southPromptPoint))
            {
                StartCoroutine(LeaveToTownRoutine());
            }
        }

        private void OnGUI()
        {
            EnsurePromptStyle();

            if (!busy && player != null)
            {
                // These are the same conditions Update uses, so a prompt is on screen exactly when
                // pressing E would act.
                if (!enteredVillage && IsPlayerNear(northPromptPoint))
                {
                    DrawPrompt(NorthPrompt);
                }
                else if (enteredVillage && IsPlayerNear(southPromptPoint))
                {
                    DrawPrompt(SouthPrompt);
                }
            }

            if (fadeAlpha > 0.001f)
            {
                Color previousColor = GUI.color;
                // The white texture is tinted by GUI.color, so the overlay is black at fadeAlpha.
                // The previous color is restored so later GUI draws are not tinted.
                GUI.color = new Color(0.0f, 0.0f, 0.0f, fadeAlpha);
                GUI.DrawTexture(new Rect(0.0f, 0.0f, Screen.width, Screen.height), Texture2D.whiteTexture);
                GUI.color = previousColor;
            }

            if (transitionTextAlpha > 0.001f)
            {
                EnsureTransitionTextStyle();
                Color previousColor = GUI.color;
                GUI.color = new Color(1.0f, 0.88f, 0.66f, transitionTextAlpha);
                GUI.Label(new Rect(0.0f, Screen.height * 0.45f, Screen.width, 72.0f), TownRunText, transitionTextStyle);
                GUI.color = previousColor;
            }
        }

        private IEnumerator EnterVillageRoutine()
        {
            busy = true;
            SetPlayerControls(false);

            // The order keeps the swap hidden. The gate opens, the screen goes black, the player
            // is moved inside and the gate closes while still black, and the darkness is removed
            // before fading back in.
            yield return AnimateNorthGate(true, gateOpenDuration);
            yield return FadeTo(1.0f);

            TeleportPlayer(northInsideSpawn, northInsideYaw);
            yield return AnimateNorthGate(false, gateCloseDuration);

            enteredVillage = true;
            SetVillageDarknessVisible(false);
            yield return FadeTo(0.0f);
            SetPlayerControls(true);
            busy = false;
        }

        private IEnumerator LeaveToTownRoutine()
        {
            busy = true;
            SetPlayerControls(false);
            // The town text fades in on top of a fully black screen and is held for 1.55 seconds,
            // about 1.77 seconds of text in total.
            yield return FadeTo(1.0f);
            yield return ShowTransitionText(1.55f);

            if (!string.IsNullOrWhiteSpace(southNextSceneName))
            {
                // LoadScene uses single mode by default, which replaces the current scene. That is
                // why busy and the disabled controls are not reset on this path.
                SceneManager.LoadScene(southNextSceneName);
                yield break;
            }

            Debug.Log("South town scene is not assigned yet. Teleporting player to the temporary human-road exit point.");
            TeleportPlayer(southFallbackSpawn, southFallbackYaw);
            yield return FadeTo(0.0f);
            // The text alpha is set to zero only after the fade back in. The message stays visible
            // over the fading black and then disappears in one step.
            transitionTextAlpha = 0.0f;
            SetPlayerControls(true);
            busy = false;
        }

        private IEnumerator AnimateNorthGate(bool open, float duration)
        {
            if (northLeftDoorHinge == null || northRightDoorHinge == null)
            {
                yield break;
            }

            // Interpolation starts from the hinges' current rotations rather than from a stored
            // pose, so a gate left partly turned still ends exactly at the target.
            Quaternion leftStart = northLeftDoorHinge.localRotation;
            Quaternion rightStart = northRightDoorHinge.localRotation;
            Quaternion leftTarget = open ? northLeftClosedRotation * Quaternion.Euler(0.0f, -92.0f, 0.0f) : northLeftClosedRotation;
            Quaternion rightTarget = open ? northRightClosedRotation * Quaternion.Euler(0.0f, 92.0f, 0.0f) : northRightClosedRotation;

            float elapsed = 0.0f;
            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                // SmoothStep eases both ends of the swing. With duration 0.85 and elapsed 0.425,
                // the ratio is 0.5 and t is 0.5. At elapsed 0.2125 the ratio is 0.25 and t is
                // about 0.16.
                float t = Mathf.SmoothStep(0.0f, 1.0f, Mathf.Clamp01(elapsed / duration));
                northLeftDoorHinge.localRotation = Quaternion.Slerp(leftStart, leftTarget, t);
                northRightDoorHinge.localRotation = Quaternion.Slerp(rightStart, rightTarget, t);
                yield return null;
            }

            // The final assignment lands exactly on the target even if the loop never ran, for
            // example when a duration of 0 is passed.
            northLeftDoorHinge.localRotation = leftTarget;
            northRightDoorHinge.localRotation = rightTarget;
        }

        private IEnumerator FadeTo(float targetAlpha)
        {
            // The fade starts from whatever alpha is current, so FadeTo(0) after FadeTo(1) runs
            // from 1 to 0 over fadeDuration. Unlike the text fade, it advances with scaled time.
            float startAlpha = fadeAlpha;
            float elapsed = 0.0f;
            while (elapsed < fadeDuration)
            {
                elapsed += Time.deltaTime;
                fadeAlpha = Mathf.Lerp(startAlpha, targetAlpha, Mathf.Clamp01(elapsed / fadeDuration));
                yield return null;
            }

            fadeAlpha = targetAlpha;
        }

        private IEnumerator ShowTransitionText(float holdDuration)
        {
            const float fadeInDuration = 0.22f;

            float elapsed = 0.0f;
            while (elapsed < fadeInDuration)
            {
                // This uses unscaled time and a realtime wait, so the text timing does not depend
                // on Time.timeScale.
                elapsed += Time.unscaledDeltaTime;
                transitionTextAlpha = Mathf.Lerp(0.0f, 1.0f, Mathf.Clamp01(elapsed / fadeInDuration));
                yield return null;
            }

            transitionTextAlpha = 1.0f;
            yield return new WaitForSecondsRealtime(Mathf.Max(0.0f, holdDuration));
        }

        private void TeleportPlayer(Vector3 position, float yaw)
        {
            // ResolvePlayer runs first because TeleportPlayer is called from Start and the
            // coroutines, and may be the first use of the player references.
            ResolvePlayer();
            if (player == null)
            {
                return;
            }

            if (movement != null)
            {
                movement.ResetMotionState();
            }

            // The CharacterController is disabled for the move because an enabled controller would
            // override direct transform writes. Afterwards its previous state is restored rather
            // than forced on.
            bool controllerWasEnabled = playerController != null && playerController.enabled;
            if (playerController != null)
            {
                playerController.enabled = false;
            }

            player.SetPositionAndRotation(position, Quaternion.Euler(0.0f, yaw, 0.0f));

            if (playerController != null)
            {
                playerController.enabled = controllerWasEnabled;
            }
        }

        private void SetPlayerControls(bool controlsEnabled)
        {
            // holyDashSlash is turned off before movement and dash, and turned back on only after
            // them. It is therefore never enabled while they are off during a switch.
            if (!controlsEnabled && holyDashSlash != null)
            {
                holyDashSlash.enabled = false;
            }

            if (movement != null)
            {
                movement.enabled = controlsEnabled;
                if (!controlsEnabled)
                {
                    // Motion state is cleared when control is taken away, in addition to the reset
                    // TeleportPlayer performs before moving.
                    movement.ResetMotionState();
                }
            }

            if (dash != null)
            {
                dash.enabled = controlsEnabled;
            }

            if (controlsEnabled && holyDashSlash != null)
            {
                holyDashSlash.enabled = true;
            }
        }

        private void SetNorthGateOpenImmediate(bool open)
        {
            if (northLeftDoorHinge == null || northRightDoorHinge == null)
            {
                return;
            }

            northLeftDoorHinge.localRotation = open ? northLeftClosedRotation * Quaternion.Euler(0.0f, -92.0f, 0.0f) : northLeftClosedRotation;
            northRightDoorHinge.localRotation = open ? northRightClosedRotation * Quaternion.Euler(0.0f, 92.0f, 0.0f) : northRightClosedRotation;
        }

        private bool IsPlayerNear(Vector3 point)
        {
            // Height is ignored, so only horizontal distance counts. Compared squared against the
            // radius: with radius 3.1 the limit is 9.61, so a player 2 units to the side and 5
            // units higher than the point (squared distance 4) counts as near.
            Vector3 delta = player.position - point;
            delta.y = 0.0f;
            return delta.sqrMagnitude <= interactionRadius * interactionRadius;
        }

        private void ResolvePlayer()
        {
            // A player assigned in the inspector wins. Otherwise the "Player" tag is tried, then
            // an object looked up by name.
            if (player == null)
            {
                GameObject playerObject = null;
                try
                {
                    playerObject = GameObject.FindWithTag("Player");
                }
                catch (UnityException)
                {
                    playerObject = null;
                }

                if (playerObject == null)
                {
                    playerObject = GameObject.Find("Galahad");
                }

                player = playerObject != null ? playerObject.transform : null;
            }

            if (player == null)
            {
                return;
            }

            // Each component is looked up only when not already assigned, so inspector choices are
            // kept.
            if (playerController == null)
            {
                playerController = player.GetComponent<CharacterController>();
            }

            if (movement == null)
            {
                movement = player.GetComponent<PlayerMovementCameraRelative>();
            }

            if (dash == null)
            {
                dash = player.GetComponent<PlayerDash>();
            }

            if (holyDashSlash == null)
            {
                holyDashSlash = player.GetComponent<HolyDashSlashController>();
            }
        }

        private void EnsurePromptStyle()
        {
            // Styles are built lazily from GUI.skin, which can only be used inside OnGUI, and then
            // reused.
            if (promptStyle != null)
            {
                return;
            }

            promptStyle = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleCenter,
                fontSize = 24,
                fontStyle = FontStyle.Bold,
                normal = { textColor = new Color(0.93f, 0.93f, 0.88f, 1.0f) }
            };
        }

        private void EnsureTransitionTextStyle()
        {
            if (transitionTextStyle != null)
            {
                return;
            }

            transitionTextStyle = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleCenter,
                fontSize = 30,
                fontStyle = FontStyle.Bold,
                normal = { textColor = new Color(1.0f, 0.88f, 0.66f, 1.0f) }
            };
        }

        private void DrawPrompt(string text)
        {
            // The prompt box is 360 by 46 pixels, centered horizontally and placed 72% of the way
            // down the screen, behind a 58% black backing.
            Rect rect = new Rect(Screen.width * 0.5f - 180.0f, Screen.height * 0.72f, 360.0f, 46.0f);
            Color previousColor = GUI.color;
            GUI.color = new Color(0.0f, 0.0f, 0.0f, 0.58f);
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = previousColor;
            GUI.Label(rect, text, promptStyle);
        }

        private void CreateVillageDarknessOccluder()
        {
            // The guard makes this idempotent. Calling it again from SetVillageDarknessVisible
            // does not build a second cube or blocker.
            if (!darkenVillageBeforeEntry || villageDarknessOccluder != null)
            {
                return;
            }

            villageDarknessOccluder = GameObject.CreatePrimitive(PrimitiveType.Cube);
            villageDarknessOccluder.name = "Village_PreEntry_Darkness";
            ResolveVillageDarknessVolume(out Vector3 center, out Vector3 size);
            villageDarknessOccluder.transform.SetPositionAndRotation(center, Quaternion.identity);
            villageDarknessOccluder.transform.localScale = size;

            // The cube's collider is removed so the darkness volume never blocks movement. The
            // separate blocker handles collision.
            Collider collider = villageDarknessOccluder.GetComponent<Collider>();
            if (collider != null)
            {
                Destroy(collider);
            }

            Renderer renderer = villageDarknessOccluder.GetComponent<Renderer>();
            if (renderer != null)
            {
                // Each run gets its own material instance, and its reference is kept so the alpha
                // can be reapplied when the darkness is shown.
                villageDarknessMaterial = CreateTransparentDarknessMaterial();
                renderer.sharedMaterial = villageDarknessMaterial;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
            }

            CreateVillageDarknessBlocker();
        }

        private void CreateVillageDarknessBlocker()
        {
            if (!blockNorthGateBeforeEntry || villageDarknessBlocker != null)
            {
                return;
            }

            // This is an empty object with only a BoxCollider and no renderer, so it acts as an
            // invisible wall in front of the gate.
            villageDarknessBlocker = new GameObject("Village_PreEntry_Invisible_Blocker");
            villageDarknessBlocker.transform.SetPositionAndRotation(ResolveVillageBlockerCenter(), Quaternion.identity);
            BoxCollider collider = villageDarknessBlocker.AddComponent<BoxCollider>();
            collider.size = villageBlockerSize;
        }

        private void SetVillageDarknessVisible(bool visible)
        {
            if (!darkenVillageBeforeEntry)
            {
                return;
            }

            // The occluder is created on demand, so the method can be called before Start has
            // built it.
            if (villageDarknessOccluder == null)
            {
                CreateVillageDarknessOccluder();
            }

            if (villageDarknessOccluder != null)
            {
                villageDarknessOccluder.SetActive(visible);
            }

            if (villageDarknessBlocker != null)
            {
                villageDarknessBlocker.SetActive(visible && blockNorthGateBeforeEntry);
            }

            if (visible && villageDarknessMaterial != null)
            {
                SetVillageDarknessAlpha(villageDarknessAlpha);
            }
        }

        private void ResolveVillageDarknessVolume(out Vector3 center, out Vector3 size)
        {
            // Depth is clamped to the range 8 to 24.5 and height to at least 3.5. With the
            // defaults, Z goes from 31 to 24.5 and Y stays 8.2.
            size = villageDarknessSize;
            size.z = Mathf.Min(Mathf.Max(8.0f, size.z), 24.5f);
            size.y = Mathf.Max(3.5f, size.y);

            // The box's front face sits 2.85 units inside the north prompt point and extends
            // inward from there. With the defaults, front Z is 32.8 - 2.85 = 29.95 and center Z is
            // 29.95 - 12.25 = 17.7. The center's X and Y come from villageDarknessCenter
            // unchanged.
            float frontWallZ = northPromptPoint.z - 2.85f;
            center = villageDarknessCenter;
            center.z = frontWallZ - size.z * 0.5f;
        }

        private Vector3 ResolveVillageBlockerCenter()
        {
            // The blocker is centered on the prompt's X and 1.05 units inward from it, with its
            // center at least 1.2 high. With the defaults that is (16, 1.6, 31.75): between the
            // prompt point and the darkness box's front face.
            return new Vector3(
                northPromptPoint.x,
                Mathf.Max(1.2f, villageBlockerSize.y * 0.5f),
                northPromptPoint.z - 1.05f);
        }

        private Material CreateTransparentDarknessMaterial()
        {
            // A material in Resources is copied with Instantiate, so changing the alpha does not
            // edit the asset. Without one, shaders are tried in order from most specific to most
            // general.
            Material template = Resources.Load<Material>("M_Village_PreEntry_Darkness");
            if (template != null)
            {
                Material runtimeMaterial = Instantiate(template);
                runtimeMaterial.name = "M_Village_PreEntry_Darkness_Runtime";
                SetTransparentMaterialMode(runtimeMaterial);
                SetVillageDarknessAlpha(runtimeMaterial, villageDarknessAlpha);
                return runtimeMaterial;
            }

            Shader shader = Shader.Find("DorviNix/VillageDarkness");
            if (shader == null)
            {
                shader = Shader.Find("Universal Render Pipeline/Unlit");
            }

            if (shader == null)
            {
                shader = Shader.Find("Unlit/Color");
            }

            if (shader == null)
            {
                shader = Shader.Find("Standard");
            }

            Material material = new Material(shader) { name = "M_Village_PreEntry_Darkness" };
            SetTransparentMaterialMode(material);
            SetVillageDarknessAlpha(material, villageDarknessAlpha);
            return material;
        }

        private void SetVillageDarknessAlpha(float alpha)
        {
            if (villageDarknessMaterial != null)
            {
                SetVillageDarknessAlpha(villageDarknessMaterial, alpha);
            }
        }

        private static void SetVillageDarknessAlpha(Material material, float alpha)
        {
            // The color is always black. Only the clamped alpha varies, and it is written to
            // whichever of the two common color properties the shader exposes.
            Color color = new Color(0.0f, 0.0f, 0.0f, Mathf.Clamp01(alpha));
            if (material.HasProperty("_BaseColor"))
            {
                material.SetColor("_BaseColor", color);
            }

            if (material.HasProperty("_Color"))
            {
                material.SetColor("_Color", color);
            }
        }

        private static void SetTransparentMaterialMode(Material material)
        {
            // Settings are applied only where the shader has the matching property. Together they
            // give standard alpha blending, SrcAlpha with OneMinusSrcAlpha, in the transparent
            // queue with depth writes off.
            material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
            if (material.HasProperty("_Surface"))
            {
                // A _Surface value of 1 selects the transparent surface type, and a _Blend value
                // of 0 selects alpha blending. The keywords below match these values.
                material.SetFloat("_Surface", 1.0f);
            }

            if (material.HasProperty("_Blend"))
            {
                material.SetFloat("_Blend", 0.0f);
            }

            if (material.HasProperty("_SrcBlend"))
            {
                material.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            }

            if (material.HasProperty("_DstBlend"))
            {
                material.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            }

            if (material.HasProperty("_ZWrite"))
            {
                material.SetFloat("_ZWrite", 0.0f);
            }

            material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            material.EnableKeyword("_ALPHABLEND_ON");
        }
    }
}
