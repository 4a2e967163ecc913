/*
 * Declares serializable ability and catalog data records. StudyHover turns pointer enter and exit
 * events into its enter and exit callbacks, and calls each one only when it is set.
 */
namespace MeldeMex.LorbeVia.RegionV7.CombatV1;
using System; using System.Collections;
using System.Collections.Generic; using System.IO; using System.Linq;
using UnityEngine; using UnityEngine.EventSystems; using UnityEngine.UI;
using TMPro; using Colyseus;
[Serializable] public sealed class StudyAbility { public string id, name, wiki, family, icon, target, adaptation, tuning; public int level; public float range, cooldown, cast, cost; }
[Serializable] public sealed class StudyCatalog { public string source, sourceArchive; public StudyAbility[] abilities; }
public sealed class StudyHover:MonoBehaviour,IPointerEnterHandler,IPointerExitHandler{public Action enter,exit;public void OnPointerEnter(PointerEventData e){enter?.Invoke();}public void OnPointerExit(PointerEventData e){exit?.Invoke();}}
