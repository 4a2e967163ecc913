// Stand-in for UnityEngine.Graphics, UnityEngine.Rendering.CommandBuffer and UnityEngine.AssetBundle (Unity engine): draw calls accepted, nothing drawn.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static partial class Graphics
    {
        // Instanced draws last one frame and are not kept; the arguments are checked as Unity checks them.
        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices, int count = -1, MaterialPropertyBlock properties = null,
            ShadowCastingMode castShadows = ShadowCastingMode.On, bool receiveShadows = true, int layer = 0, Camera camera = null, LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes)
        {
            // Unity throws when the material's enableInstancing is off; this stub never checks
            // that flag.
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            if (material == null) throw new ArgumentNullException(nameof(material));
            if (matrices == null) throw new ArgumentNullException(nameof(matrices));
            if (count < 0) count = matrices.Length;
            if (count > 1023 || count > matrices.Length) throw new ArgumentOutOfRangeException(nameof(count), "Count must be in the range of 0 to 1023 and no more than the matrices.");
            if (submeshIndex < 0 || submeshIndex >= mesh.subMeshCount) throw new ArgumentOutOfRangeException(nameof(submeshIndex));
        }

        /// <summary>
        /// Nothing is copied here, so dest keeps its contents, where Unity draws source into it.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
        }

        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass = -1)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            if (mat == null) throw new ArgumentNullException(nameof(mat));
        }
    }

    public sealed partial class AssetBundle : Object
    {
        static readonly List<AssetBundle> loaded = new List<AssetBundle>();
        string path;

        AssetBundle() { }

        // A bundle file can be opened, but its packed assets are not decoded here, so loading an asset finds nothing.
        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path))
            {
                Debug.LogError("Unable to open archive file: " + path);
                return null;
            }
            // Any existing file is taken as a bundle, and the same file can be opened twice; Unity
            // returns null for a file that is not a bundle or whose bundle is already loaded.
            var b = new AssetBundle { path = path, name = Path.GetFileName(path) };
            loaded.Add(b);
            return b;
        }

        public T LoadAsset<T>(string name) where T : Object => null;

        public void Unload(bool unloadAllLoadedObjects)
        {
            loaded.Remove(this);
            Object.Destroy(this);
        }
    }
}

namespace UnityEngine.Rendering
{
    public partial struct RenderTargetIdentifier
    {
        readonly BuiltinRenderTextureType type;
        readonly int nameID;
        readonly Texture texture;

        public RenderTargetIdentifier(BuiltinRenderTextureType type)
        {
            this.type = type;
            nameID = -1;
            texture = null;
        }

        public RenderTargetIdentifier(int nameID)
        {
            type = BuiltinRenderTextureType.None;
            this.nameID = nameID;
            texture = null;
        }

        public RenderTargetIdentifier(Texture tex)
        {
            type = BuiltinRenderTextureType.None;
            nameID = -1;
            texture = tex;
        }

        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) => new RenderTargetIdentifier(type);
        public static implicit operator RenderTargetIdentifier(int nameID) => new RenderTargetIdentifier(nameID);
        public static implicit operator RenderTargetIdentifier(Texture tex) => new RenderTargetIdentifier(tex);
    }

    // Commands are recorded (their names kept) but never executed, since nothing renders.
    public partial class CommandBuffer : IDisposable
    {
        readonly List<string> commands = new List<string>();
        public string name = "";

        public void SetShadowSamplingMode(RenderTargetIdentifier shadowmap, ShadowSamplingMode mode) => commands.Add("SetShadowSamplingMode " + mode);
        public void SetGlobalTexture(int nameID, RenderTargetIdentifier value) => commands.Add("SetGlobalTexture " + nameID);
        public void Release() => commands.Clear();
        public void Dispose() => Release();
    }
}
