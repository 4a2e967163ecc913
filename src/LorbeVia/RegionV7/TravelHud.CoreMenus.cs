/*
 * Runs the journal window with its character, spellbook, talent, quest, social and controls pages,
 * the skiff marker on the region map, and the scrolling chat log, all on one HUD instance.
 * BuildCoreMenus loads the talent catalog and saved plan and builds the window hidden; OpenCore
 * picks a section, and RenderCore empties coreBody and rebuilds that section's page. Talent edits
 * pass MayChangeTalents, change talentPlan, then go through SaveTalentPlan before the page
 * re-renders. Chat text lives in chatLines and is mirrored in log; AppendChatLine trims the list
 * and RefreshChatLog resizes the scroll content, then either pins it to the bottom or restores the
 * reader's offset.
 */
using System.Collections.Generic;
using DistantLands.Cozy;
using MeldeMex.LorbeVia.RegionV7.CombatV1;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace MeldeMex.LorbeVia.RegionV7 {
/// Live world HUD: health, mana, contextual notifications, the verified
/// four-region map, and the current chat lines.
public sealed partial class TravelHud : MonoBehaviour {
	/// <summary>
	/// Fills the character sheet only while the journal is open on section 0, then updates the
	/// small mp label. Health, mana and absorption round up and rage rounds down. Damage bonus
	/// example: DamageScale 1.1 × TalentDamageScale 1.2 gives 1.32, shown as "32%". Attack interval
	/// is 2 s, or 1.8 s while haste lasts, divided by TalentAttackSpeed, so 1.8 / 1.2 shows "1.50
	/// s".
	/// </summary>
	public void ShowTalentResources(StudyCombat combat) {
		if (CoreOpen && CoreSection == 0 && equipmentVitals) {
			StudyUnit player = combat.player;
			equipmentVitals.text = "Preview level  " + combat.TalentLevel.ToString() + "\n"
				+ "Health  " + Mathf.CeilToInt(player.health).ToString() + " / " + Mathf.CeilToInt(player.maxHealth).ToString() + "\n"
				+ "Mana  " + Mathf.CeilToInt(combat.mana).ToString() + "   Rage  " + Mathf.FloorToInt(combat.rage).ToString() + "\n"
				+ "Absorption  " + Mathf.CeilToInt(player.shield).ToString();
			equipmentCombat.text = "Damage bonus  " + (((player.DamageScale * combat.TalentDamageScale) - 1f) * 100f).ToString("0") + "%\n"
				+ "Damage reduction  " + (Time.time < player.braceUntil ? "30%" : "0%") + "\n"
				+ "Attack interval  " + (((Time.time < player.hasteUntil ? 1.8f : 2f) / combat.TalentAttackSpeed).ToString("0.00")) + " s\n"
				+ "Movement  " + (((controls.walking ? controls.walkSpeed : controls.runSpeed) * player.MoveScale).ToString("0.0")) + " m/s";
		}
		if (!mp) return;
		// The label is 42 units tall to fit two lines when HammererRows is above zero and 26
		// otherwise; its text is rewritten only in the two-line case.
		mp.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical,
			combat.HammererRows > 0 ? 42f : 26f);
		if (combat.HammererRows > 0) {
			mp.text = "<size=11>Mana " + Mathf.CeilToInt(combat.mana).ToString() + " / 100\nRage "
				+ Mathf.FloorToInt(combat.rage).ToString() + " / 100</size>";
		}
	}
	public bool BoatMarkerVisible { get { return boatMarker && boatMarker.gameObject.activeSelf; } }
	public Vector2 BoatMarkerPosition { get { return boatMarker ? boatMarker.anchoredPosition : Vector2.zero; } }
	/// <summary>
	/// Works out the marker's target position straight from the boat's world position, separately
	/// from UpdateBoatMarker, so it can be compared with BoatMarkerPosition; it is zero when there
	/// is no MapBoat.
	/// </summary>
	public Vector2 BoatMarkerExpected {
		get {
			if (!controls.vehicles.MapBoat) return Vector2.zero;
			// RegionalPosition is scaled by the map image size to get pixels, so a region position
			// of (0.25, 0.5) on an 800×600 image gives (200, 300).
			return Vector2.Scale(RegionalPosition(controls.vehicles.MapBoat.transform.position), regionImage.sizeDelta);
		}
	}
	void BuildBoatMarker() {
		boatMarker = Rect(regionImage, "Your saved skiff", 0f, 0f, 24f, 24f);
		Graphic icon = boatMarker.gameObject.AddComponent<TravelSkiffMarker>();
		icon.color = new Color(.38f, .93f, 1f);
		icon.raycastTarget = false;
		Outline outline = boatMarker.gameObject.AddComponent<Outline>();
		outline.effectColor = new Color(.02f, .08f, .1f, 1f); outline.effectDistance = new Vector2(2f, -2f);
		// Moving the new marker to regionMarker's current index pushes regionMarker one place
		// later, so the region marker draws above the skiff.
		boatMarker.SetSiblingIndex(regionMarker.GetSiblingIndex());
		boatMarker.gameObject.SetActive(false);
		boatPosition = Text(worldMap, "No skiff summoned", 850f, 160f, 270f, 98f, 16f,
			TextAlignmentOptions.TopLeft);
		boatPosition.textWrappingMode = TextWrappingModes.Normal;
	}
	/// <summary>
	/// Hides the marker and resets the caption when there is no vehicles component, no MapBoat, or
	/// the boat is inactive in the hierarchy. The second coordinate is flipped, so a region y of
	/// 0.25 is shown as "75.0", next to the distance to the hero in whole metres.
	/// </summary>
	void UpdateBoatMarker() {
		if (!boatMarker) return;
		TravelBoat boat = controls.vehicles ? controls.vehicles.MapBoat : null;
		bool exists = boat && boat.gameObject.activeInHierarchy;
		boatMarker.gameObject.SetActive(exists);
		if (!exists) { boatPosition.text = "No skiff summoned"; return; }
		Vector2 region = RegionalPosition(boat.transform.position);
		boatMarker.anchoredPosition = Vector2.Scale(region, regionImage.sizeDelta);
		boatPosition.text = "YOUR SKIFF · cyan boat\n" + (boat.Piloted ? "Underway" : "Moored")
			+ " · " + Vector3.Distance(controls.Hero.position, boat.transform.position).ToString("F0")
			+ " m away\n" + (region.x * 100f).ToString("F1") + " / " + ((1f - region.y) * 100f).ToString("F1");
	}
	/// <summary>
	/// The viewport is invisible but keeps raycastTarget so scroll-wheel and drag input reach its
	/// ScrollRect, and its RectMask2D clips the text. The text's top-left pivot makes it grow
	/// downward as lines are added. chatLines is seeded from log only when it is empty.
	/// </summary>
	void BuildChatLog(RectTransform parent) {
		// The transparent viewport owns the scissor.
		Image viewport = Fill(parent, "Chat viewport", 155f, 84f, 282f, 94f, Color.clear);
		viewport.raycastTarget = true;
		RectTransform viewportRect = viewport.rectTransform;
		viewport.gameObject.AddComponent<RectMask2D>();
		chatScroll = viewport.gameObject.AddComponent<ScrollRect>();
		chatScroll.viewport = viewportRect;
		chatScroll.horizontal = false; chatScroll.vertical = true;
		chatScroll.scrollSensitivity = 22f;
		chatScroll.movementType = ScrollRect.MovementType.Clamped;
		chat = Text(viewportRect, "", 0f, 0f, 282f, 94f, 14f, TextAlignmentOptions.TopLeft,
			TextColor, new Vector2(0f, 1f));
		chatContent = chat.rectTransform;
		chatContent.pivot = new Vector2(0f, 1f);
		chatScroll.content = chatContent;
		chat.textWrappingMode = TextWrappingModes.Normal;
		chat.overflowMode = TextOverflowModes.Overflow;
		chat.raycastTarget = false;
		if (chatLines.Count == 0) chatLines.AddRange(log.Split('\n'));
		RefreshChatLog(true, 0f);
	}
	/// Append one chat line, keeping the log bounded.
	void AppendChatLine(string value) {
		// The view follows new lines when there is no scroll view yet, when the content fits the
		// viewport within 1 unit, or when the reader is within 2% of the bottom. Otherwise the
		// current top offset is kept so that reading history is not disturbed.
		bool followBottom = !chatScroll || chatContent.rect.height <= chatScroll.viewport.rect.height + 1f
			|| chatScroll.verticalNormalizedPosition <= 0.02f;
		float previousTop = chatContent ? chatContent.anchoredPosition.y : 0f;
		if (chatLines.Count == 0 && !string.IsNullOrEmpty(log)) chatLines.AddRange(log.Split('\n'));
		// Angle brackets are swapped for look-alike characters so a line cannot inject TextMeshPro
		// rich-text tags. Longer lines are cut to 2000 characters plus an ellipsis.
		string safe = (value ?? "").Replace("<", "‹").Replace(">", "›");
		if (safe.Length > 2000) safe = safe.Substring(0, 2000) + "…";
		chatLines.Add(safe);
		while (chatLines.Count > 100) chatLines.RemoveAt(0);
		// After the 100-line cap, the oldest lines are dropped until the total is at most 16000
		// characters, but the newest line always stays.
		while (chatLines.Count > 1 && System.Linq.Enumerable.Sum(chatLines, s => s.Length) > 16000)
			chatLines.RemoveAt(0);
		log = string.Join("\n", chatLines);
		RefreshChatLog(followBottom, previousTop);
	}
	/// <summary>
	/// Content height is TextMeshPro's preferred height at viewport width plus 4, and never less
	/// than the viewport, so the scroll range is never negative. ForceUpdateCanvases refreshes the
	/// rects before the scroll position is set. Following sets the normalized position to 0, which
	/// is the bottom. Otherwise the old top offset is clamped to the new range: content 500,
	/// viewport 94 and previousTop 450 give 406.
	/// </summary>
	void RefreshChatLog(bool follow, float previousTop) {
		if (!chat || !chatScroll) return;
		chat.text = string.Join("\n", chatLines);
		float preferred = Mathf.Max(chatScroll.viewport.rect.height,
			chat.GetPreferredValues(chat.text, chatScroll.viewport.rect.width, 100000f).y + 4f);
		chatContent.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, preferred);
		Canvas.ForceUpdateCanvases();
		if (follow) {
			chatScroll.StopMovement();
			chatScroll.verticalNormalizedPosition = 0f;
		} else {
			Vector2 p = chatContent.anchoredPosition;
			p.y = Mathf.Clamp(previousTop, 0f, Mathf.Max(0f, preferred - chatScroll.viewport.rect.height));
			chatContent.anchoredPosition = p;
		}
	}
	public bool CoreOpen { get { return coreWindow && coreWindow.gameObject.activeSelf; } }
	/// <summary>
	/// Reads the static current instance, so it is false when none exists, and true if an auxiliary
	/// window, the main window or the world map is showing.
	/// </summary>
	public static bool MenuOpen {
		get {
			return current &&
				(current.AuxiliaryOpen ||
				(current.window && current.window.gameObject.activeSelf) ||
				(current.worldMap && current.worldMap.gameObject.activeSelf));
		}
	}
	/// <summary>
	/// A missing catalog throws, but a save that is malformed or parses to null becomes a fresh
	/// TalentPlan. Normalize then fits the plan to the catalog.
	/// </summary>
	void BuildCoreMenus() {
		TextAsset catalogText = Resources.Load<TextAsset>("CoreMenus/v01/talent-catalog");
		if (!catalogText) throw new System.InvalidOperationException("Talent wiki catalog missing");
		talentCatalog = JsonUtility.FromJson<TalentCatalog>(catalogText.text);
		try { talentPlan = JsonUtility.FromJson<TalentPlan>(PlayerPrefs.GetString(TalentSaveKey, "")); }
		catch { talentPlan = null; }
		if (talentPlan == null) talentPlan = new TalentPlan();
		talentPlan.Normalize(talentCatalog);
		coreWindow = AuxiliaryWindow("Rune-etched game journal", 0f, 26f, 1040f, 674f, Vector2.one * .5f);
		coreTitle = Text(coreWindow, "VIKING", 300f, 635f, 540f, 36f, 24f, TextAlignmentOptions.Left, Gold);
		Button(coreWindow, "Close · Esc", 942f, 635f, 145f, 31f, CloseAuxiliary);
		string[] names = { "Character · C", "Spellbook · P", "Talents · N", "Quests · L", "Social · O", "Controls" };
		// Copying i into section gives each click handler its own index. Passing toggle false
		// means a tab click never closes the journal.
		for (int i = 0; i < names.Length; i++) { int section = i; Button(coreWindow, names[i], 99f + i * 168f, 588f, 157f, 31f, () => OpenCore(section, false)); }
		coreBody = Rect(coreWindow, "Journal contents", 0f, 0f, 1040f, 550f);
		coreBody.pivot = Vector2.zero; coreFooter = Text(coreWindow, "", 520f, 20f, 986f, 24f, 12f, TextAlignmentOptions.Center, Silver);
		coreWindow.gameObject.SetActive(false);
	}
	/// <summary>
	/// Body RectTransforms are removed from blocks before their objects go. Destroy takes effect
	/// only at frame end, so children are deactivated first to hide the old page right away. The
	/// detail references are nulled so SetCoreDetail does nothing until a page builds a new panel.
	/// </summary>
	void ClearCore() {
		foreach (RectTransform retained in coreBody.GetComponentsInChildren<RectTransform>()) blocks.Remove(retained);
		for (int i = coreBody.childCount - 1; i >= 0; i--) {
			GameObject child = coreBody.GetChild(i).gameObject;
			child.SetActive(false);
			Destroy(child);
		}
		coreDetail = null; coreDetailScroll = null;
	}
	/// <summary>
	/// Pressing a section's key while that section is already open closes the journal. The main
	/// window and world map are hidden in every case. specPicker resets to -1, and the window is
	/// moved last so it draws on top.
	/// </summary>
	public void OpenCore(int section, bool toggle = true) {
		bool close = toggle && CoreOpen && CoreSection == section;
		CloseAuxiliary();
		window.gameObject.SetActive(false); worldMap.gameObject.SetActive(false);
		if (close) return;
		CoreSection = section; specPicker = -1;
		ArrangeActionBarSpellbook(); coreWindow.gameObject.SetActive(true); coreWindow.SetAsLastSibling(); RenderCore();
	}
	/// <summary>
	/// When connected to the realm, only SaveRealmTalentPlan runs. Offline, the plan is written to
	/// PlayerPrefs and flushed, and a ready combat preview is resynced.
	/// </summary>
	void SaveTalentPlan() {
		talentPlan.Normalize(talentCatalog);
		if (realm && realm.Connected) { SaveRealmTalentPlan(); return; }
		PlayerPrefs.SetString(TalentSaveKey, JsonUtility.ToJson(talentPlan)); PlayerPrefs.Save();
		if (combatPreview && combatPreview.Ready) combatPreview.SyncTalents(true);
	}
	/// <summary>
	/// Online, changes need a known, living self whose combatUntil has passed in server time, and a
	/// preview that is not busy. Offline, they are allowed without a ready preview or when it
	/// reports CanChangeTalents.
	/// </summary>
	bool MayChangeTalents() {
		if (realm && realm.Connected) {
			bool safe = realm.Self != null && realm.Self.hp > 0f && realm.Self.combatUntil <= realm.ServerNow
				&& (!combatPreview || !combatPreview.Busy);
			if (!safe) Notify("Leave combat and finish casting before changing talents");
			return safe;
		}
		if (!combatPreview || !combatPreview.Ready || combatPreview.CanChangeTalents) return true;
		Notify("Leave combat and finish your cast before changing talents"); return false;
	}
	/// <summary>
	/// Online, the level is always refused; offline it is saved, and the page is redrawn only while
	/// the talent section (2) is showing.
	/// </summary>
	public void SetTalentLevel(int level) {
		if (realm && realm.Connected) { Notify("Realm level comes from your saved character progression"); return; }
		if (!MayChangeTalents()) return;
		talentPlan.level = level; SaveTalentPlan(); if (CoreOpen && CoreSection == 2) RenderCore();
	}
	/// <summary>
	/// A rejected choice saves and redraws nothing. An accepted one also closes the spec picker.
	/// </summary>
	public bool ChooseTalentSpec(int slot, int spec) {
		if (!MayChangeTalents()) return false;
		bool accepted = talentPlan.SetSpecialization(talentCatalog, slot, spec);
		if (accepted) { SaveTalentPlan(); specPicker = -1; RenderCore(); }
		return accepted;
	}
	public bool ChooseTalent(int row, int slot) {
		if (!MayChangeTalents()) return false;
		bool accepted = talentPlan.Select(talentCatalog, row, slot);
		if (accepted) { SaveTalentPlan(); RenderCore(); ShowTalent(row, slot); }
		return accepted;
	}
	/// <summary>
	/// Titles clamp the section to 0..5, and the switch sends every other value, negatives
	/// included, to the controls page.
	/// </summary>
	void RenderCore() {
		ClearCore();
		string[] titles = { "VIKING · CHARACTER", "SPELLBOOK", "TALENT PATHS", "QUEST JOURNAL", "COMPANIONS", "CONTROLS & JOURNEY" };
		coreTitle.text = titles[Mathf.Clamp(CoreSection, 0, 5)];
		coreFooter.text = CoreSection == 2
			? "Viking + Thor talents drive combat · other gods remain planners · trials, trainers and respec fees waived for testing."
			: "B bags   ·   C character   ·   P spellbook   ·   N talents   ·   L quests   ·   M atlas   ·   O social";
		switch (CoreSection) {
			case 0: CharacterPage(); break;
			case 1: SpellPage(); break;
			case 2: TalentPage(); break;
			case 3: QuestPage(); break;
			case 4: SocialPage(); break;
			default: ControlsPage(); break;
		}
	}
	/// <summary>
	/// The size argument is applied after creation, together with wrapping and overflow, so long
	/// text runs past its box.
	/// </summary>
	TMP_Text BodyText(string text, float x, float y, float w, float h, float size = 16f, Color? color = null) {
		TMP_Text t = Text(coreBody, text, x, y, w, h, 16f, TextAlignmentOptions.TopLeft, color);
		t.fontSize = size; t.characterSpacing = 0f; t.textWrappingMode = TextWrappingModes.Normal; t.overflowMode = TextOverflowModes.Overflow;
		return t;
	}
	void Divider(float x, float y, float w) { Fill(coreBody, "Engraved divider", x, y, w, 1f, new Color(.38f,.40f,.42f,.7f)); }
	/// <summary>
	/// Same viewport, mask and content setup as the chat log, with content inset 12 units on each
	/// side and starting at the top-left.
	/// </summary>
	void CoreDetailPanel(float x, float y, float width, float height) {
		Image panel = Fill(coreBody, "Scrollable wiki description", x, y, width, height, new Color(.025f,.035f,.041f,.85f));
		panel.raycastTarget = true;
		RectTransform viewport = panel.rectTransform;
		viewport.gameObject.AddComponent<RectMask2D>();
		coreDetailScroll = viewport.gameObject.AddComponent<ScrollRect>();
		coreDetailScroll.viewport = viewport;
		coreDetailScroll.horizontal = false;
		coreDetailScroll.scrollSensitivity = 24f;
		coreDetailScroll.movementType = ScrollRect.MovementType.Clamped;
		RectTransform content = Rect(viewport, "Description content", 12f, -8f, width - 24f, height,
			new Vector2(0f, 1f));
		content.pivot = new Vector2(0f, 1f);
		coreDetailScroll.content = content;
		coreDetail = Text(content, "", 0f, 0f, width - 24f, height, 16f,
			TextAlignmentOptions.TopLeft, null, new Vector2(0f, 1f));
		coreDetail.rectTransform.pivot = new Vector2(0f, 1f);
		coreDetail.textWrappingMode = TextWrappingModes.Normal;
		coreDetail.overflowMode = TextOverflowModes.Overflow;
	}
	/// <summary>
	/// The text and scroll content both take the preferred height at the text's width plus 16.
	/// Normalized position 1 scrolls back to the top so each new description starts at its
	/// beginning.
	/// </summary>
	void SetCoreDetail(string value) {
		if (!coreDetail) return;
		coreDetail.text = value;
		if (coreDetailScroll) {
			float preferred = coreDetail.GetPreferredValues(value,
				coreDetail.rectTransform.sizeDelta.x, 10000f).y + 16f;
			coreDetail.rectTransform.SetSizeWithCurrentAnchors(
				RectTransform.Axis.Vertical, preferred);
			coreDetailScroll.content.SetSizeWithCurrentAnchors(
				RectTransform.Axis.Vertical, preferred);
			coreDetailScroll.verticalNormalizedPosition = 1f;
		}
	}
	/// <summary>
	/// Sprites are cached per resource path and recorded in owned. A missing texture gives a clear
	/// image and caches nothing, so later calls try to load it again.
	/// </summary>
	UnityEngine.UI.Image CoreIcon(Transform p, string path, float x, float y, float size) {
		Sprite sprite;
		if (!coreIcons.TryGetValue(path, out sprite)) {
			Texture2D texture = Resources.Load<Texture2D>(path);
			if (texture) { sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), Vector2.one * .5f); coreIcons[path] = sprite; owned.Add(sprite); }
		}
		Image image = Fill(p, "Wiki ability icon", x, y, size, size, sprite ? Color.white : Color.clear);
		image.sprite = sprite;
		return image;
	}
	void CharacterPage() { EquipmentPage(); }
	void RefreshCharacter() { RefreshEquipmentStats(); }
	void SpellPage() {
		if (!combatPreview || !combatPreview.Ready) {
			BodyText("The ability preview is not active in this scene.", 520f, 390f, 870f, 100f); return;
		}
		Button(coreBody, "Choose talents · N", 174f, 513f, 270f, 34f, () => OpenCore(2, false));
		Text(coreBody, "Level " + combatPreview.TalentLevel.ToString() + " · learned abilities",
			462f, 513f, 270f, 34f, 14f, TextAlignmentOptions.Center);
		StudyAbility[] spells = combatPreview.LearnedAbilities;
		Text(coreBody, "VIKING + YOUR SELECTED ACTIVE TALENTS", 320f, 474f, 585f, 30f, 15f,
			TextAlignmentOptions.Center, Gold);
		for (int i = 0; i < spells.Length; i++) {
			StudyAbility spell = spells[i];
			// Ten rows per column: index 13 is page 1, row 3, at x 459, y 319.
			int page = i / 10, row = i % 10; float x = 174f + page * 285f, y = 433f - row * 38f;
			// The lambda captures the per-iteration spell local, so each row shows its own
			// ability.
			Button row8 = Button(coreBody, "", x, y, 268f, 32f, () => ShowSpell(spell));
			combatPreview.BindSpellbookDrag(row8, spell);
			var icon = CoreIcon(row8.transform, "CombatStudy/v01/Icons/" + spell.icon, -112f, 0f, 28f).rectTransform;
			icon.anchorMin = icon.anchorMax = Vector2.one * .5f;
			Text(row8.transform, spell.name, 18f, 0f, 220f, 28f, 13f, TextAlignmentOptions.Left, Gold, Vector2.one * .5f);
		}
		coreFooter.text = "Unlock action bars below · drag spells onto either row · drag slots to swap · right-click an unlocked slot to clear";
		CoreDetailPanel(831f, 294f, 338f, 406f);
		Button(coreBody, "Use selected ability", 831f, 66f, 319f, 36f, () => {
			if (spellChoice != null) combatPreview.TryCast(spellChoice);
		});
		// The previous choice is kept only if it is still among the learned abilities; otherwise
		// the first one is shown.
		if (spellChoice == null || !System.Linq.Enumerable.Contains(spells, spellChoice)) spellChoice = spells[0];
		ShowSpell(spellChoice);
	}
	/// <summary>
	/// Range, cost and resource name come from combatPreview rather than the raw ability, so the
	/// description follows the current talents.
	/// </summary>
	void ShowSpell(StudyAbility a) {
		spellChoice = a;
		SetCoreDetail("<color=#d9b56e>" + a.name + "</color>\n" + a.family + " · " + a.target
			+ "\n\n" + a.wiki + combatPreview.TalentNotes(a)
			+ "\n\n<color=#d9b56e>Tab-target preview</color>\n" + a.adaptation
			+ "\n\nRange " + combatPreview.AbilityRange(a).ToString() + " m  ·  Cast " + a.cast.ToString()
			+ " s\nCooldown " + a.cooldown.ToString() + " s  ·  Cost " + combatPreview.AbilityCost(a).ToString()
			+ " " + combatPreview.ResourceName(a));
	}
}
}
