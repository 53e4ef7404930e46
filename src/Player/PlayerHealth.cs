/*
 * Holds the player's health between zero and the configured maximum. Damage is ignored while
 * invulnerable, and any call can read the current, maximum, normalized and dead state.
 */
using UnityEngine;

namespace DorviNix.Player
{
    public sealed class PlayerHealth : MonoBehaviour
    {
        [Header("Здоровье")]
        [SerializeField] [Min(1f)] [Tooltip("Максимальное здоровье Галахада.")]
        private float maxHealth = 100f;

        [SerializeField] [Tooltip("Временно бессмертен для первых тестов боёвки.")]
        private bool invulnerableInPrototype = false;

        private float currentHealth;

        public float Current => currentHealth;
        public float Max => maxHealth;
        public float Normalized => maxHealth <= 0f ? 0f : currentHealth / maxHealth;
        public bool IsDead => currentHealth <= 0f;

        private void Awake()
        {
            currentHealth = maxHealth;
        }

        public void Damage(float amount)
        {
            // Non-positive amounts, the prototype invulnerability flag and an already dead player
            // all make damage a no-op, so death is logged once.
            if (invulnerableInPrototype || amount <= 0f || IsDead)
            {
                return;
            }

            currentHealth = Mathf.Max(0f, currentHealth - amount);

            if (IsDead)
            {
                Debug.Log("Галахад погиб. Позже подключим экран поражения/рестарт.");
            }
        }

        public void Heal(float amount)
        {
            // Negative amounts are treated as zero. Healing is not blocked at zero health, so a
            // heal takes the player out of the dead state.
            currentHealth = Mathf.Min(maxHealth, currentHealth + Mathf.Max(0f, amount));
        }

        public void HealFull()
        {
            currentHealth = maxHealth;
        }
    }
}
