/*
 * Serializable layout record: a version number, a family string and slot names.
 */
namespace MeldeMex.LorbeVia.RegionV7.CombatV1
{

/// <summary>Serializable v1 action-bar layout.</summary>
[System.Serializable]
public sealed class ActionBarLayout
{
    public int version = 1;
    public string family;
    public string[] slots;
}
}
