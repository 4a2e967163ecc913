/*
 * Holds a combatant's health, shield and timed effects, each stored as an expiry time compared
 * with Time.time. Hit resolves damage in a fixed order: avoidance, charge bonus, brace, tether
 * split, shield, then health. It reports floating text, talent shocks, survival checks and deaths
 * back to StudyCombat. Update zeroes shield and shock stacks once their timers lapse.
 */
namespace MeldeMex.LorbeVia.RegionV7.CombatV1;
using UnityEngine;
using System.Collections.Generic;

public sealed class StudyUnit : MonoBehaviour {
    public StudyCombat combat;
    public string displayName;
    public bool friendly, player;
    public float health = 180f, maxHealth = 180f, radius = .7f, environmentMoveScale = 1f;
    public bool invulnerable;
    public float shield, shieldUntil, combatUntil;
    public float guardUntil, braceUntil, warCryUntil, beltUntil, hasteUntil, speedUntil;
    public float dodgeUntil, slowUntil, shockUntil, electrifiedUntil, chargedUntil, blessingUntil;
    public float immuneUntil, warmUntil, slowImmuneUntil, tetherUntil;
    public StudyUnit tether;
    public bool stormShield, overcharged, chargedShocks;
    public int shock;
    public int hitsTaken, hitsDealt;
    public float totalDamage, totalHealing, lastHit, deathTime;
    /// <summary>
    /// Clears buffs and flags but keeps the slow, shock, electrified, warm and slow-immunity timers
    /// and the shock stacks.
    /// </summary>
    public void ClearTalentEffects(){stormShield=overcharged=chargedShocks=false;shield=0;guardUntil=braceUntil=warCryUntil=beltUntil=hasteUntil=speedUntil=dodgeUntil=chargedUntil=blessingUntil=immuneUntil=tetherUntil=0;}
    public bool Alive => health > 0f;
    public Vector3 Aim => transform.position + Vector3.up * (player ? 1.05f : .7f);
    /// <summary>
    /// The two bonuses multiply; with both active, 1.08 × 1.25 = 1.35.
    /// </summary>
    public float DamageScale => (Time.time < warCryUntil ? 1.08f : 1f) * (Time.time < beltUntil ? 1.25f : 1f);
    /// <summary>
    /// Slow applies only after slowImmuneUntil has passed. Slowed with tailwind, the result is 1 ×
    /// .55 × 1.3 = .715.
    /// </summary>
    public float MoveScale => environmentMoveScale * (Time.time < slowUntil && Time.time > slowImmuneUntil ? .55f : 1f) * (Time.time < speedUntil ? 1.3f : 1f);
    public bool InCombat => Time.time < combatUntil;

    public void ResetVitals() {
        // Restores full health and zeroes every timer, including those ClearTalentEffects leaves.
        ClearTalentEffects();
        health = maxHealth; shield = 0; shock = 0; combatUntil = 0; deathTime = 0; lastHit = 0; invulnerable = false;
        guardUntil=braceUntil=warCryUntil=beltUntil=hasteUntil=speedUntil=dodgeUntil=slowUntil=shockUntil=electrifiedUntil=chargedUntil=blessingUntil=immuneUntil=warmUntil=slowImmuneUntil=tetherUntil=0;
    }
    void Update() { if (Time.time > shieldUntil) shield = 0; if (Time.time > shockUntil) shock = 0; }

    public float Hit(float raw, StudyUnit from, bool magic = false, bool split = false) {
        // Dead, invulnerable or non-positive hits deal and count nothing.
        if (!Alive || invulnerable || raw <= 0f) return 0;
        // Dodge, then guard, each cancel a whole hit and are used up; dodge is spent first.
        if (Time.time < dodgeUntil) { dodgeUntil = 0; combat.FloatText(this, "DODGE", Color.cyan); return 0; }
        if (Time.time < guardUntil) { guardUntil = 0; combat.FloatText(this, "BLOCK", Color.cyan); return 0; }
        if (magic && combat.AbsorbSpell(this)) { combat.FloatText(this, "GROUNDED", Color.cyan); return 0f; }
        // Split hits, the tether's share, never gain or spend the attacker's charge.
        bool charged = !split && from && (Time.time < from.chargedUntil || Time.time < from.blessingUntil);
        bool sparked = charged && from.chargedShocks;
        // Raw 20 from an overcharged attacker becomes 20 × 1.08 + 10 = 31.6. The charge timer
        // clears but a blessing stays.
        if (charged) { raw = raw * (from.overcharged ? 1.08f : 1f) + 10f; from.chargedUntil = 0; }
        float dealt = raw * (Time.time < braceUntil ? .7f : 1f);
        // Half of the braced damage goes to a live tethered partner; it passes split true, so the
        // share is not split again.
        if (!split && tether && tether.Alive && Time.time < tetherUntil) { float split_ = dealt * .5f; dealt -= split_; tether.Hit(split_, from, magic, true); }
        // 31.6 against a shield of 20 leaves 11.6 for health.
        float absorbed = Mathf.Min(shield, dealt);
        shield -= absorbed; dealt -= absorbed;
        // Storm shield fires once, when a hit empties the shield, shocking a hostile attacker.
        if (stormShield && absorbed > 0 && shield <= 0) { stormShield = false; if (from && !from.friendly) combat.ApplyTalentShock(from, 1); }
        if (sparked && !friendly) combat.ApplyTalentShock(this, 1);
        // When this returns true the player takes no health loss, but the shield change above
        // stands.
        if (player && combat.TrySurviveWithOdin(dealt)) return 0f;
        if (absorbed > 0f) combat.FloatText(this, "Shield −" + Mathf.RoundToInt(absorbed), new Color(.5f, .8f, 1f));
        health = Mathf.Max(0f, health - dealt);
        // Even a fully absorbed hit counts and keeps both sides in combat for 6 s.
        hitsTaken++; lastHit = Time.time; combatUntil = Time.time + 6f;
        if (from) { from.hitsDealt++; from.totalDamage += dealt; from.combatUntil = Time.time + 6f; }
        if (dealt > 0f) combat.FloatText(this, "−" + Mathf.RoundToInt(dealt), friendly ? new Color(1f, .5f, .4f) : new Color(1f, .82f, .35f));
        // OnKilled runs once per death, since later hits stop at the Alive check.
        if (!Alive) { deathTime = Time.time; combat.OnKilled(this); }
        return dealt;
    }
    public void Heal(float amount) {
        if (!Alive) return;
        // Healing is capped at missing health, and only the applied part counts.
        float applied = Mathf.Min(maxHealth - health, amount);
        health += applied; totalHealing += applied;
        if (applied > .1f) combat.FloatText(this, "+" + Mathf.RoundToInt(applied), new Color(.4f, 1f, .5f));
    }
    /// <summary>
    /// Amount and expiry each keep the larger value, so reapplying never weakens or shortens a
    /// shield.
    /// </summary>
    public void Shield(float amount, float seconds) { shield = Mathf.Max(shield, amount); shieldUntil = Mathf.Max(shieldUntil, Time.time + seconds); }
    /// <summary>
    /// Stacks cap at 3, and each application refreshes the 8 s timer for all of them.
    /// </summary>
    public void Shock() { shock = Mathf.Min(3, shock + 1); shockUntil = Time.time + 8f; }
    /// <summary>
    /// Lists active effects in a fixed order. The result is empty for a non-player with no effects.
    /// </summary>
    public string StatusText() {
        var parts = new List<string>();
        if (player) parts.Add("Rage " + Mathf.FloorToInt(combat.rage));
        if (shock > 0) parts.Add("Shock ×" + shock);
        if (Time.time < electrifiedUntil) parts.Add("Electrified");
        if (shield > 0) parts.Add("Shield " + Mathf.CeilToInt(shield));
        if (Time.time < guardUntil) parts.Add("Guard"); if (Time.time < braceUntil) parts.Add("Brace");
        if (Time.time < chargedUntil || Time.time < blessingUntil) parts.Add("Charged"); if (Time.time < hasteUntil) parts.Add("Haste");
        if (Time.time < speedUntil) parts.Add("Tailwind"); if (Time.time < warCryUntil) parts.Add("War cry"); if (Time.time < beltUntil) parts.Add("Megingjörð");
        if (Time.time < tetherUntil) parts.Add("Tethered");
        return string.Join(" · ", parts);
    }
}
