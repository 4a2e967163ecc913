/*
 * Serializable catalog and plan types for talents. TalentPlan holds a character level, up to three
 * chosen specializations, one slot choice per catalog row and three minor stat allocations. Each
 * edit method checks its input against the catalog and the current level and returns false without
 * changing anything if the input is invalid. Normalize repairs a loaded plan so that it fits the
 * catalog's sizes and the same rules.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using MeldeMex.LorbeVia.RegionV7.OnlineV1;

namespace MeldeMex.LorbeVia.RegionV7 {
[Serializable] public sealed class TalentOption {
    public string name, text, icon, row;
    public int level;
}
[Serializable] public sealed class TalentSpecialization {
    public string god, name;
    public string[] focus; public TalentOption[] options;
}
[Serializable] public sealed class TalentRow { public int level; public string row; }
[Serializable] public sealed class TalentCatalog {
    public string source;
    public int[] slotLevels; public TalentRow[] rows; public TalentSpecialization[] specializations;
}
[Serializable] public sealed class TalentPlan {
    public int level = 50;
    /// <summary>
    /// Example: level 9 gives 0 slots, levels 10–29 give 1, levels 30–49 give 2, and level 50 gives
    /// 3.
    /// </summary>
    public int UnlockedSlots => level < 10 ? 0 : level < 30 ? 1 : level < 50 ? 2 : 3;
    public int[] specializations = { 0, 1, -1 };
    /// <summary>
    /// The 15 entries are only a default; Normalize resizes this array to the catalog's row count.
    /// </summary>
    public int[] choices = Enumerable.Repeat(-1, 15).ToArray();
    public int[] minor = new int[3];
    /// <summary>
    /// Each level after 9 earns one point, minus one for every row unlocked at or below the level;
    /// e.g. level 20 with two such rows gives 11 − 2 = 9.
    /// </summary>
    public int MinorBudget(TalentCatalog c) =>
        Mathf.Max(0, level - 9) - c.rows.Count(r => r.level <= level);
    public int MinorRemaining(TalentCatalog c) => MinorBudget(c) - minor.Sum();
    public void Normalize(TalentCatalog c) {
        level = Mathf.Clamp(level, 1, 50);
        if (specializations == null || specializations.Length != 3)
            specializations = new[] { 0, 1, -1 };
        if (choices == null || choices.Length != c.rows.Length)
            choices = Enumerable.Repeat(-1, c.rows.Length).ToArray();
        if (minor == null || minor.Length != 3) minor = new int[3];
        // A slot is cleared if it is locked, out of range, or repeats a specialization an earlier
        // slot already holds, so the earliest duplicate is kept.
        for (int i = 0; i < 3; i++) if (i >= UnlockedSlots ||
                specializations[i] < -1 || specializations[i] >= c.specializations.Length ||
                specializations.Take(i).Contains(specializations[i])) specializations[i] = -1;
        // A row choice is dropped if the row is above the level, the slot is invalid or locked, or
        // the slot it names now has no specialization.
        for (int i = 0; i < choices.Length; i++) if (c.rows[i].level > level ||
                choices[i] < -1 || choices[i] >= UnlockedSlots ||
                (choices[i] >= 0 && specializations[choices[i]] < 0)) choices[i] = -1;
        for (int i = 0; i < 3; i++) minor[i] = Mathf.Max(0, minor[i]);
        // Overspending is taken back starting from the last stat, with each stat floored at zero,
        // until the remaining budget is no longer negative.
        for (int i = 2; i >= 0 && MinorRemaining(c) < 0; i--)
            minor[i] = Mathf.Max(0, minor[i] + MinorRemaining(c));
    }
    public bool SetSpecialization(TalentCatalog c, int slot, int spec) {
        if (slot < 0 || slot >= UnlockedSlots || spec < -1 ||
                spec >= c.specializations.Length || (spec >= 0 &&
                specializations.Where((_, i) => i != slot).Contains(spec))) return false;
        specializations[slot] = spec;
        // Row choices tied to this slot are cleared, since they belonged to the specialization it
        // held before.
        for (int i = 0; i < choices.Length; i++) if (choices[i] == slot) choices[i] = -1;
        return true;
    }
    public bool Select(TalentCatalog c, int row, int slot) {
        if (row < 0 || row >= choices.Length || slot < 0 || slot >= UnlockedSlots ||
                specializations[slot] < 0 || c.rows[row].level > level) return false;
        // Picking the slot the row already uses clears it, so repeated clicks toggle the choice.
        choices[row] = choices[row] == slot ? -1 : slot;
        return true;
    }
    public bool Allocate(TalentCatalog c, int stat, int amount) {
        // Only single-point steps are accepted; adding needs budget left and removing cannot take
        // a stat below zero.
        if (stat < 0 || stat >= 3 || (amount != 1 && amount != -1) ||
                (amount > 0 && MinorRemaining(c) == 0) || minor[stat] + amount < 0) return false;
        minor[stat] += amount;
        return true;
    }
}
}
