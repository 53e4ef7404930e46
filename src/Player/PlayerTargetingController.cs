/*
 * Picks and keeps an enemy target around the player. Enabled targeting rescans the scene at a
 * fixed interval, keeping living enemies within a radius. It then keeps the current target or
 * chooses a near one, preferring enemies in front and not waiting for execution. Tab cycles
 * through the list, and a red sphere marker follows the chosen target. With targeting disabled,
 * which is the default, every Update clears the target and hides the marker, and CurrentTarget and
 * HasTarget report nothing.
 */
using System.Collections.Generic;
using DorviNix.Enemies;
using UnityEngine;
using UnityEngine.InputSystem;

namespace DorviNix.Player
{
    /// <summary>
    /// Автозахват ближайшей пригодной цели вокруг игрока.
    /// Tab оставлен как debug/input-proof переключатель на случай ручной проверки.
    /// </summary>
    public sealed class PlayerTargetingController : MonoBehaviour
    {
        [Header("Режим")]
        [SerializeField] [Tooltip("Включить старый автозахват целей. Для non-target боя выключено.")]
        private bool targetingEnabled;

        [Header("Поиск цели")]
        [SerializeField] [Min(0.5f)] [Tooltip("Радиус, в котором начинается бой и выбирается ближайшая цель.")]
        private float battleDetectionRadius = 12f;
        [SerializeField] [Min(0.05f)] [Tooltip("Как часто обновлять список живых врагов.")]
        private float refreshInterval = 0.2f;
        [SerializeField] [Range(1f, 180f)] [Tooltip("Предпочтительный угол перед игроком для выбора ближайшей цели.")]
        private float preferredFrontAngle = 135f;
        [SerializeField] [Min(0.5f)] [Tooltip("Если текущая цель дальше этой дистанции, автозахват переключается на ближайшую подходящую цель.")]
        private float currentTargetRetargetDistance = 7.5f;
        [SerializeField] [Tooltip("Если текущая цель оглушена, искать ближайшую живую и не оглушённую цель.")]
        private bool retargetFromStunnedTarget = true;

        [Header("Маркер")]
        [SerializeField] [Tooltip("Показывать прототипный маркер над текущей целью.")]
        private bool showPrototypeMarker = true;
        [SerializeField] [Min(0f)] [Tooltip("Высота маркера над точкой цели.")]
        private float markerHeight = 0.35f;

        /// <summary>
        /// Rebuilt on each refresh. Between refreshes entries may have died or moved, so every use
        /// checks them again with IsValidTarget.
        /// </summary>
        private readonly List<TargetableEnemy> targets = new List<TargetableEnemy>();
        private TargetableEnemy currentTarget;
        private GameObject marker;
        private float nextRefreshTime;

        /// <summary>
        /// Unlike HasTarget, this does not check IsAlive, so it can return a target that died since
        /// the last refresh.
        /// </summary>
        public TargetableEnemy CurrentTarget => targetingEnabled ? currentTarget : null;
        public bool HasTarget => targetingEnabled && currentTarget != null && currentTarget.IsAlive;

        private void OnDestroy()
        {
            // The marker and its runtime material belong to this controller and go with it.
            if (marker != null)
            {
                Destroy(marker.GetComponent<Renderer>().sharedMaterial);
                Destroy(marker);
            }
        }

        private void Update()
        {
            if (!targetingEnabled)
            {
                ClearRuntimeTarget();
                UpdateMarker();
                return;
            }

            // Throttled scan: with 0.2 s at most five scene searches per second; Tab and
            // ForceRefresh rescan on demand.
            if (Time.time >= nextRefreshTime)
            {
                nextRefreshTime = Time.time + refreshInterval;
                RefreshTargets();
                ValidateOrChooseNearest();
            }

            Keyboard keyboard = Keyboard.current;
            if (keyboard != null && keyboard.tabKey.wasPressedThisFrame)
            {
                CycleTarget();
            }

            UpdateMarker();
        }

        public void ForceRefresh()
        {
            if (!targetingEnabled)
            {
                ClearRuntimeTarget();
                return;
            }

            RefreshTargets();
            ValidateOrChooseNearest();
        }

        /// <summary>
        /// Replacement comes from the cached list without a rescan, so it reflects the state at the
        /// last refresh.
        /// </summary>
        public void ClearTarget(TargetableEnemy target)
        {
            if (!targetingEnabled)
            {
                ClearRuntimeTarget();
                UpdateMarker();
                return;
            }

            if (currentTarget == target)
            {
                currentTarget = null;
                ValidateOrChooseNearest();
            }
        }

        private void RefreshTargets()
        {
            targets.Clear();

            // Unsorted search; when scores tie later, the first entry in this unspecified order
            // wins.
            TargetableEnemy[] found = FindObjectsByType<TargetableEnemy>(FindObjectsSortMode.None);
            for (int i = 0; i < found.Length; i++)
            {
                if (IsValidTarget(found[i]))
                {
                    targets.Add(found[i]);
                }
            }
        }

        private void ValidateOrChooseNearest()
        {
            // An invalid target is replaced by the best enemy not waiting for execution, falling
            // back to one that is, so a stunned enemy is chosen only if it is the only one left.
            if (!IsValidTarget(currentTarget))
            {
                currentTarget = FindNearestTarget(false);
                if (currentTarget == null)
                {
                    currentTarget = FindNearestTarget(true);
                }
                return;
            }

            // A target waiting for execution is dropped only if another non-waiting target exists;
            // otherwise it is kept.
            if (retargetFromStunnedTarget && currentTarget.IsWaitingForExecution)
            {
                TargetableEnemy nextTarget = FindNearestTarget(false, currentTarget);
                if (nextTarget != null)
                {
                    currentTarget = nextTarget;
                    return;
                }
            }

            // Within 7.5 the target is kept even if another enemy is closer; beyond it, the best
            // non-waiting enemy takes over.
            if (Vector3.Distance(transform.position, currentTarget.TargetPosition) <= currentTargetRetargetDistance)
            {
                return;
            }

            TargetableEnemy nearest = FindNearestTarget(false);
            if (nearest != null && nearest != currentTarget)
            {
                currentTarget = nearest;
            }
        }

        private TargetableEnemy FindNearestTarget(bool allowWaitingForExecution, TargetableEnemy excludedTarget = null)
        {
            TargetableEnemy best = null;
            float bestScore = float.PositiveInfinity;

            for (int i = 0; i < targets.Count; i++)
            {
                TargetableEnemy target = targets[i];
                if (target == excludedTarget || !IsValidTarget(target, allowWaitingForExecution))
                {
                    continue;
                }

                // Distance for scoring is horizontal, while IsValidTarget's radius check uses full
                // 3D distance.
                Vector3 toTarget = Vector3.ProjectOnPlane(
                    target.TargetPosition - transform.position,
                    Vector3.up);
                float distance = toTarget.magnitude;
                float angle = toTarget.sqrMagnitude > 0.001f
                    ? Vector3.Angle(transform.forward, toTarget.normalized)
                    : 0f;
                // Enemies outside half the cone (67.5° with the default 135) get a 4-unit penalty:
                // one 5 m behind scores 9 and loses to one 6 m ahead, which scores 6.
                float angleWeight = angle <= preferredFrontAngle * 0.5f ? 0f : 4f;
                float score = distance + angleWeight;

                if (score < bestScore)
                {
                    bestScore = score;
                    best = target;
                }
            }

            return best;
        }

        private void CycleTarget()
        {
            RefreshTargets();

            if (targets.Count == 0)
            {
                currentTarget = null;
                return;
            }

            // A current target missing from the new list gives -1, so cycling starts at index 0.
            int currentIndex = currentTarget != null ? targets.IndexOf(currentTarget) : -1;
            for (int step = 1; step <= targets.Count; step++)
            {
                // Adding the count keeps the sum non-negative before the modulo. Example: 3
                // targets, current index 2, steps 1..3 visit 0, 1, 2. The last step is the current
                // target itself, so a lone target stays selected.
                int index = (currentIndex + step + targets.Count) % targets.Count;
                TargetableEnemy candidate = targets[index];
                if (IsValidTarget(candidate, false))
                {
                    currentTarget = candidate;
                    return;
                }
            }

            // Second pass accepts targets waiting for execution, used only when every candidate is
            // waiting.
            for (int step = 1; step <= targets.Count; step++)
            {
                int index = (currentIndex + step + targets.Count) % targets.Count;
                TargetableEnemy candidate = targets[index];
                if (IsValidTarget(candidate))
                {
                    currentTarget = candidate;
                    return;
                }
            }

            currentTarget = null;
        }

        private bool IsValidTarget(TargetableEnemy target, bool allowWaitingForExecution = true)
        {
            if (target == null || !target.IsAlive)
            {
                return false;
            }

            if (!allowWaitingForExecution && target.IsWaitingForExecution)
            {
                return false;
            }

            // Three-dimensional distance, so an enemy far above or below the player falls outside
            // the radius.
            float distance = Vector3.Distance(transform.position, target.TargetPosition);
            return distance <= battleDetectionRadius;
        }

        private void UpdateMarker()
        {
            if (!showPrototypeMarker || !HasTarget)
            {
                if (marker != null)
                {
                    marker.SetActive(false);
                }

                return;
            }

            if (marker == null)
            {
                // Created on first use and afterwards only shown or hidden, so one marker object
                // is reused for every target.
                marker = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                marker.name = "Маркер_Цели_Прототип";
                marker.transform.localScale = Vector3.one * 0.16f;

                Collider markerCollider = marker.GetComponent<Collider>();
                if (markerCollider != null)
                {
                    // The collider is removed so the marker cannot block movement or physics
                    // queries.
                    Destroy(markerCollider);
                }

                Renderer markerRenderer = marker.GetComponent<Renderer>();
                if (markerRenderer != null)
                {
                    // Tries the Universal Render Pipeline shader first and falls back to the
                    // built-in Standard shader.
                    Shader shader = Shader.Find("Universal Render Pipeline/Lit");
                    if (shader == null)
                    {
                        shader = Shader.Find("Standard");
                    }

                    markerRenderer.sharedMaterial = new Material(shader)
                    {
                        name = "M_TargetMarker_Runtime",
                        color = new Color(0.85f, 0.05f, 0.02f, 1f)
                    };
                }
            }

            marker.SetActive(true);
            marker.transform.position = currentTarget.TargetPosition + Vector3.up * markerHeight;
        }

        /// <summary>
        /// The list is cleared too, so no stale enemies remain when targeting is turned back on
        /// before the next refresh.
        /// </summary>
        private void ClearRuntimeTarget()
        {
            targets.Clear();
            currentTarget = null;
        }
    }
}
