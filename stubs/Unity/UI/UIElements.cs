// Stand-in for UnityEngine.UIElements (Unity engine): src only imports the namespace, so it holds its root element type alone.
namespace UnityEngine.UIElements
{
    public partial class VisualElement { }
}
