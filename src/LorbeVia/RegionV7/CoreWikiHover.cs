/*
 * Forwards each UI pointer-enter event to the assignable show callback, and does nothing while no
 * callback is set.
 */
using UnityEngine;

namespace MeldeMex.LorbeVia.RegionV7
{
    public sealed class CoreWikiHover : MonoBehaviour, UnityEngine.EventSystems.IPointerEnterHandler
    {
        public System.Action show;
        public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData data)
        {
            if (show != null) show();
        }
    }
}
