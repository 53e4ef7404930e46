/*
 * Tracks a stamina pool that refills at a fixed rate after a short pause following any spend.
 * TrySpend is all-or-nothing; Spend and SpendContinuous take whatever is available down to zero.
 */
using UnityEngine;

namespace DorviNix.Player
{
    public sealed class PlayerStamina : MonoBehaviour
    {
        [Header("Выносливость")]
        [SerializeField] [Min(1f)] [Tooltip("Максимальный запас выносливости Галахада.")]
        private float maxStamina = 100f;
        [SerializeField] [Min(0f)] [Tooltip("Сколько выносливости восстанавливается в секунду.")]
        private float regenerationPerSecond = 24f;
        [SerializeField] [Min(0f)] [Tooltip("Пауза перед восстановлением после траты выносливости.")]
        private float regenerationDelay = 0.35f;

        private float currentStamina;
        private float regenerationTimer;

        public float Current => currentStamina;
        public float Max => maxStamina;
        public float Normalized => maxStamina <= 0f ? 0f : currentStamina / maxStamina;
        public bool IsEmpty => currentStamina <= 0.01f;

        private void Awake()
        {
            currentStamina = maxStamina;
        }

        private void Update()
        {
            // Any spend resets this pause, so calling SpendContinuous every frame blocks
            // regeneration entirely. Example: a 22 spend from 100 leaves 78, then after 0.35 s it
            // refills at 24 per second, full about 0.92 s later.
            if (regenerationTimer > 0f)
            {
                regenerationTimer -= Time.deltaTime;
                return;
            }

            if (currentStamina < maxStamina)
            {
                currentStamina = Mathf.Min(maxStamina, currentStamina + regenerationPerSecond * Time.deltaTime);
            }
        }

        public bool TrySpend(float amount)
        {
            // Zero or negative cost succeeds without spending anything and without restarting the
            // regeneration delay.
            if (amount <= 0f)
            {
                return true;
            }

            if (currentStamina < amount)
            {
                return false;
            }

            Spend(amount);
            return true;
        }

        public void Spend(float amount)
        {
            currentStamina = Mathf.Max(0f, currentStamina - Mathf.Max(0f, amount));
            // The delay restarts even for a zero amount, since amounts are clamped to zero rather
            // than rejected.
            regenerationTimer = regenerationDelay;
        }

        public void SpendContinuous(float amountPerSecond)
        {
            Spend(amountPerSecond * Time.deltaTime);
        }

        public void Restore(float amount)
        {
            currentStamina = Mathf.Min(maxStamina, currentStamina + Mathf.Max(0f, amount));
        }

        public void RestoreFull()
        {
            currentStamina = maxStamina;
            regenerationTimer = 0f;
        }
    }
}
