// Stand-in for UnityEngine.Resources (Unity engine): a ScriptableObject asset whose file holds JSON gets its fields from it.
namespace UnityEngine
{
    public static partial class Resources
    {
        static partial void FillFromJson(ScriptableObject so, string json)
        {
            JsonUtility.FromJsonOverwrite(json, so);
            FillReferences(so, json);
        }
    }
}
