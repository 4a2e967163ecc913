// Stand-in for UnityEngine.GameObject.CreatePrimitive (Unity engine): a mesh, a renderer with the default material and the matching collider.
using System;

namespace UnityEngine
{
    public sealed partial class GameObject
    {
        private static Material s_DefaultMaterial;

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject go = new GameObject(type.ToString());
            Mesh mesh = PrimitiveMeshes.Get(type);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            // This stub always gives primitives the Universal Render Pipeline's Lit shader, unlike
            // Unity, which uses the active render pipeline's default material.
            if (!s_DefaultMaterial)
            {
                // The render pipeline's default lit material, shared by every primitive as in Unity.
                s_DefaultMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit"));
                s_DefaultMaterial.name = "Lit";
            }
            go.AddComponent<MeshRenderer>().sharedMaterial = s_DefaultMaterial;
            switch (type)
            {
                case PrimitiveType.Cube:
                    BoxCollider box = go.AddComponent<BoxCollider>();
                    box.center = Vector3.zero;
                    box.size = Vector3.one;
                    break;
                case PrimitiveType.Sphere:
                    go.AddComponent<SphereCollider>().radius = 0.5f;
                    break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder:
                    CapsuleCollider cap = go.AddComponent<CapsuleCollider>();
                    cap.radius = 0.5f;
                    cap.height = 2f;
                    break;
                default:
                    go.AddComponent<MeshCollider>().sharedMesh = mesh;
                    break;
            }
            return go;
        }
    }
}
