/*
 * Drives a boss that chases the player over the ground and strikes with a telegraphed area attack.
 * Each frame, Update resolves references first. It then idles under gravity if the fight is over,
 * waits if an attack is running, or otherwise counts down the cooldown, walks toward the target
 * until inside keep distance, and starts an attack once close enough and ready. The attack
 * coroutine fixes its impact point at the start and shows a warning marker there for the warning
 * time. It then damages the player only if they are still inside the radius of that point.
 * attackRoutine serves as both the coroutine handle and the flag that holds Update back, so the
 * coroutine clears it on each exit.
 */
using System.Collections;
using DorviNix.Enemies;
using DorviNix.Player;
using DorviNix.Audio;
using UnityEngine;

namespace DorviNix.Boss
{
    /// <summary>
    /// ResolveReferences fetches these components if they are unassigned, and Update does nothing
    /// while the controller is missing or disabled.
    /// </summary>
    [RequireComponent(typeof(CharacterController))]
    [RequireComponent(typeof(TargetableEnemy))]
    public sealed class AbbadonBossController : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private Transform target;
        [SerializeField] private Animator animator;
        [SerializeField] private CharacterController characterController;
        [SerializeField] private TargetableEnemy targetableEnemy;
        [SerializeField] private AudioSource audioSource;

        [Header("Movement")]
        [SerializeField, Min(0f)] private float runSpeed = 2.75f;
        [SerializeField, Min(0f)] private float rotationSpeed = 6.5f;
        /// <summary>
        /// Attacks can start from up to this flat distance, and walking stops at keepDistance, so
        /// with the defaults the boss halts 4.2 units away and is already in range.
        /// </summary>
        [SerializeField, Min(0f)] private float attackStartDistance = 6.2f;
        [SerializeField, Min(0f)] private float keepDistance = 4.2f;
        [SerializeField] private float gravity = -24f;
        /// <summary>
        /// A small downward speed kept while grounded, so the controller keeps reporting ground
        /// contact.
        /// </summary>
        [SerializeField] private float groundedStickVelocity = -2f;

        [Header("Area Attack")]
        [SerializeField, Min(0.25f)] private float areaRadius = 3.2f;
        [SerializeField, Min(0f)] private float areaDamage = 72f;
        [SerializeField, Min(0.2f)] private float warningDuration = 1.75f;
        [SerializeField, Min(0.1f)] private float attackCooldown = 4.35f;
        /// <summary>
        /// Loaded into the cooldown in Awake, so the first strike waits at least this long.
        /// </summary>
        [SerializeField, Min(0f)] private float firstAttackDelay = 1.2f;

        [Header("Animator States")]
        [SerializeField] private string idleStateName = "Abbadon_Idle";
        [SerializeField] private string runStateName = "Abbadon_Run";
        [SerializeField] private string attackStateName = "Abbadon_Attack";
        [SerializeField, Range(0f, 0.2f)] private float crossFadeDuration = 0.08f;

        /// <summary>
        /// Found by scene search; it also supplies the target transform when none is assigned.
        /// </summary>
        private PlayerHealth targetHealth;
        private Coroutine attackRoutine;
        /// <summary>
        /// The last state crossfaded to; requests for the same state are skipped so the animation
        /// does not restart every frame.
        /// </summary>
        private string activeStateName;
        /// <summary>
        /// Seconds until the next attack may start; it counts down only while chasing, not during
        /// an attack or outside the fight.
        /// </summary>
        private float cooldownTimer;
        /// <summary>
        /// Kept between frames by ApplyGravity so falling speed builds up.
        /// </summary>
        private float verticalVelocity;

        /// <summary>
        /// No living target, or a boss that is dead or can be finished: no chase and no strike.
        /// </summary>
        private bool IsOutOfFight => targetHealth == null || targetHealth.IsDead || targetableEnemy == null || !targetableEnemy.IsAlive || targetableEnemy.CanBeFinished;

        private void Awake()
        {
            ResolveReferences();
            cooldownTimer = firstAttackDelay;
        }

        private void Update()
        {
            // Called every frame, so a player spawned later is still found; each missing reference
            // is searched for again until it is found.
            ResolveReferences();
            if (characterController == null || !characterController.enabled)
            {
                return;
            }

            if (IsOutOfFight)
            {
                ApplyGravity(Vector3.zero);
                CrossFadeIfPossible(idleStateName);
                return;
            }

            if (attackRoutine != null)
            {
                return;
            }

            // Example: after a strike the timer is 4.35; at 60 frames per second it reaches 0
            // after about 261 chasing frames.
            cooldownTimer = Mathf.Max(0f, cooldownTimer - Time.deltaTime);
            // Height difference is removed, so distance compares only spacing on the ground plane.
            Vector3 toTarget = Vector3.ProjectOnPlane(target.position - transform.position, Vector3.up);
            float distance = toTarget.magnitude;
            if (distance <= attackStartDistance && cooldownTimer <= 0f)
            {
                attackRoutine = StartCoroutine(AreaAttackRoutine());
                return;
            }

            // Inside keepDistance the boss stops walking but still turns to face the target.
            Vector3 direction = distance > keepDistance ? toTarget.normalized : Vector3.zero;
            FaceDirection(toTarget);
            ApplyGravity(direction * runSpeed);
            // The test uses squared length: a normalized direction gives 1 and a stop gives 0.
            CrossFadeIfPossible(direction.sqrMagnitude > 0.001f ? runStateName : idleStateName);
        }

        private IEnumerator AreaAttackRoutine()
        {
            // The centre is captured once, so a player who leaves it during the warning escapes
            // the hit.
            Vector3 impactCenter = target != null ? target.position : transform.position;
            FaceDirection(Vector3.ProjectOnPlane(impactCenter - transform.position, Vector3.up));
            ApplyGravity(Vector3.zero);
            CrossFadeIfPossible(attackStateName);
            PlayCue(DorviNixAudioCue.HeartBeat, 0.58f);

            var telegraph = AbbadonAoeTelegraph.Create(impactCenter, areaRadius);
            float elapsed = 0f;
            while (elapsed < warningDuration)
            {
                // If the boss dies or can be finished, or the player dies, mid-warning the marker
                // is removed and no damage is dealt; the cooldown is left unchanged. Update then
                // idles the boss alone.
                if (IsOutOfFight)
                {
                    if (telegraph != null)
                    {
                        Destroy(telegraph.gameObject);
                    }

                    attackRoutine = null;
                    yield break;
                }

                elapsed += Time.deltaTime;
                // Progress runs from 0 toward 1; for example, 0.875 s into a 1.75 s warning passes
                // 0.5, and the last frame can slightly exceed 1.
                telegraph?.SetProgress(elapsed / warningDuration);
                FaceDirection(Vector3.ProjectOnPlane(impactCenter - transform.position, Vector3.up));
                ApplyGravity(Vector3.zero);
                yield return null;
            }

            telegraph?.FinishAndDestroy(0.2f);
            DorviNixAudioCatalog.PlayAtPoint(DorviNixAudioCue.Dismemberment, impactCenter, 0.8f, 0.86f);
            ApplyAreaDamage(impactCenter);
            // The cooldown restarts only after a strike that completed.
            cooldownTimer = attackCooldown;
            // Clearing the handle lets Update resume chasing on the next frame.
            attackRoutine = null;
        }

        private void ApplyAreaDamage(Vector3 center)
        {
            if (targetHealth == null || targetHealth.IsDead)
            {
                return;
            }

            // Distance is measured flat from the impact point: with a radius of 3.2, a player 3
            // units away sideways and 5 units higher is still hit.
            Vector3 offset = Vector3.ProjectOnPlane(targetHealth.transform.position - center, Vector3.up);
            if (offset.magnitude <= areaRadius)
            {
                targetHealth.Damage(areaDamage);
            }
        }

        private void ResolveReferences()
        {
            if (animator == null)
            {
                animator = GetComponentInChildren<Animator>();
            }

            if (characterController == null)
            {
                characterController = GetComponent<CharacterController>();
            }

            if (targetableEnemy == null)
            {
                targetableEnemy = GetComponent<TargetableEnemy>();
            }

            if (audioSource == null)
            {
                audioSource = GetComponent<AudioSource>();
            }

            if (targetHealth == null)
            {
                targetHealth = Object.FindFirstObjectByType<PlayerHealth>();
            }

            if (target == null && targetHealth != null)
            {
                target = targetHealth.transform;
            }
        }

        private void ApplyGravity(Vector3 horizontalVelocity)
        {
            if (characterController == null || !characterController.enabled)
            {
                return;
            }

            // Only a negative speed is replaced while grounded, so an upward speed is not cut off
            // on the frame it is set.
            if (characterController.isGrounded && verticalVelocity < 0f)
            {
                verticalVelocity = groundedStickVelocity;
            }
            else
            {
                verticalVelocity += gravity * Time.deltaTime;
            }

            // Both parts are velocities, so one multiplication by frame time turns them into this
            // frame's movement.
            characterController.Move((horizontalVelocity + Vector3.up * verticalVelocity) * Time.deltaTime);
        }

        private void FaceDirection(Vector3 direction)
        {
            direction = Vector3.ProjectOnPlane(direction, Vector3.up);
            if (direction.sqrMagnitude <= 0.001f)
            {
                return;
            }

            Quaternion targetRotation = Quaternion.LookRotation(direction.normalized, Vector3.up);
            // The step factor is rotationSpeed times frame time: at 6.5 and 60 fps about 11% of
            // the remaining angle is covered each frame, and a factor of 1 or more snaps straight
            // to the target.
            transform.rotation = Quaternion.Slerp(transform.rotation, targetRotation, rotationSpeed * Time.deltaTime);
        }

        private void CrossFadeIfPossible(string stateName)
        {
            if (animator == null || string.IsNullOrWhiteSpace(stateName))
            {
                return;
            }

            if (activeStateName == stateName)
            {
                return;
            }

            // Tries the full base-layer path first, then the bare name. If neither state exists,
            // nothing plays and activeStateName keeps its old value, so the lookup runs again on
            // later calls.
            int fullHash = Animator.StringToHash("Base Layer." + stateName);
            if (animator.HasState(0, fullHash))
            {
                animator.CrossFadeInFixedTime(fullHash, crossFadeDuration);
                activeStateName = stateName;
                return;
            }

            int shortHash = Animator.StringToHash(stateName);
            if (animator.HasState(0, shortHash))
            {
                animator.CrossFadeInFixedTime(shortHash, crossFadeDuration);
                activeStateName = stateName;
            }
        }

        private void PlayCue(DorviNixAudioCue cue, float volume)
        {
            AudioClip clip = DorviNixAudioCatalog.Clip(cue);
            if (clip == null)
            {
                return;
            }

            if (audioSource == null)
            {
                // Without its own source, the cue falls back to a positional one-off object at the
                // boss, which looks the clip up a second time.
                DorviNixAudioCatalog.PlayAtPoint(cue, transform.position, volume, 0.78f);
                return;
            }

            // Each cue gets a random pitch within 4% of normal, and the source keeps that pitch
            // until it is set again.
            audioSource.pitch = Random.Range(0.96f, 1.04f);
            audioSource.PlayOneShot(clip, Mathf.Clamp01(volume));
        }

        private void OnDrawGizmosSelected()
        {
            Gizmos.color = new Color(1f, 0f, 0f, 0.25f);
            // Both rings are drawn around the boss, not around a later impact point.
            Gizmos.DrawWireSphere(transform.position, areaRadius);
            Gizmos.color = new Color(1f, 0.46f, 0f, 0.28f);
            Gizmos.DrawWireSphere(transform.position, attackStartDistance);
        }
    }
}
