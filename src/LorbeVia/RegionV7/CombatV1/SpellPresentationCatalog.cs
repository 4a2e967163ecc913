/*
 * Serializable shapes for a revisioned list of spell presentation entries, each with text fields
 * and a scale defaulting to one.
 */
using System;
using UnityEngine;

namespace MeldeMex.LorbeVia.RegionV7.CombatV1 {
[Serializable] public sealed class SpellPresentationEntry {
 public string id,name,family,path,kind,description,wiki;
 public float scale=1;
}
[Serializable] public sealed class SpellPresentationCatalog {
 public string revision; public SpellPresentationEntry[] entries;
}
}
