/*
 * Runs a destructible altar that keeps spawning demons around itself until it is broken, then
 * tells the quest controller that configured it. Awake sets full health, builds a primitive visual
 * when the object has no children, and makes sure a blocking collider exists. Update prunes dead
 * demons from the tracked list before it decides whether to spawn another. ReceiveAttack lowers
 * health, and at zero DestroyAltar disables the collider, swaps every child renderer to the broken
 * material, turns off the light and flattens the object. Destruction reaches the quest controller
 * only after Configure has set the owner; otherwise only the altar's own state changes.
 */
using System.Collections.Generic;
using DorviNix.Combat;
using DorviNix.Enemies;
using UnityEngine;

namespace DorviNix.World
{
    public sealed class VillageDemonAltar : MonoBehaviour
    {
        [Header("Health")]
        [SerializeField, Min(1f)] private float maxHealth = 140f;
        /// <summary>
        /// Height above the pivot of the world point exposed as HitPoint.
        /// </summary>
        [SerializeField, Min(0.1f)] private float hitPointHeight = 1.15f;

        [Header("Spawning")]
        [SerializeField] private GameObject demonPrefab;
        [SerializeField, Min(0.5f)] private float spawnInterval = 5.2f;
        /// <summary>
        /// Compared with spawnedDemons after pruning, so a demon stops taking a slot as soon as it
        /// dies or its object is gone.
        /// </summary>
        [SerializeField, Min(1)] private int maxAliveDemons = 2;
        [SerializeField, Min(0.5f)] private float spawnRadius = 2.8f;

        /// <summary>
        /// Holds only spawned instances that have a TargetableEnemy on their root; an instance
        /// without one is never counted against maxAliveDemons.
        /// </summary>
        private readonly List<TargetableEnemy> spawnedDemons = new List<TargetableEnemy>(4);
        private VillageDemonQuestController owner;
        private Collider blockingCollider;
        private Renderer[] renderers;
        private Material healthyStoneMaterial;
        private Material corruptedGlowMaterial;
        private Material destroyedMaterial;
        private float currentHealth;
        private float nextSpawnTime;
        /// <summary>
        /// One-way flag: once set, Update, ReceiveAttack and DestroyAltar all return at once.
        /// </summary>
        private bool destroyed;

        public bool IsDestroyed => destroyed;
        /// <summary>
        /// Example: 70 of 140 gives 0.5. The guard returns 0 when maxHealth is not positive,
        /// because Min only limits values entered in the inspector.
        /// </summary>
        public float NormalizedHealth => maxHealth <= 0f ? 0f : Mathf.Clamp01(currentHealth / maxHealth);
        /// <summary>
        /// Fixed 1.75 above the pivot, independent of hitPointHeight.
        /// </summary>
        public Vector3 MarkerPosition => transform.position + Vector3.up * 1.75f;
        public Vector3 HitPoint => transform.position + Vector3.up * hitPointHeight;

        private void Awake()
        {
            currentHealth = maxHealth;
            // Must run before GetComponentsInChildren so that the generated primitives' renderers
            // are captured for the destroyed look.
            BuildVisualIfEmpty();
            renderers = GetComponentsInChildren<Renderer>();
            blockingCollider = GetComponent<Collider>();
            // CreatePrimitive strips child colliders, so a root box is added when none exists. Its
            // size matches the generated altar: 1.85 wide and 1.7 tall, centred at 0.85 so its
            // bottom sits at the pivot.
            if (blockingCollider == null)
            {
                var box = gameObject.AddComponent<BoxCollider>();
                box.center = new Vector3(0f, 0.85f, 0f);
                box.size = new Vector3(1.85f, 1.7f, 1.85f);
                blockingCollider = box;
            }

            // A random first delay of 0.35 to 1.1 seconds offsets altars created in the same frame
            // from one another.
            nextSpawnTime = Time.time + Random.Range(0.35f, 1.1f);
        }

        private void OnDestroy()
        {
            // The runtime materials were made for this altar alone.
            Destroy(healthyStoneMaterial);
            Destroy(corruptedGlowMaterial);
            Destroy(destroyedMaterial);
        }

        private void Update()
        {
            if (destroyed)
                return;

            // Pruning first frees the slots of dead demons before the cap check.
            CleanupSpawnedDemons();
            if (Time.time < nextSpawnTime || spawnedDemons.Count >= maxAliveDemons)
                return;

            SpawnDemon();
            // The timer restarts only after an attempt, even one that found no prefab. While the
            // altar is at the cap, nextSpawnTime stays in the past, so a spawn happens on the
            // first frame a slot frees up.
            nextSpawnTime = Time.time + spawnInterval;
        }

        public void Configure(VillageDemonQuestController questOwner, GameObject spawnPrefab, int index)
        {
            owner = questOwner;
            demonPrefab = spawnPrefab;
            // The index is zero-padded to two digits, so index 1 ends in 01.
            name = $"Алтарь_Демонов_{index:00}";
        }

        public void ReceiveAttack(AttackDefinition attack, Transform attacker)
        {
            if (destroyed || attack == null)
                return;

            // Finisher and dismember attacks deal the full maxHealth and break the altar in one
            // blow. Any other attack deals at least 1, so 140 health under 35-damage hits falls on
            // the fourth hit.
            var damage = attack.FinisherAttack || attack.DismemberOnHit ? maxHealth : Mathf.Max(1f, attack.Damage);
            currentHealth = Mathf.Max(0f, currentHealth - damage);
            PulseHitVisual();
            if (currentHealth <= 0f)
                DestroyAltar();
        }

        private void DestroyAltar()
        {
            // Keeps the owner from being notified more than once.
            if (destroyed)
                return;

            destroyed = true;
            currentHealth = 0f;
            if (blockingCollider != null)
                blockingCollider.enabled = false;
            ApplyDestroyedVisual();
            // The owner recounts destroyed altars from its own list rather than adding one per
            // call.
            owner?.NotifyAltarDestroyed(this);
        }

        private void SpawnDemon()
        {
            // With no configured prefab it falls back to the Resources path; with neither, nothing
            // spawns.
            var prefab = demonPrefab != null ? demonPrefab : Resources.Load<GameObject>("Enemies/Demon_1_lvl");
            if (prefab == null)
                return;

            var spawnPosition = FindSpawnPosition();
            // Each demon faces the altar: the direction runs from the spawn point toward the
            // altar's pivot.
            var facing = (transform.position - spawnPosition).normalized;
            var rotation = Quaternion.LookRotation(facing, Vector3.up);
            var demon = Instantiate(prefab, spawnPosition, rotation);
            demon.name = $"{name}_Призванный_Демон";
            // Activates the clone even when its source object was inactive.
            demon.SetActive(true);
            var enemy = demon.GetComponent<TargetableEnemy>();
            if (enemy != null)
                spawnedDemons.Add(enemy);
        }

        private Vector3 FindSpawnPosition()
        {
            // Eight directions 45 degrees apart, each jittered by up to 18 degrees; attempt 2, for
            // example, aims at 90 degrees plus or minus 18.
            for (var attempt = 0; attempt < 8; attempt++)
            {
                var angle = (attempt / 8f) * 360f + Random.Range(-18f, 18f);
                var direction = Quaternion.Euler(0f, angle, 0f) * Vector3.forward;
                var candidate = transform.position + direction * spawnRadius;
                candidate.y = transform.position.y;
                // The ray starts 8 units above and reaches 18 down, and it snaps the point to the
                // ground 0.04 above the hit. If nothing is hit, the point keeps the altar's
                // height.
                if (Physics.Raycast(candidate + Vector3.up * 8f, Vector3.down, out var hit, 18f, ~0, QueryTriggerInteraction.Ignore))
                    candidate.y = hit.point.y + 0.04f;
                // A sphere of radius 0.42 placed 0.85 up tests all layers for a body-sized
                // overlap, ignoring triggers; the first free candidate wins.
                if (!Physics.CheckSphere(candidate + Vector3.up * 0.85f, 0.42f, ~0, QueryTriggerInteraction.Ignore))
                    return candidate;
            }

            // When all eight candidates are blocked, the point in front of the altar is used
            // without any check.
            return transform.position + transform.forward * spawnRadius;
        }

        private void CleanupSpawnedDemons()
        {
            // Walks backwards so RemoveAt does not skip the next entry; the null test also catches
            // demons whose objects Unity has destroyed.
            for (var i = spawnedDemons.Count - 1; i >= 0; i--)
            {
                var demon = spawnedDemons[i];
                if (demon == null || !demon.IsAlive)
                    spawnedDemons.RemoveAt(i);
            }
        }

        private void BuildVisualIfEmpty()
        {
            // Any existing children count as a prebuilt visual that keeps its own materials; the
            // destroyed look's material is made for it too.
            destroyedMaterial = CreateMaterial("Altar_Broken_Runtime", new Color(0.12f, 0.105f, 0.11f), Color.black);
            if (transform.childCount > 0)
                return;

            // These two materials exist only for the generated visual.
            healthyStoneMaterial = CreateMaterial("Altar_Stone_Runtime", new Color(0.28f, 0.26f, 0.28f), Color.black);
            // Emission values above 1 make an HDR glow.
            corruptedGlowMaterial = CreateMaterial("Altar_Purple_Glow_Runtime", new Color(0.48f, 0.11f, 0.78f), new Color(1.25f, 0.05f, 2.2f));

            CreatePrimitive("Base", PrimitiveType.Cylinder, new Vector3(0f, 0.18f, 0f), new Vector3(2.15f, 0.36f, 2.15f), healthyStoneMaterial);
            CreatePrimitive("Upper_Ring", PrimitiveType.Cylinder, new Vector3(0f, 0.64f, 0f), new Vector3(1.48f, 0.22f, 1.48f), healthyStoneMaterial);
            var center = CreatePrimitive("Center_Crystal", PrimitiveType.Capsule, new Vector3(0f, 1.16f, 0f), new Vector3(0.58f, 1.05f, 0.58f), corruptedGlowMaterial);
            center.transform.localRotation = Quaternion.Euler(0f, 45f, 0f);

            for (var i = 0; i < 4; i++)
            {
                // Places the four shards at 45, 135, 225 and 315 degrees, 0.72 from the centre,
                // each tilted by a fixed Euler offset.
                var angle = i * 90f + 45f;
                var offset = Quaternion.Euler(0f, angle, 0f) * Vector3.forward;
                var shard = CreatePrimitive($"Shard_{i:00}", PrimitiveType.Capsule, offset * 0.72f + Vector3.up * 0.82f, new Vector3(0.22f, 0.82f, 0.22f), corruptedGlowMaterial);
                shard.transform.localRotation = Quaternion.Euler(10f, angle, -12f);
            }

            // ApplyDestroyedVisual later turns off the first Light it finds among the children.
            var lightObject = new GameObject("Purple_Glow");
            lightObject.transform.SetParent(transform, false);
            lightObject.transform.localPosition = new Vector3(0f, 1.25f, 0f);
            var light = lightObject.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(0.65f, 0.16f, 1f);
            light.intensity = 2.1f;
            light.range = 5.2f;
            light.shadows = LightShadows.None;
        }

        /// <summary>
        /// Adds a child primitive. The primitive's own collider is removed, so only the root
        /// collider blocks movement and takes hits.
        /// </summary>
        private GameObject CreatePrimitive(string childName, PrimitiveType primitiveType, Vector3 localPosition, Vector3 localScale, Material material)
        {
            var primitive = GameObject.CreatePrimitive(primitiveType);
            primitive.name = childName;
            primitive.transform.SetParent(transform, false);
            primitive.transform.localPosition = localPosition;
            primitive.transform.localScale = localScale;
            var childCollider = primitive.GetComponent<Collider>();
            if (childCollider != null)
                Destroy(childCollider);
            var renderer = primitive.GetComponent<Renderer>();
            if (renderer != null)
                renderer.sharedMaterial = material;
            return primitive;
        }

        private void PulseHitVisual()
        {
            if (renderers == null)
                return;

            for (var i = 0; i < renderers.Length; i++)
            {
                var childRenderer = renderers[i];
                if (childRenderer == null)
                    continue;
                if (childRenderer.sharedMaterial == corruptedGlowMaterial)
                    childRenderer.sharedMaterial = corruptedGlowMaterial;
            }
        }

        private void ApplyDestroyedVisual()
        {
            if (renderers == null)
                return;

            // Every captured renderer gets the broken material, including those of a prebuilt
            // visual.
            for (var i = 0; i < renderers.Length; i++)
            {
                var childRenderer = renderers[i];
                if (childRenderer != null)
                    childRenderer.sharedMaterial = destroyedMaterial;
            }

            var light = GetComponentInChildren<Light>();
            if (light != null)
                light.enabled = false;
            // Squashes the root to 62 percent height and resets x and z scale to 1.
            transform.localScale = new Vector3(1f, 0.62f, 1f);
        }

        /// <summary>
        /// Tries the URP Lit shader first and then Standard. It sets the base colour under
        /// whichever property name the shader has, and turns on emission only when some emission
        /// component is above zero, so black leaves emission off.
        /// </summary>
        internal static Material CreateMaterial(string materialName, Color baseColor, Color emissionColor)
        {
            var shader = Shader.Find("Universal Render Pipeline/Lit");
            if (shader == null)
                shader = Shader.Find("Standard");

            var material = new Material(shader) { name = materialName };
            if (material.HasProperty("_BaseColor"))
                material.SetColor("_BaseColor", baseColor);
            else if (material.HasProperty("_Color"))
                material.SetColor("_Color", baseColor);

            if (emissionColor.maxColorComponent > 0f && material.HasProperty("_EmissionColor"))
            {
                material.EnableKeyword("_EMISSION");
                material.SetColor("_EmissionColor", emissionColor);
            }

            return material;
        }
    }
}
