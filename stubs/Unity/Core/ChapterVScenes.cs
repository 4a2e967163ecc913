// Stand-in for UnityEngine.SceneManagement.SceneManager (Unity engine): the host registers a scene under a name other than its file's.
using System;

namespace UnityEngine.SceneManagement
{
    public static partial class SceneManager
    {
        // Loading by either the name or the path builds the one scene, whose Scene.path reads as the path.
        public static void Register(string name, string path, Action build)
        {
            Entry existing = s_Registry.Find(e => e.Path == path);
            if (existing != null)
            {
                existing.Name = name;
                existing.Build = build;
                return;
            }
            s_Registry.Add(new Entry { Name = name, Path = path, BuildIndex = s_Registry.Count, Build = build });
        }
    }
}
