/*
 * Limits how many attackers act at once across the whole game through state shared by every
 * caller. TryReserve grants a slot keyed by instance ID, subject to a cap and a random global
 * pause between new grants. A granted slot stays taken until Release is called for the same
 * object.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DorviNix.Enemies
{
    /// <summary>
    /// Глобальный счетчик атакующих врагов: несколько могут нападать одновременно,
    /// но лимит защищает игрока от «бесконечного залпа» на больших волнах.
    /// </summary>
    internal static class EnemyAttackCoordinator
    {
        private static readonly HashSet<int> ActiveAttackers = new HashSet<int>();
        private static float nextGlobalAttackTime;

        public static bool TryReserve(UnityEngine.Object attacker, int maxSimultaneousAttackers, float minGlobalPause, float maxGlobalPause)
        {
            if (attacker == null)
            {
                return false;
            }

            int attackerId = attacker.GetInstanceID();
            // A current holder always succeeds again, with no cap or pause check.
            if (ActiveAttackers.Contains(attackerId))
            {
                return true;
            }

            // The cap is at least 1, so a value of 0 or less still allows one attacker.
            int maxAttackers = Mathf.Max(1, maxSimultaneousAttackers);
            if (ActiveAttackers.Count >= maxAttackers || Time.time < nextGlobalAttackTime)
            {
                return false;
            }

            ActiveAttackers.Add(attackerId);
            // If the maximum is below the minimum, the range collapses; for example, min 0.5 and
            // max 0.2 give a fixed 0.5-second pause.
            nextGlobalAttackTime = Time.time + Random.Range(Mathf.Max(0f, minGlobalPause), Mathf.Max(minGlobalPause, maxGlobalPause));
            return true;
        }

        public static void Release(UnityEngine.Object attacker)
        {
            if (attacker == null)
            {
                return;
            }

            ActiveAttackers.Remove(attacker.GetInstanceID());
        }
    }
}
