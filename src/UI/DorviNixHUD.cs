/*
 * Draws a Unity IMGUI heads-up display on every OnGUI pass. It shows a decorative map panel, a
 * quest panel and world-space arrows chosen from whichever quest controller is active, player
 * health and stamina bars, cooldown slots for the elixir and dash-slash skills, and the current
 * target's name with a floating health bar. Missing references fall back to components on the same
 * GameObject and to the main camera, and are re-resolved each pass. GUI styles and icon textures
 * are created lazily and cached. Drawing helpers temporarily change GUI.color, GUI.matrix or a
 * shared style's text color and restore them afterwards.
 */
using DorviNix.Enemies;
using DorviNix.Player;
using DorviNix.World;
using UnityEngine;

namespace DorviNix.UI
{
	public sealed class DorviNixHUD : MonoBehaviour
	{
		[Header("Ссылки")]
		[SerializeField]
		[Tooltip("Здоровье Галахада.")]
		private PlayerHealth playerHealth;

		[SerializeField]
		[Tooltip("Выносливость Галахада.")]
		private PlayerStamina playerStamina;

		[SerializeField]
		[Tooltip("Эликсир жизни на Q.")]
		private ElixirOfLightController elixir;

		[SerializeField]
		[Tooltip("Навык святой разруб на ПКМ.")]
		private HolyDashSlashController holyDashSlash;

		[SerializeField]
		[Tooltip("Компонент выбора цели.")]
		private PlayerTargetingController targeting;

		[SerializeField]
		[Tooltip("Камера, через которую рисуется полоска здоровья цели.")]
		private Camera worldCamera;

		[Header("Цель")]
		[SerializeField]
		[Tooltip("Показывать полоску здоровья над текущей целью.")]
		private bool showTargetWorldHealth = true;

		[SerializeField]
		[Min(0f)]
		[Tooltip("Высота полоски здоровья над точкой цели.")]
		private float targetHealthBarHeight = 0.72f;

		[Header("Цвета")]
		[SerializeField]
		[Tooltip("Цвет здоровья Галахада.")]
		private Color playerHealthColor = new Color(0.72f, 0.04f, 0.025f, 0.96f);

		[SerializeField]
		[Tooltip("Цвет выносливости Галахада.")]
		private Color staminaColor = new Color(0.88f, 0.73f, 0.25f, 0.96f);

		[SerializeField]
		[Tooltip("Цвет здоровья цели.")]
		private Color targetHealthColor = new Color(0.82f, 0.025f, 0.02f, 0.96f);

		/// <summary>
		/// All six styles stay null until EnsureStyles runs inside OnGUI; labelStyle alone serves
		/// as the flag that they exist.
		/// </summary>
		private GUIStyle labelStyle;
		private GUIStyle smallLabelStyle;
		private GUIStyle targetNameStyle;
		private GUIStyle keyBadgeStyle;
		private GUIStyle cooldownStyle;
		private GUIStyle markerStyle;
		/// <summary>
		/// Cached after the first successful Resources.Load; if loading fails the field stays null,
		/// the load is retried on each draw, and a text label is drawn instead.
		/// </summary>
		private Texture2D elixirIcon;
		private Texture2D holyDashSlashIcon;

		private void Awake()
		{
			// Resolves early so references are set before the first OnGUI pass.
			ResolveReferences();
		}

		private void OnGUI()
		{
			// Repeated every pass; once a field is set its null check is cheap, and Unity's
			// overloaded null comparison lets a destroyed component be looked up again.
			ResolveReferences();
			EnsureStyles();
			// Later calls paint over earlier ones, so the target name and target health bar end up
			// on top.
			DrawMiniMapPlaceholder();
			DrawQuestPanel();
			DrawQuestMarkers();
			DrawPlayerVitals();
			DrawElixir();
			DrawHolyDashSlash();
			DrawTargetName();
			DrawTargetWorldHealthBar();
		}

		private void ResolveReferences()
		{
			// GetComponent only searches this GameObject, so the HUD must sit on the player object
			// for these fallbacks to find anything.
			if (playerHealth == null)
			{
				playerHealth = GetComponent<PlayerHealth>();
			}

			if (playerStamina == null)
			{
				playerStamina = GetComponent<PlayerStamina>();
			}

			if (elixir == null)
			{
				elixir = GetComponent<ElixirOfLightController>();
			}

			if (holyDashSlash == null)
			{
				holyDashSlash = GetComponent<HolyDashSlashController>();
			}

			if (targeting == null)
			{
				targeting = GetComponent<PlayerTargetingController>();
			}

			if (worldCamera == null)
			{
				// Camera.main can return null; in that case quest arrows and the target health bar
				// are skipped.
				worldCamera = Camera.main;
			}
		}

		private void EnsureStyles()
		{
			// Styles copy GUI.skin, which is only usable inside OnGUI, so they are built on the
			// first pass rather than in Awake.
			if (labelStyle != null)
			{
				return;
			}

			// Each style is a copy of the skin's label style, so changing it leaves the global
			// skin untouched.
			labelStyle = new GUIStyle(GUI.skin.label)
			{
				fontSize = 16,
				fontStyle = FontStyle.Bold,
				normal = { textColor = Color.white }
			};

			smallLabelStyle = new GUIStyle(GUI.skin.label)
			{
				fontSize = 13,
				normal = { textColor = new Color(0.92f, 0.92f, 0.90f, 1f) }
			};

			targetNameStyle = new GUIStyle(GUI.skin.label)
			{
				alignment = TextAnchor.MiddleCenter,
				fontSize = 22,
				fontStyle = FontStyle.Bold,
				normal = { textColor = new Color(0.95f, 0.05f, 0.02f, 1f) }
			};

			keyBadgeStyle = new GUIStyle(GUI.skin.label)
			{
				alignment = TextAnchor.MiddleCenter,
				fontSize = 14,
				fontStyle = FontStyle.Bold,
				normal = { textColor = new Color(1f, 0.88f, 0.72f, 1f) }
			};

			cooldownStyle = new GUIStyle(GUI.skin.label)
			{
				alignment = TextAnchor.MiddleCenter,
				fontSize = 20,
				fontStyle = FontStyle.Bold,
				normal = { textColor = Color.white }
			};

			markerStyle = new GUIStyle(GUI.skin.label)
			{
				alignment = TextAnchor.MiddleCenter,
				fontSize = 28,
				fontStyle = FontStyle.Bold,
				normal = { textColor = Color.white }
			};
		}

		private void DrawMiniMapPlaceholder()
		{
			// A fixed 160 px square in the top-left corner; the grid lines and the red centre dot
			// are static and do not follow the world.
			Rect rect = new Rect(18f, 18f, 160f, 160f);
			DrawPanel(rect, new Color(0.02f, 0.02f, 0.025f, 0.62f));
			GUI.Label(new Rect(rect.x + 12f, rect.y + 8f, rect.width - 24f, 22f), "Карта", labelStyle);

			// Faint white tint for the grid lines; the original color is restored at the end.
			Color originalColor = GUI.color;
			GUI.color = new Color(1f, 1f, 1f, 0.18f);
			GUI.DrawTexture(new Rect(rect.x + 18f, rect.y + 42f, rect.width - 36f, 1f), Texture2D.whiteTexture);
			GUI.DrawTexture(new Rect(rect.x + 18f, rect.y + 78f, rect.width - 36f, 1f), Texture2D.whiteTexture);
			GUI.DrawTexture(new Rect(rect.x + 18f, rect.y + 114f, rect.width - 36f, 1f), Texture2D.whiteTexture);
			GUI.DrawTexture(new Rect(rect.x + 54f, rect.y + 38f, 1f, rect.height - 56f), Texture2D.whiteTexture);
			GUI.DrawTexture(new Rect(rect.x + 96f, rect.y + 38f, 1f, rect.height - 56f), Texture2D.whiteTexture);
			GUI.color = new Color(0.9f, 0.04f, 0.02f, 0.95f);
			GUI.DrawTexture(new Rect(rect.center.x - 4f, rect.center.y - 4f, 8f, 8f), Texture2D.whiteTexture);
			GUI.color = originalColor;
		}

		private void DrawQuestPanel()
		{
			// Priority is village quest, then capital quest, then static placeholder text; only
			// one panel is drawn per pass.
			VillageDemonQuestController villageQuest = VillageDemonQuestController.Active;
			if (villageQuest != null)
			{
				DrawVillageQuest(villageQuest);
				return;
			}

			if (CapitalArrivalFlowController.Active != null)
			{
				DrawCapitalQuest();
				return;
			}

			DrawQuestPlaceholder();
		}

		private void DrawVillageQuest(VillageDemonQuestController quest)
		{
			// Right-anchored: x = Screen.width - 294 with width 266 leaves a 28 px gap from the
			// right edge; the top sits at 36% of screen height.
			Rect panel = new Rect(Screen.width - 294f, Screen.height * 0.36f, 266f, 142f);
			DrawPanel(panel, new Color(0.02f, 0.02f, 0.025f, 0.62f));
			GUI.Label(new Rect(panel.x + 14f, panel.y + 10f, panel.width - 28f, 22f), "Задания", labelStyle);
			// The shown count is clamped with Mathf.Min, so 7 kills of 5 displays "5/5", while
			// completion uses >=.
			DrawQuestLine(
				panel,
				42f,
				"убить 5 демонов " + Mathf.Min(quest.DemonKills, quest.RequiredDemonKills) + "/" + quest.RequiredDemonKills,
				quest.DemonKills >= quest.RequiredDemonKills);
			DrawQuestLine(
				panel,
				66f,
				"уничтожить алтари демонов " + Mathf.Min(quest.DestroyedAltars, quest.RequiredAltars) + "/" + quest.RequiredAltars,
				quest.DestroyedAltars >= quest.RequiredAltars);
			// The gate step is always drawn as not completed.
			DrawQuestLine(
				panel,
				94f,
				"идти к воротам ведущим в город",
				false);
		}

		private void DrawCapitalQuest()
		{
			Rect panel = new Rect(Screen.width - 248f, Screen.height * 0.42f, 220f, 94f);
			DrawPanel(panel, new Color(0.02f, 0.02f, 0.025f, 0.58f));
			GUI.Label(new Rect(panel.x + 14f, panel.y + 10f, panel.width - 28f, 22f), "Задания", labelStyle);
			// Checks Active again before reading AbbadonDefeated, so a null controller reads as
			// not defeated.
			bool abbadonDefeated = CapitalArrivalFlowController.Active != null && CapitalArrivalFlowController.Active.AbbadonDefeated;
			DrawQuestLine(panel, 42f, "победить Аббадона у фонтана", abbadonDefeated);
		}

		private void DrawQuestPlaceholder()
		{
			Rect panel = new Rect(Screen.width - 248f, Screen.height * 0.42f, 220f, 118f);
			DrawPanel(panel, new Color(0.02f, 0.02f, 0.025f, 0.58f));
			GUI.Label(new Rect(panel.x + 14f, panel.y + 10f, panel.width - 28f, 22f), "Задания", labelStyle);
			GUI.Label(new Rect(panel.x + 14f, panel.y + 42f, panel.width - 28f, 22f), "Остановить скверну", smallLabelStyle);
			GUI.Label(new Rect(panel.x + 14f, panel.y + 66f, panel.width - 28f, 22f), "Найти источник", smallLabelStyle);
		}

		private void DrawQuestLine(Rect panelRect, float yOffset, string text, bool completed)
		{
			// smallLabelStyle is shared by every label, so its color is swapped to green or grey
			// for this line only and then restored.
			Color originalColor = smallLabelStyle.normal.textColor;
			smallLabelStyle.normal.textColor = completed
				? new Color(0.62f, 0.95f, 0.58f, 1f)
				: new Color(0.92f, 0.92f, 0.90f, 1f);
			GUI.Label(new Rect(panelRect.x + 14f, panelRect.y + yOffset, panelRect.width - 28f, 26f), text, smallLabelStyle);
			smallLabelStyle.normal.textColor = originalColor;
		}

		private void DrawQuestMarkers()
		{
			// Arrow placement needs a camera projection; without one no markers are drawn.
			if (worldCamera == null)
			{
				return;
			}

			VillageDemonQuestController villageQuest = VillageDemonQuestController.Active;
			if (villageQuest != null)
			{
				Color altarMarkerColor = new Color(0.78f, 0.18f, 1f, 0.96f);
				// Null or destroyed altars get no arrow; the gate arrow is drawn while the village
				// quest is active, whatever the altar state.
				for (int index = 0; index < villageQuest.Altars.Count; index++)
				{
					VillageDemonAltar altar = villageQuest.Altars[index];
					if (altar != null && !altar.IsDestroyed)
					{
						DrawWorldArrow(altar.MarkerPosition, altarMarkerColor);
					}
				}

				DrawWorldArrow(villageQuest.GateMarkerPosition, new Color(1f, 0.48f, 0.08f, 0.96f));
				return;
			}

			CapitalArrivalFlowController capitalFlow = CapitalArrivalFlowController.Active;
			if (capitalFlow != null)
			{
				DrawWorldArrow(capitalFlow.FountainMarkerPosition, new Color(1f, 0.18f, 0.08f, 0.96f));
			}
		}

		/// <summary>
		/// Places a rotated triangle either at a world point's screen position or on the screen
		/// edge, pointing away from the screen centre toward it.
		/// </summary>
		private void DrawWorldArrow(Vector3 worldPosition, Color color)
		{
			// Guard for callers outside OnGUI's setup; it returns at once when the styles already
			// exist.
			EnsureStyles();
			Vector3 viewportPoint = worldCamera.WorldToViewportPoint(worldPosition);
			// A point behind the camera projects mirrored, so x and y are flipped to make the
			// arrow point toward the side it really lies on, e.g. viewport x 0.2 becomes 0.8.
			bool behindCamera = viewportPoint.z < 0f;
			if (behindCamera)
			{
				viewportPoint.x = 1f - viewportPoint.x;
				viewportPoint.y = 1f - viewportPoint.y;
			}

			// Viewport y grows upward but GUI y grows downward; e.g. viewport (0.5, 0.75) on
			// 1920x1080 gives GUI point (960, 270).
			Vector2 screenPosition = new Vector2(viewportPoint.x * Screen.width, (1f - viewportPoint.y) * Screen.height);
			Vector2 screenCenter = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
			Vector2 directionToTarget = screenPosition - screenCenter;
			// A target exactly at the centre has no usable direction, so it defaults to down;
			// Atan2 then gives 90°, plus 90° = 180°, a downward arrow.
			if (directionToTarget.sqrMagnitude <= 0.001f)
			{
				directionToTarget = Vector2.down;
			}

			// Points behind the camera or near the viewport border are pinned 34 px inside the
			// screen, so the 32 px marker stays fully visible.
			if (behindCamera || viewportPoint.x < 0.04f || viewportPoint.x > 0.96f || viewportPoint.y < 0.06f || viewportPoint.y > 0.94f)
			{
				screenPosition.x = Mathf.Clamp(screenPosition.x, 34f, Screen.width - 34f);
				screenPosition.y = Mathf.Clamp(screenPosition.y, 34f, Screen.height - 34f);
			}

			// The ▲ glyph points up, which in GUI space is angle -90°, so adding 90° lines it up;
			// a target to the right, (1, 0), yields 90°, a clockwise turn to point right.
			float angle = Mathf.Atan2(directionToTarget.y, directionToTarget.x) * Mathf.Rad2Deg + 90f;
			Rect markerRect = new Rect(screenPosition.x - 16f, screenPosition.y - 16f, 32f, 32f);
			Matrix4x4 originalMatrix = GUI.matrix;
			Color originalColor = markerStyle.normal.textColor;
			markerStyle.normal.textColor = color;
			// RotateAroundPivot changes GUI.matrix, which is saved above and restored right after
			// the label.
			GUIUtility.RotateAroundPivot(angle, screenPosition);
			GUI.Label(markerRect, "▲", markerStyle);
			GUI.matrix = originalMatrix;
			markerStyle.normal.textColor = originalColor;
		}

		private void DrawPlayerVitals()
		{
			float x = 24f;
			// Bars are placed 92 px above the bottom edge, the stamina bar 28 px lower.
			float y = Screen.height - 92f;
			// A missing component shows an empty bar rather than hiding it.
			DrawValueBar(new Rect(x, y, 228f, 18f), playerHealth != null ? playerHealth.Normalized : 0f, playerHealthColor, "Здоровье");
			DrawValueBar(new Rect(x, y + 28f, 228f, 16f), playerStamina != null ? playerStamina.Normalized : 0f, staminaColor, "Стамина");
		}

		private void DrawElixir()
		{
			EnsureElixirIcon();

			Rect rect = new Rect(272f, Screen.height - 104f, 60f, 60f);
			// With no elixir component the slot still draws, as empty and not ready, with no
			// cooldown number.
			float normalized = elixir != null ? elixir.CooldownNormalized : 0f;
			bool ready = elixir != null && elixir.IsReady;
			DrawPanel(rect, ready
				? new Color(0.11f, 0.025f, 0.018f, 0.92f)
				: new Color(0.035f, 0.035f, 0.040f, 0.9f));
			Rect iconRect = new Rect(rect.x + 5f, rect.y + 5f, rect.width - 10f, rect.height - 10f);
			if (elixirIcon != null)
			{
				Color originalColor = GUI.color;
				GUI.color = ready
					? Color.white
					: new Color(1f, 1f, 1f, 0.42f);
				GUI.DrawTexture(iconRect, elixirIcon, ScaleMode.ScaleToFit, true);
				GUI.color = originalColor;
			}
			else
			{
				GUI.Label(iconRect, "Эликсир", new GUIStyle(smallLabelStyle) { alignment = TextAnchor.MiddleCenter });
			}

			// The dark overlay covers the slot from the top by the cooldown fraction; e.g. 0.5
			// shades 30 of the 60 px.
			if (normalized > 0f)
			{
				Color originalColor = GUI.color;
				GUI.color = new Color(0f, 0f, 0f, 0.55f);
				GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width, rect.height * normalized), Texture2D.whiteTexture);
				GUI.color = originalColor;
			}

			Rect keyRect = new Rect(rect.x + rect.width - 24f, rect.y + 3f, 21f, 20f);
			DrawPanel(keyRect, new Color(0.06f, 0.01f, 0.008f, 0.86f));
			GUI.Label(keyRect, "Q", keyBadgeStyle);

			if (elixir != null && !elixir.IsReady)
			{
				// CeilToInt shows whole seconds rounded up, so 0.3 s left shows "1".
				GUI.Label(rect, Mathf.CeilToInt(elixir.CooldownRemaining).ToString(), cooldownStyle);
			}
		}

		private void EnsureElixirIcon()
		{
			if (elixirIcon != null)
			{
				return;
			}

			elixirIcon = Resources.Load<Texture2D>("UI/Elixir");
		}

		private void DrawHolyDashSlash()
		{
			// Unlike the elixir slot, this slot is hidden entirely when the component is missing.
			if (holyDashSlash == null)
			{
				return;
			}

			EnsureHolyDashSlashIcon();

			Rect rect = new Rect(344f, Screen.height - 104f, 72f, 60f);
			float normalized = holyDashSlash.CooldownNormalized;
			bool ready = holyDashSlash.IsReady;
			DrawPanel(rect, ready
				? new Color(0.08f, 0.06f, 0.025f, 0.92f)
				: new Color(0.035f, 0.035f, 0.040f, 0.9f));

			Rect iconRect = new Rect(rect.x + 7f, rect.y + 8f, rect.width - 14f, rect.height - 16f);
			if (holyDashSlashIcon != null)
			{
				Color originalColor = GUI.color;
				GUI.color = ready
					? new Color(1f, 0.92f, 0.52f, 1f)
					: new Color(1f, 1f, 1f, 0.38f);
				GUI.DrawTexture(iconRect, holyDashSlashIcon, ScaleMode.ScaleToFit, true);
				GUI.color = originalColor;
			}
			else
			{
				GUI.Label(iconRect, "Разруб", new GUIStyle(smallLabelStyle) { alignment = TextAnchor.MiddleCenter });
			}

			if (normalized > 0f)
			{
				Color originalColor = GUI.color;
				GUI.color = new Color(0f, 0f, 0f, 0.58f);
				GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width, rect.height * normalized), Texture2D.whiteTexture);
				GUI.color = originalColor;
			}

			Rect keyRect = new Rect(rect.x + rect.width - 36f, rect.y + 3f, 33f, 20f);
			DrawPanel(keyRect, new Color(0.035f, 0.02f, 0.008f, 0.88f));
			GUI.Label(keyRect, "ПКМ", keyBadgeStyle);

			// Uses a small remaining-time threshold rather than IsReady to decide whether to show
			// the countdown.
			if (holyDashSlash.CooldownRemaining > 0.01f)
			{
				GUI.Label(rect, Mathf.CeilToInt(holyDashSlash.CooldownRemaining).ToString(), cooldownStyle);
			}
		}

		private void EnsureHolyDashSlashIcon()
		{
			if (holyDashSlashIcon != null)
			{
				return;
			}

			holyDashSlashIcon = Resources.Load<Texture2D>("VFX/HolyDashSlash/Holy_Streak");
		}

		private void DrawTargetName()
		{
			TargetableEnemy target = targeting != null ? targeting.CurrentTarget : null;
			if (target == null || !target.IsAlive)
			{
				return;
			}

			GUI.Label(new Rect(Screen.width * 0.5f - 180f, 16f, 360f, 32f), target.DisplayName, targetNameStyle);
		}

		private void DrawTargetWorldHealthBar()
		{
			if (!showTargetWorldHealth || targeting == null || worldCamera == null)
			{
				return;
			}

			TargetableEnemy target = targeting.CurrentTarget;
			if (target == null || !target.IsAlive)
			{
				return;
			}

			// Projects a point raised targetHealthBarHeight above the target; z <= 0 means it is
			// behind the camera, so nothing is drawn.
			Vector3 screenPosition = worldCamera.WorldToScreenPoint(target.TargetPosition + Vector3.up * targetHealthBarHeight);
			if (screenPosition.z <= 0f)
			{
				return;
			}

			float width = 118f;
			// WorldToScreenPoint measures y from the bottom, so it is flipped for GUI; the 118 px
			// bar is centred horizontally on the point.
			Rect rect = new Rect(screenPosition.x - width * 0.5f, Screen.height - screenPosition.y, width, 9f);
			DrawValueBar(rect, target.NormalizedHealth, targetHealthColor, null);
		}

		private void DrawValueBar(Rect rect, float normalized, Color fillColor, string label)
		{
			DrawPanel(rect, new Color(0f, 0f, 0f, 0.58f));
			// The fill is inset 2 px on each side and its width scales with the clamped value;
			// e.g. a 228 px bar at 0.5 fills 112 px.
			Rect fillRect = new Rect(rect.x + 2f, rect.y + 2f, Mathf.Max(0f, rect.width - 4f) * Mathf.Clamp01(normalized), Mathf.Max(0f, rect.height - 4f));
			Color originalColor = GUI.color;
			GUI.color = fillColor;
			GUI.DrawTexture(fillRect, Texture2D.whiteTexture);
			GUI.color = originalColor;

			// A null or blank label, as the target bar passes, draws the bar without text.
			if (!string.IsNullOrWhiteSpace(label))
			{
				GUI.Label(new Rect(rect.x + 8f, rect.y - 2f, rect.width - 16f, rect.height + 4f), label, smallLabelStyle);
			}
		}

		/// <summary>
		/// Draws a solid rectangle by tinting the built-in white texture with GUI.color, then
		/// restores the previous tint.
		/// </summary>
		private static void DrawPanel(Rect rect, Color color)
		{
			Color originalColor = GUI.color;
			GUI.color = color;
			GUI.DrawTexture(rect, Texture2D.whiteTexture);
			GUI.color = originalColor;
		}
	}
}
