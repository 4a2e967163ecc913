// Stand-in for UnityEngine.GameObject (Unity engine): component searches inside a prefab asset.
namespace UnityEngine
{
    public partial class GameObject
    {
        // A prefab asset is never active in a scene, yet its own active objects are searched as Unity does
        // (prefab.GetComponentInChildren<MeshFilter>()); in a scene this is activeInHierarchy.
        internal bool ActiveForSearch
        {
            get
            {
                if (!m_IsAsset) return activeInHierarchy;
                if (m_Destroyed || !m_ActiveSelf) return false;
                Transform p = transform.m_Parent;
                return p == null || p.m_GameObject.ActiveForSearch;
            }
        }
    }
}
