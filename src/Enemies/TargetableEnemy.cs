/*
 * Awake fills health and looks up the Animator and the DemonAIController, which the hit handling
 * then shares. ReceiveAttack and ReceiveAreaDamage both lower currentHealth through ApplyDamage
 * and spawn blood. At zero they call Die, which reports the kill to KillCreditTracker and then
 * tries the prepared split, the ragdoll and destruction, in that order. A hit the enemy survives
 * either starts a dodge through the AI or interrupts it and plays the attack's hit trigger. The
 * public properties all read currentHealth, so they change the moment a hit lands.
 */
using DorviNix.Audio;
using DorviNix.Combat;
using UnityEngine;

namespace DorviNix.Enemies
{
    /// <summary>
    /// Health of an enemy and its answer to hits: normal hits weaken it down to the finisher
    /// threshold, a finisher kills it, and death splits the prepared body, falls back to the
    /// ragdoll, or removes the body. Works on a bare object with no Animator, ragdoll or splitter.
    /// </summary>
    public sealed class TargetableEnemy : MonoBehaviour
    {
        [Header("Цель")]
        [SerializeField]
        [Tooltip("Имя врага для интерфейса.")]
        private string displayName = "Демон";

        [SerializeField]
        [Min(0f)]
        [Tooltip("Высота точки прицеливания (грудь) над корнем врага.")]
        private float targetHeight = 1.15f;

        [SerializeField]
        [Min(0f)]
        [Tooltip("Скорость разворота врага к атакующему.")]
        private float faceAttackerSpeed = 14f;

        [Header("Здоровье")]
        [SerializeField]
        [Min(1f)]
        [Tooltip("Максимальное здоровье врага.")]
        private float maxHealth = 100f;

        /// <summary>
        /// With the defaults of 100 and 20, a clamped hit of 90 leaves exactly 20, and the enemy
        /// then waits for a finisher; unclamped hits can still take it to zero.
        /// </summary>
        [SerializeField]
        [Min(1f)]
        [Tooltip("Порог здоровья, ниже которого обычные удары не опускают врага: он ждёт добивания.")]
        private float finisherThreshold = 20f;

        [Header("Реакция на удар")]
        [SerializeField]
        [Min(0.05f)]
        [Tooltip("Длительность уклонения демона после обычного удара.")]
        private float dodgeDuration = 0.45f;

        [SerializeField]
        [Min(0f)]
        [Tooltip("Скорость отскока демона назад при уклонении.")]
        private float dodgeBackwardImpulse = 1.6f;

        [SerializeField]
        [Range(0f, 0.25f)]
        [Tooltip("Длительность перехода в анимацию уклонения.")]
        private float dodgeTransitionDuration = 0.06f;

        [Header("Смерть")]
        [SerializeField]
        [Tooltip("Визуальный корень с подготовленными частями тела. Если пусто, используется объект с Animator или сам враг.")]
        private GameObject visualRoot;

        [SerializeField]
        [Min(0f)]
        [Tooltip("Импульс частей тела и ragdoll при смерти.")]
        private float deathImpulse = 2f;

        [SerializeField]
        [Min(0f)]
        [Tooltip("Вертикальная добавка к импульсу смерти.")]
        private float deathUpImpulse = 0.5f;

        [SerializeField]
        [Min(0.1f)]
        [Tooltip("Сколько секунд живут отрубленные части тела.")]
        private float partLifetime = 8f;

        [SerializeField]
        [Range(0f, 1f)]
        [Tooltip("Громкость звука смерти демона.")]
        private float deathVolume = 0.9f;

        [Header("Кровь")]
        [SerializeField]
        [Tooltip("Префаб брызг крови при попадании. Если пусто, создаётся в коде.")]
        private ParticleSystem bloodBurstPrefab;

        [SerializeField]
        [Tooltip("Префаб кровотечения отрубленных частей.")]
        private ParticleSystem bloodBleedingPrefab;

        [SerializeField]
        [Tooltip("Префаб лужи крови под отрубленными частями.")]
        private ParticleSystem bloodPuddlePrefab;

        [SerializeField]
        [Min(0.01f)]
        [Tooltip("Масштаб брызг крови при попадании.")]
        private float bloodScale = 0.55f;

        /// <summary>
        /// Found in Awake; either may be null, and every use checks for that.
        /// </summary>
        private Animator animator;
        private DemonAIController demonAI;
        private float currentHealth;

        /// <summary>
        /// Health of exactly zero counts as dead.
        /// </summary>
        public bool IsAlive => currentHealth > 0f;
        /// <summary>
        /// True from the hit that brings health to the finisher threshold until death.
        /// </summary>
        public bool IsWaitingForExecution => IsAlive && currentHealth <= finisherThreshold;
        /// <summary>
        /// Same rule as IsWaitingForExecution, under the name the attack checks use.
        /// </summary>
        public bool CanBeFinished => IsWaitingForExecution;
        public Vector3 TargetPosition => transform.position + Vector3.up * targetHeight;
        public string DisplayName => string.IsNullOrWhiteSpace(displayName) ? name : displayName;
        /// <summary>
        /// 45 of 100 gives 0.45; maxHealth is at least 1 in the Inspector.
        /// </summary>
        public float NormalizedHealth => Mathf.Clamp01(currentHealth / maxHealth);

        private void Awake()
        {
            currentHealth = maxHealth;
            // GetComponentInChildren also searches this object itself, so an Animator on the root
            // is found too.
            animator = GetComponentInChildren<Animator>();
            demonAI = GetComponent<DemonAIController>();
            if (visualRoot == null)
            {
                visualRoot = animator != null ? animator.gameObject : gameObject;
            }
        }

        public void ReceiveAttack(AttackDefinition attack, Transform attacker)
        {
            // A finisher that needs a weakened target does nothing to a target that is not ready.
            if (attack == null || !IsAlive || (attack.RequiresFinisherReadyTarget && !CanBeFinished))
            {
                return;
            }

            // A finisher drops health to zero whatever its Damage value.
            if (attack.FinisherAttack)
            {
                currentHealth = 0f;
            }
            else
            {
                ApplyDamage(attack.Damage, attack.ClampToFinisherThreshold);
            }

            // Blood comes before the death check, so the killing blow bleeds as well.
            SpawnBlood(attacker);
            if (!IsAlive)
            {
                Die(attack, attacker, attack.FinisherAttack ? "Добивание" : "Удар");
                return;
            }

            // A weakened target no longer dodges away from the coming finisher.
            if (demonAI == null || IsWaitingForExecution ||
                !demonAI.TryStartDodgeReaction(attacker, dodgeDuration, dodgeBackwardImpulse, null, null, dodgeTransitionDuration))
            {
                // Reached when there is no AI, when the enemy waits for execution, or when the AI
                // refuses the dodge; the AI is interrupted and the attack's hit trigger plays
                // instead.
                if (demonAI != null)
                {
                    demonAI.InterruptForHit();
                }

                SetAnimatorTrigger(attack.TargetAnimationTrigger);
            }

            // Runs on every hit the enemy survives, dodged or not; the splitter is added on first
            // use and decides itself whether a hand comes off.
            GetOrAdd<PreparedDemonDismembermentSplitter>().TryDetachPreparedHand(
                visualRoot, transform, attacker, attack.AttackKind, partLifetime, deathImpulse, deathUpImpulse, bloodBleedingPrefab, bloodPuddlePrefab, bloodScale);
        }

        /// <summary>
        /// Start of a paired finisher: the target turns to the attacker and plays its reaction.
        /// </summary>
        public void BeginPairedReaction(AttackDefinition attack, Transform attacker)
        {
            if (attack == null || !IsAlive)
            {
                return;
            }

            // The paired reaction turns the enemy at once rather than smoothing, so the two
            // animations line up.
            FaceAttacker(attacker, true);
            SetAnimatorTrigger(attack.TargetAnimationTrigger);
        }

        public void FaceAttacker(Transform attacker, bool instant)
        {
            if (attacker == null || !IsAlive)
            {
                return;
            }

            // Flattening onto the ground plane keeps the enemy upright when the attacker stands
            // higher or lower.
            var direction = Vector3.ProjectOnPlane(attacker.position - transform.position, Vector3.up);
            // An attacker within about 0.03 units horizontally (the square root of 0.001) gives no
            // usable direction, so the rotation is kept.
            if (direction.sqrMagnitude <= 0.001f)
            {
                return;
            }

            var look = Quaternion.LookRotation(direction.normalized, Vector3.up);
            // The smooth turn closes a fixed share of the angle per second: at speed 14 and 60
            // fps, about 21 % of the remaining angle per frame.
            transform.rotation = instant
                ? look
                : Quaternion.Slerp(transform.rotation, look, 1f - Mathf.Exp(-faceAttackerSpeed * Time.deltaTime));
        }

        /// <summary>
        /// Damage from another enemy's strike, with no attack definition.
        /// </summary>
        public void ReceiveAreaDamage(float amount, Transform source, bool clampToFinisherThreshold)
        {
            // Hits on a dead enemy and amounts of zero or less are ignored.
            if (!IsAlive || amount <= 0f)
            {
                return;
            }

            ApplyDamage(amount, clampToFinisherThreshold);
            SpawnBlood(source);
            if (!IsAlive)
            {
                // With no attack definition, Die skips the split and goes straight to the ragdoll
                // or destruction.
                Die(null, source, "Урон по области");
                return;
            }

            // Area damage never starts a dodge or plays a hit trigger; it only interrupts the AI.
            if (demonAI != null)
            {
                demonAI.InterruptForHit();
            }
        }

        private void ApplyDamage(float amount, bool clampToFinisherThreshold)
        {
            // A clamped hit never goes below the threshold, nor below health already under it.
            var floor = clampToFinisherThreshold ? Mathf.Min(currentHealth, finisherThreshold) : 0f;
            // A negative amount counts as zero. With health at 15, a threshold of 20 and a clamped
            // hit of 10, the floor is 15, so health stays at 15.
            currentHealth = Mathf.Max(floor, currentHealth - Mathf.Max(0f, amount));
        }

        private void Die(AttackDefinition attack, Transform attacker, string reason)
        {
            // Set here as well, so Die leaves the enemy dead whichever path called it.
            currentHealth = 0f;
            // Reported before anything is destroyed, so handlers still see the whole victim.
            KillCreditTracker.RegisterKill(gameObject, attacker, reason);
            DorviNixAudioCatalog.PlayAtPoint(DorviNixAudioCue.DemonDeath, TargetPosition, deathVolume);

            // The split needs an attack marked DismemberOnHit and a splitter that succeeds. The
            // size argument takes its height from targetHeight: 1.15 × 1.6 = 1.84 with the
            // defaults.
            if (attack != null && attack.DismemberOnHit && GetOrAdd<PreparedDemonDismembermentSplitter>().TrySpawnPreparedSplit(
                    visualRoot, transform, GetSplitMode(attack.AttackKind), TargetPosition, new Vector3(0.75f, targetHeight * 1.6f, 0.6f),
                    Vector3.zero, attacker, partLifetime, deathImpulse, deathUpImpulse, bloodBleedingPrefab, bloodPuddlePrefab, bloodScale))
            {
                // The copies now stand in for the body, so the intact one is hidden, its eye glow
                // goes out and it stops blocking.
                foreach (var bodyRenderer in visualRoot.GetComponentsInChildren<Renderer>())
                {
                    bodyRenderer.enabled = false;
                }

                foreach (var eyeLight in GetComponentsInChildren<Light>())
                {
                    // Each eye effect holds its particles and its light on one object.
                    eyeLight.gameObject.SetActive(false);
                }

                foreach (var bodyCollider in GetComponentsInChildren<Collider>())
                {
                    bodyCollider.enabled = false;
                }

                // After a split the root object stays in the scene, hidden and without collision,
                // rather than being destroyed.
                return;
            }

            // With no split, the ragdoll is tried next; only if EnableRagdoll returns false is the
            // whole object destroyed.
            if (GetOrAdd<DemonRagdollController>().EnableRagdoll(attacker, deathImpulse, deathUpImpulse))
            {
                return;
            }

            Destroy(gameObject);
        }

        private static PreparedDemonSplitMode GetSplitMode(PlayerAttackKind attackKind)
        {
            // Both horizontal swings use the lower/upper cut; every other kind, including any
            // added later, falls back to the left/right cut.
            return attackKind switch
            {
                PlayerAttackKind.DiagonalRightLeft => PreparedDemonSplitMode.DiagonalRightLeft,
                PlayerAttackKind.HorizontalLeftToRight => PreparedDemonSplitMode.HorizontalLowerUpper,
                PlayerAttackKind.HorizontalRightToLeft => PreparedDemonSplitMode.HorizontalLowerUpper,
                _ => PreparedDemonSplitMode.VerticalLeftRight
            };
        }

        private void SpawnBlood(Transform source)
        {
            // Blood sprays toward the source along the ground plane, or along the enemy's forward
            // when there is no source.
            var normal = source != null ? Vector3.ProjectOnPlane(source.position - transform.position, Vector3.up) : transform.forward;
            BloodFxSpawner.SpawnBloodBurst(bloodBurstPrefab, TargetPosition, normal, bloodScale);
        }

        private void SetAnimatorTrigger(string triggerName)
        {
            if (animator == null || string.IsNullOrWhiteSpace(triggerName))
            {
                return;
            }

            // The trigger is set only if the controller has a parameter of that name, so a name
            // the controller lacks is skipped silently.
            foreach (var parameter in animator.parameters)
            {
                if (parameter.name == triggerName)
                {
                    animator.ResetTrigger(triggerName);
                    animator.SetTrigger(triggerName);
                    return;
                }
            }
        }

        private T GetOrAdd<T>() where T : Component
        {
            var component = GetComponent<T>();
            // Reuses a component already on this object, otherwise adds one, so repeated hits
            // share one splitter or ragdoll controller.
            return component != null ? component : gameObject.AddComponent<T>();
        }
    }
}
