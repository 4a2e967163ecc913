/*
 * Maps item ids to fixed definitions (name, slot, rarity 0–3 and power, vigor and armor bonuses)
 * and turns them into display names, colors and descriptions. Every lookup goes through TryGet,
 * which treats null as an empty id. Unknown ids fall back to the raw id as the name, the first
 * rarity color and a placeholder description. An empty slot marks a non-equippable material, which
 * in this table is only the guardian essence.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MeldeMex
{
    /// <summary>Static item definitions. Player progress stores only the item
    /// identifier and quantity.</summary>
    public static class ItemCatalog
    {
        /// <summary>
        /// Describe shows power as a percentage and vigor and armor as flat numbers.
        /// </summary>
        public struct Def { public string name, slot; public int rarity, power, vigor, armor; }
        /// <summary>
        /// These arrays are indexed by rarity and hold four entries each, matching the 0–3 values
        /// in the table.
        /// </summary>
        public static readonly string[] RarityNames={"Comum","Incomum","Raro","Épico"};
        public static readonly Color[] RarityColors={new Color(.86f,.85f,.82f),new Color(.38f,.95f,.42f),new Color(.32f,.62f,1f),new Color(.78f,.42f,1f)};
        public static readonly string[] Slots={"weapon","armor","trinket"};
        /// <summary>
        /// Stat arguments default to 0, so a weapon passes only power, as in rune_wand with rarity
        /// 1 and power 18.
        /// </summary>
        static Def D(string name,string slot,int rarity,int power=0,int vigor=0,int armor=0)=>new(){name=name,slot=slot,rarity=rarity,power=power,vigor=vigor,armor=armor};
        static readonly Dictionary<string,Def> defs=new()
        {
            {"guardian_essence",D("Essência de guardião","",0)},
            {"apprentice_staff",D("Cajado de aprendiz","weapon",0,8)},
            {"rune_wand",D("Varinha rúnica","weapon",1,18)},
            {"dragon_staff",D("Cajado do dragão","weapon",2,35)},
            {"soul_scepter",D("Cetro das almas","weapon",3,55)},
            {"leather_tunic",D("Túnica de couro","armor",0,0,5,10)},
            {"chain_mail",D("Cota de malha","armor",1,0,10,25)},
            {"dragon_scale",D("Armadura de escamas","armor",2,0,25,45)},
            {"titan_plate",D("Placas do titã","armor",3,0,40,70)},
            {"copper_ring",D("Anel de cobre","trinket",0,3,5,0)},
            {"essence_amulet",D("Amuleto de essência","trinket",1,6,15,0)},
            {"cyclops_eye",D("Olho do ciclope","trinket",2,15,25,0)},
            {"storm_heart",D("Coração da tempestade","trinket",3,25,40,0)},
        };

        public static bool TryGet(string id, out Def def){return defs.TryGetValue(id??"",out def);}
        /// <summary>
        /// An item is equippable only if its id is known and its slot is non-empty.
        /// </summary>
        public static bool Equippable(string id){return TryGet(id,out var d)&&d.slot!="";}
        public static string Name(string id){return TryGet(id,out var d)?d.name:id;}
        /// <summary>
        /// Any other slot string, including the empty material slot, is labeled as material.
        /// </summary>
        public static string SlotName(string slot){return slot=="weapon"?"Arma":slot=="armor"?"Armadura":slot=="trinket"?"Amuleto":"Material";}
        /// <summary>
        /// The guardian essence gets its own fixed color instead of a rarity color; other items
        /// clamp rarity into the array's range.
        /// </summary>
        public static Color Tint(string id){if(id=="guardian_essence")return new Color(.3f,.78f,1f);
            return TryGet(id,out var d)?RarityColors[Mathf.Clamp(d.rarity,0,3)]:RarityColors[0];}
        static string Hex(Color c)=>"#"+ColorUtility.ToHtmlStringRGB(c);
        public static string ColoredName(string id)=>$"<color={Hex(Tint(id))}>{Name(id)}</color>";
        public static string Describe(string id)
        {
            if(!TryGet(id,out var d))return"Item ainda sem descrição.";
            if(d.slot=="")return"Energia concentrada deixada por um guardião derrotado. Material para o vendedor.";
            var stats=new List<string>();
            if(d.power>0)stats.Add($"+{d.power}% poder");
            if(d.vigor>0)stats.Add($"+{d.vigor} vigor");
            if(d.armor>0)stats.Add($"{d.armor} armadura");
            // Zero stats are omitted. For chain_mail this gives the rarity tag, the armor slot
            // name and "+10 vigor   25 armadura".
            return $"<color={Hex(RarityColors[d.rarity])}>{RarityNames[d.rarity]}</color>  ·  {SlotName(d.slot)}  ·  "+string.Join("   ",stats);
        }
    }
}
