// Stand-in for UnityEngine (Unity engine): the inspector and scripting attributes src puts on its members, written from src's calls.
using System;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public partial class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public partial class SerializeReference : Attribute { }

    public partial class PropertyAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public partial class HeaderAttribute : PropertyAttribute
    {
        public readonly string header;
        public HeaderAttribute(string header) { this.header = header; }
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = true)]
    public partial class TooltipAttribute : PropertyAttribute
    {
        public readonly string tooltip;
        public TooltipAttribute(string tooltip) { this.tooltip = tooltip; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public partial class RangeAttribute : PropertyAttribute
    {
        public readonly float min;
        public readonly float max;
        public RangeAttribute(float min, float max) { this.min = min; this.max = max; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public partial class MinAttribute : PropertyAttribute
    {
        public readonly float min;
        public MinAttribute(float min) { this.min = min; }
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = true)]
    public partial class SpaceAttribute : PropertyAttribute
    {
        public readonly float height;
        /// <summary>
        /// Unity also defaults the height to 8, but it has a second constructor that takes the
        /// height, which this stub lacks.
        /// </summary>
        public SpaceAttribute() { height = 8f; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public partial class ColorUsageAttribute : PropertyAttribute
    {
        public readonly bool showAlpha;
        public readonly bool hdr;
        /// <summary>
        /// Unity also has a constructor that takes only showAlpha, while this stub needs both
        /// arguments.
        /// </summary>
        public ColorUsageAttribute(bool showAlpha, bool hdr) { this.showAlpha = showAlpha; this.hdr = hdr; }
    }

    // The engine adds the named components along with the one carrying this (AddComponent honours it).
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public partial class RequireComponent : Attribute
    {
        public Type m_Type0;
        public Type m_Type1;
        /// <summary>
        /// Unity has a three-type constructor that fills this field. This stub has no such
        /// constructor, so the field always stays null.
        /// </summary>
        public Type m_Type2;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; }
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public partial class DisallowMultipleComponent : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public partial class ExecuteAlways : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public partial class ExecuteInEditMode : Attribute { }

    // The player loop orders messages by this value (lower first).
    [AttributeUsage(AttributeTargets.Class)]
    public partial class DefaultExecutionOrder : Attribute
    {
        public int order { get; private set; }
        public DefaultExecutionOrder(int order) { this.order = order; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public partial class AddComponentMenu : Attribute
    {
        public string componentMenu { get; private set; }
        public AddComponentMenu(string menuName) { componentMenu = menuName; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public partial class CreateAssetMenuAttribute : Attribute
    {
        /// <summary>
        /// Unity's attribute also has fileName and order, and this stub keeps only menuName.
        /// </summary>
        public string menuName { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public partial class ContextMenu : Attribute
    {
        public readonly string menuItem;
        public ContextMenu(string itemName) { menuItem = itemName; }
    }

    public enum RuntimeInitializeLoadType
    {
        AfterSceneLoad = 0,
        BeforeSceneLoad = 1,
        AfterAssembliesLoaded = 2,
        BeforeSplashScreen = 3,
        SubsystemRegistration = 4
    }

    // HostLoop.RunInitializeHooks calls the static methods carrying this, by load type.
    [AttributeUsage(AttributeTargets.Method)]
    public partial class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeLoadType loadType { get; private set; }
        public RuntimeInitializeOnLoadMethodAttribute() { loadType = RuntimeInitializeLoadType.AfterSceneLoad; }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
    }
}

namespace UnityEngine.Scripting
{
    [AttributeUsage(AttributeTargets.All)]
    public partial class PreserveAttribute : Attribute { }
}
