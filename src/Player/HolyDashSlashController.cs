/*
 * Gives the player a right-click dash-slash: the static hooks add this component to the player
 * found in each valid, non-menu scene, and Update starts a use when the button is pressed,
 * CanStart passes and the stamina is paid. SlashRoutine shows a charging blade effect, then moves
 * the CharacterController forward over dashDuration and calls HitAlong each frame with the stretch
 * just covered. HitAlong overlaps spheres along that stretch and strikes each enemy or altar at
 * most once per use, tracked in hitIds. While slashRoutine is set, no new use can start and
 * BlocksNormalAttackInput is true.
 */
using System.Collections;
using System.Collections.Generic;
using DorviNix.Audio;
using DorviNix.Combat;
using DorviNix.Dialogue;
using DorviNix.Enemies;
using DorviNix.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace DorviNix.Player
{
    /// <summary>
    /// Святой разруб на ПКМ: короткий заряд клинка, затем рывок вперёд на фиксированную дистанцию,
    /// который один раз бьёт каждого живого врага и алтарь на пути.
    /// </summary>
    [RequireComponent(typeof(CharacterController))]
    public sealed class HolyDashSlashController : MonoBehaviour
    {
        /// <summary>
        /// The one bootstrap object; cleared on subsystem registration so a run without a domain
        /// reload creates a fresh one.
        /// </summary>
        private static HolyDashSlashRuntimeBootstrap bootstrap;

        [Header("Ссылки")]
        [SerializeField] [Tooltip("Компонент выносливости, с которого снимается стоимость разруба.")]
        private PlayerStamina stamina;
        [SerializeField] [Tooltip("Камера для выбора направления рывка, если игрок стоит на месте.")]
        private Transform cameraTransform;
        [SerializeField] [Tooltip("Transform меча или сокета меча. Если пусто, будет найден Sword_Pos.")]
        private Transform swordSocket;
        [SerializeField] [Tooltip("Локальное смещение эффекта клинка вдоль меча.")]
        private Vector3 bladeVfxLocalOffset = new Vector3(0f, 0f, 0.62f);

        [Header("Разруб")]
        [SerializeField] [Min(0f)] [Tooltip("Стоимость разруба в выносливости.")]
        private float staminaCost = 35f;
        [SerializeField] [Min(0.1f)] [Tooltip("Перезарядка разруба в секундах.")]
        private float cooldown = 6f;
        [SerializeField] [Min(0f)] [Tooltip("Сколько секунд клинок заряжается перед рывком.")]
        private float chargeDuration = 0.22f;
        [SerializeField] [Min(0.5f)] [Tooltip("Дистанция рывка вперёд.")]
        private float dashDistance = 6f;
        [SerializeField] [Min(0.02f)] [Tooltip("Сколько секунд длится рывок.")]
        private float dashDuration = 0.18f;
        /// <summary>
        /// Also the spacing limit for HitAlong's spheres, so a larger radius means fewer overlap
        /// queries per frame.
        /// </summary>
        [SerializeField] [Min(0.1f)] [Tooltip("Радиус полосы вдоль пути рывка, в которой враги получают удар.")]
        private float hitRadius = 1.1f;
        [SerializeField] [Min(0f)] [Tooltip("Высота центра полосы удара над землёй.")]
        private float hitHeight = 0.95f;
        /// <summary>
        /// ~0 sets every bit, so all layers are searched by default.
        /// </summary>
        [SerializeField] [Tooltip("Слои, по которым разруб ищет врагов и алтари.")]
        private LayerMask hitMask = ~0;
        [SerializeField] [Min(0f)] [Tooltip("Урон по каждому врагу на пути.")]
        private float damage = 60f;
        /// <summary>
        /// Applied once per use, on the first hit only, through RequestHitStop.
        /// </summary>
        [SerializeField] [Range(0f, 0.12f)] [Tooltip("Короткая пауза времени при первом попадании.")]
        private float hitStopDuration = 0.06f;

        /// <summary>
        /// OverlapSphereNonAlloc fills at most these 48 slots per sphere, so colliders beyond that
        /// count are not seen by that sphere.
        /// </summary>
        private readonly Collider[] overlapBuffer = new Collider[48];
        /// <summary>
        /// Instance ids of the enemies and altars struck in the current use; cleared when the dash
        /// phase begins.
        /// </summary>
        private readonly HashSet<int> hitIds = new HashSet<int>();
        private CharacterController characterController;
        private PlayerMovementCameraRelative movement;
        private PlayerAttackController attackController;
        private HolyDashSlashVfxController bladeVfx;
        private AttackDefinition slashAttack;
        private Coroutine slashRoutine;
        private float cooldownTimer;
        /// <summary>
        /// Set by the first hit of a use and cleared at dash start, so each use asks for at most
        /// one hit stop.
        /// </summary>
        private bool hitStopRequested;

        /// <summary>
        /// True from the press to the end of the dash; PlayerAttackController ignores LMB and F
        /// meanwhile.
        /// </summary>
        public bool BlocksNormalAttackInput => slashRoutine != null;
        /// <summary>
        /// The timer starts at 0, so the skill is ready as soon as the component is added.
        /// </summary>
        public bool IsReady => cooldownTimer <= 0f;
        public float CooldownRemaining => Mathf.Max(0f, cooldownTimer);
        /// <summary>
        /// 1 right after use, 0 when ready.
        /// </summary>
        public float CooldownNormalized => Mathf.Clamp01(cooldownTimer / cooldown);

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStaticState()
        {
            // Unhooking here keeps a handler left from an earlier run from being called twice once
            // CreateBootstrap subscribes again.
            SceneManager.sceneLoaded -= HandleSceneLoaded;
            bootstrap = null;
        }

        /// <summary>
        /// The skill is added to the player on every scene load, so a dialogue that locks the
        /// controls finds it; the bootstrap outlives scene loads and also probes four times a second.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void CreateBootstrap()
        {
            // Removing before adding keeps exactly one subscription even if this method runs more
            // than once.
            SceneManager.sceneLoaded -= HandleSceneLoaded;
            SceneManager.sceneLoaded += HandleSceneLoaded;
            // The first scene finished loading before the handler was hooked, so it is handled
            // directly.
            TryCreateForScene(SceneManager.GetActiveScene());
            // The bootstrap object survives scene loads, so an existing one is reused rather than
            // duplicated.
            if (bootstrap != null)
            {
                return;
            }

            GameObject bootstrapObject = new GameObject("HolyDashSlashRuntimeBootstrap");
            DontDestroyOnLoad(bootstrapObject);
            bootstrap = bootstrapObject.AddComponent<HolyDashSlashRuntimeBootstrap>();
        }

        private static void HandleSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            TryCreateForScene(scene);
        }

        public static void TryCreateForScene(Scene scene)
        {
            // Invalid scenes and menu scenes never get the skill.
            if (!scene.IsValid() || CapitalBossMusicController.IsMenuScene(scene.name))
            {
                return;
            }

            Transform player = VillageDemonQuestController.FindPlayer();
            // The component check makes repeated calls for the same scene add at most one copy.
            if (player == null || player.GetComponent<HolyDashSlashController>() != null)
            {
                return;
            }

            player.gameObject.AddComponent<HolyDashSlashController>();
        }

        /// <summary>
        /// When added at runtime the serialized references are empty, so each one falls back to a
        /// lookup on the player object or the main camera.
        /// </summary>
        private void Awake()
        {
            characterController = GetComponent<CharacterController>();
            movement = GetComponent<PlayerMovementCameraRelative>();
            attackController = GetComponent<PlayerAttackController>();

            if (stamina == null)
            {
                stamina = GetComponent<PlayerStamina>();
            }

            if (cameraTransform == null && Camera.main != null)
            {
                cameraTransform = Camera.main.transform;
            }

            if (swordSocket == null)
            {
                // Sword_Pos is preferred over Sword_Model; if neither exists the socket stays null
                // and SlashRoutine attaches the effect to the body instead.
                swordSocket = PlayerAttackController.FindDeepChild(transform, "Sword_Pos") ?? PlayerAttackController.FindDeepChild(transform, "Sword_Model");
            }

            // Built once from the values held at Awake; later edits to damage, dashDistance,
            // hitRadius or the timings do not reach this attack. With the defaults the last
            // duration is 0.22 + 0.18 = 0.4 seconds.
            slashAttack = AttackDefinition.Create(
                PlayerAttackKind.HorizontalLeftToRight,
                false,
                false,
                string.Empty,
                "Hit_Normal_01",
                damage,
                true,
                false,
                dashDistance,
                hitRadius,
                180f,
                0f,
                dashDuration,
                0.1f,
                chargeDuration + dashDuration,
                false,
                0f);
        }

        /// <summary>
        /// Coroutines keep running on a disabled behaviour, so the dash, its blade effect and the
        /// input block are ended here explicitly.
        /// </summary>
        private void OnDisable()
        {
            if (slashRoutine != null)
            {
                StopCoroutine(slashRoutine);
                // Clearing the handle ends BlocksNormalAttackInput and lets CanStart pass again;
                // the cooldown already started keeps running.
                slashRoutine = null;
            }

            if (bladeVfx != null)
            {
                bladeVfx.StopAndDestroy();
                bladeVfx = null;
            }
        }

        private void Update()
        {
            // The timer may end slightly below zero; CooldownRemaining clamps that for display.
            if (cooldownTimer > 0f)
            {
                cooldownTimer -= Time.deltaTime;
            }

            Mouse mouse = Mouse.current;
            // Mouse.current is null when no mouse device is present.
            if (mouse == null || !mouse.rightButton.wasPressedThisFrame || !CanStart())
            {
                return;
            }

            // Without the stamina to pay for it there is no skill.
            if (stamina == null || !stamina.TrySpend(staminaCost))
            {
                return;
            }

            // The cooldown starts at the press, so with the defaults the 6 seconds already include
            // the 0.4 seconds of charge and dash.
            cooldownTimer = cooldown;
            Vector3 direction = GetDashDirection();
            // The body turns to the dash direction at once, before the charge plays.
            transform.rotation = Quaternion.LookRotation(direction, Vector3.up);
            slashRoutine = StartCoroutine(SlashRoutine(direction));
        }

        private bool CanStart()
        {
            // A zero time scale blocks a start, because the dash loop advances by Time.deltaTime
            // and would stand still.
            return IsReady
                   && slashRoutine == null
                   && Time.timeScale > 0f
                   && !OpeningSceneDialogueController.IsOpeningSequenceRunning
                   && (attackController == null || !attackController.IsAttacking);
        }

        /// <summary>
        /// Same choice as PlayerDash: the input direction, else the camera's flattened forward,
        /// else the body's forward.
        /// </summary>
        private Vector3 GetDashDirection()
        {
            Vector3 direction;
            if (movement != null && movement.HasMoveInput)
            {
                direction = movement.CurrentMoveDirection;
            }
            else
            {
                Transform basis = cameraTransform != null ? cameraTransform : transform;
                direction = basis.forward;
            }

            direction = Vector3.ProjectOnPlane(direction, Vector3.up);
            // A vector that flattens to nearly nothing, such as a camera looking straight down,
            // falls back to the body's forward; 0.001 squared is about 0.03 in length.
            return direction.sqrMagnitude > 0.001f ? direction.normalized : transform.forward;
        }

        private IEnumerator SlashRoutine(Vector3 direction)
        {
            bladeVfx = HolyDashSlashVfxController.CreateAttached(swordSocket != null ? swordSocket : transform, bladeVfxLocalOffset);
            bladeVfx.SetChargeMode();
            // WaitForSeconds uses scaled time, so a slowed or paused game lengthens the charge.
            yield return new WaitForSeconds(chargeDuration);

            bladeVfx.SetActionMode();
            HolyDashSlashVfxController.SpawnAfterimage(transform);
            hitIds.Clear();
            hitStopRequested = false;

            Vector3 start = transform.position;
            // A zero-length stretch gives one sphere at the start, so enemies already touching the
            // player are struck before any movement.
            HitAlong(start, start, direction);
            float travelled = 0f;
            float elapsed = 0f;
            while (travelled < dashDistance)
            {
                // The distance follows the elapsed share of the dash, so the total is exact
                // whatever the frame rate.
                elapsed += Time.deltaTime;
                // With 6 units over 0.18 seconds and 0.02-second frames, the first frame targets 6
                // × 0.111 ≈ 0.67 units and the ninth reaches 6, which ends the loop. The loop ends
                // on time even if walls stop the body, since travelled counts the requested
                // distance rather than the distance actually moved.
                float target = dashDistance * Mathf.Clamp01(elapsed / dashDuration);
                Vector3 from = transform.position;
                characterController.Move(direction * (target - travelled));
                travelled = target;
                // The sweep uses the positions before and after Move, so a blocked dash only hits
                // along the ground really covered.
                HitAlong(from, transform.position, direction);
                // One step per frame; at a zero time scale deltaTime is 0 and the dash waits.
                yield return null;
            }

            HolyDashSlashVfxController.SpawnBlinkSlash(start, transform.position, direction);
            HolyDashSlashVfxController.SpawnImpact(transform.position, direction);
            // Clearing slashRoutine last ends the input block only after the effects are spawned.
            bladeVfx.StopAndDestroy(0.12f, false);
            bladeVfx = null;
            slashRoutine = null;
        }

        /// <summary>
        /// Sweeps spheres along the stretch covered this frame, at most one radius apart, and hits
        /// every live enemy and standing altar they touch once per use.
        /// </summary>
        private void HitAlong(Vector3 from, Vector3 to, Vector3 direction)
        {
            // For example, a 2.5-unit stretch with hitRadius 1.1 gives ceil(2.27) = 3 spheres
            // about 0.83 apart. Sampling starts at step 1, so the from point itself is skipped;
            // the previous frame's last sphere already sat there.
            int steps = Mathf.Max(1, Mathf.CeilToInt(Vector3.Distance(from, to) / hitRadius));
            for (int step = 1; step <= steps; step++)
            {
                Vector3 center = Vector3.Lerp(from, to, step / (float)steps) + Vector3.up * hitHeight;
                int count = Physics.OverlapSphereNonAlloc(center, hitRadius, overlapBuffer, hitMask, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < count; i++)
                {
                    Collider hitCollider = overlapBuffer[i];
                    // The player's own colliders are skipped.
                    if (hitCollider == null || hitCollider.transform.IsChildOf(transform))
                    {
                        continue;
                    }

                    // Enemies are checked first, and the continue below means a collider under an
                    // enemy never counts as an altar, even when the enemy is dead or already hit.
                    TargetableEnemy enemy = hitCollider.GetComponentInParent<TargetableEnemy>();
                    if (enemy != null)
                    {
                        // HashSet.Add returns false for an id already struck, so an enemy with
                        // several colliders takes one hit per use.
                        if (enemy.IsAlive && hitIds.Add(enemy.GetInstanceID()))
                        {
                            Bounds bounds = hitCollider.bounds;
                            enemy.ReceiveAttack(slashAttack, transform);
                            // The glow width is the larger horizontal extent of the struck
                            // collider.
                            HolyDashSlashVfxController.SpawnDemonCutGlow(bounds.center, direction, Mathf.Max(bounds.size.x, bounds.size.z));
                            RequestHitStop();
                        }

                        continue;
                    }

                    VillageDemonAltar altar = hitCollider.GetComponentInParent<VillageDemonAltar>();
                    if (altar != null && !altar.IsDestroyed && hitIds.Add(altar.GetInstanceID()))
                    {
                        altar.ReceiveAttack(slashAttack, transform);
                        RequestHitStop();
                    }
                }
            }
        }

        private void RequestHitStop()
        {
            if (hitStopRequested)
            {
                return;
            }

            hitStopRequested = true;
            HitStopController.Request(hitStopDuration);
        }
    }
}
