/*
 * Update watches the Q key each frame. When the elixir is ready and PlayerHealth was found, it
 * heals Galahad and sets readyTime to now plus the cooldown, and every public property is derived
 * from readyTime. readyTime starts at 0, so the elixir is ready as soon as play begins.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace DorviNix.Player
{
    /// <summary>
    /// The elixir on Q: heals Galahad through PlayerHealth, then cools down; the HUD draws its
    /// slot from CooldownNormalized, IsReady and CooldownRemaining.
    /// </summary>
    public sealed class ElixirOfLightController : MonoBehaviour
    {
        [Header("Эликсир")]
        [SerializeField] [Min(0f)] [Tooltip("Сколько здоровья восстанавливает эликсир.")]
        private float healAmount = 45f;
        [SerializeField] [Min(0.1f)] [Tooltip("Перезарядка эликсира в секундах.")]
        private float cooldown = 12f;

        [Header("Ссылки")]
        [SerializeField] [Tooltip("Здоровье Галахада. Если пусто, берётся с этого объекта.")]
        private PlayerHealth playerHealth;

        private float readyTime;

        /// <summary>
        /// Used at 10 s with the 12 s cooldown, readyTime becomes 22; at 16 s this is 6, and
        /// CooldownNormalized is 0.5.
        /// </summary>
        public float CooldownRemaining => Mathf.Max(0f, readyTime - Time.time);
        /// <summary>
        /// 1 right after use, 0 when ready.
        /// </summary>
        public float CooldownNormalized => Mathf.Clamp01(CooldownRemaining / cooldown);
        public bool IsReady => CooldownRemaining <= 0f;

        private void Awake()
        {
            if (playerHealth == null)
            {
                playerHealth = GetComponent<PlayerHealth>();
            }
        }

        private void Update()
        {
            var keyboard = Keyboard.current;
            if (keyboard == null || !keyboard.qKey.wasPressedThisFrame || !IsReady || playerHealth == null)
            {
                return;
            }

            playerHealth.Heal(healAmount);
            // Time.time is scaled game time, so the cooldown does not run while the time scale is
            // 0.
            readyTime = Time.time + cooldown;
        }
    }
}
