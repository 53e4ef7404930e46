using System;
using System.Collections.Generic;
using DorviNix.Enemies;
using DorviNix.Player;
using UnityEngine;

namespace DorviNix.Combat
{
    /// <summary>
    /// Credits each kill to its source and raises KillRegistered once per victim. The quest
    /// controllers create it on an object named "KillCreditTracker" and listen to the event.
    /// </summary>
    public sealed class KillCreditTracker : MonoBehaviour
    {
        /// <summary>
        /// Instance IDs of victims already reported; cleared with the other statics on subsystem
        /// registration.
        /// </summary>
        private static readonly HashSet<int> CreditedVictims = new HashSet<int>();

        public static KillCreditTracker Instance { get; private set; }

        /// <summary>
        /// Raised with the owner of the kill, the victim's root object and the reason.
        /// </summary>
        public static event Action<KillCreditOwner, GameObject, string> KillRegistered;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStaticState()
        {
            Instance = null;
            KillRegistered = null;
            CreditedVictims.Clear();
        }

        private void Awake()
        {
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        /// <summary>
        /// Reports a kill; a victim already reported is ignored and returns false.
        /// </summary>
        public static bool RegisterKill(GameObject victim, Transform attacker, string reason)
        {
            if (victim == null || !CreditedVictims.Add(victim.GetInstanceID()))
            {
                return false;
            }

            KillRegistered?.Invoke(ResolveOwner(attacker), victim, reason);
            return true;
        }

        /// <summary>
        /// Галахад for the player, Враг for another enemy, Окружение for no attacker or anything
        /// else.
        /// </summary>
        public static KillCreditOwner ResolveOwner(Transform attacker)
        {
            if (attacker == null)
            {
                return KillCreditOwner.Окружение;
            }

            if (attacker.GetComponentInParent<PlayerHealth>() != null ||
                attacker.GetComponentInParent<PlayerAttackController>() != null ||
                attacker.CompareTag("Player"))
            {
                return KillCreditOwner.Галахад;
            }

            return attacker.GetComponentInParent<TargetableEnemy>() != null
                ? KillCreditOwner.Враг
                : KillCreditOwner.Окружение;
        }
    }
}
