using System.Linq;
using UnityEngine;
#if UNITY_EDITOR
using UnityEditor; using UnityEditor.SceneManagement;
#endif

namespace MeldeMex
{
    public sealed class TundraChunk : MonoBehaviour
    {
        public Vector2Int cell;
        public float size = 100f;
        public int propCount;
        public string[] propTypes;
        public MeshFilter terrain;
    }

    [CreateAssetMenu(menuName = "MeldeMex/Chunk Map")]
    public sealed class TundraMapDefinition : ScriptableObject
    {
        public Vector2Int grid = new(4, 2);
        public float chunkSize = 100f;
        public string overviewScene;
        public string[] chunkScenes;
        public string[] chunkLabels = System.Array.Empty<string>();
        /// <summary>Optional connecting scenes placed at explicit origins after the regular chunks.</summary>
        public string[] connectingScenes = System.Array.Empty<string>();
        public string[] connectingLabels = System.Array.Empty<string>();
        public Vector3[] connectingOrigins = System.Array.Empty<Vector3>();
        public string[] propTypes;

        public string[] AllScenes => (chunkScenes ?? System.Array.Empty<string>())
            .Concat(connectingScenes ?? System.Array.Empty<string>()).ToArray();
        public Vector3 ChunkOrigin(int i)
        {
            if (i >= chunkScenes.Length) return connectingOrigins[i - chunkScenes.Length];
            return Origin(i % grid.x, i / grid.x);
        }
        public string ChunkLabel(int i)
        {
            if (i >= chunkScenes.Length) return connectingLabels[i - chunkScenes.Length];
            return chunkLabels != null && i < chunkLabels.Length && !string.IsNullOrEmpty(chunkLabels[i])
                ? chunkLabels[i] : $"Basalt {i % grid.x}, {i / grid.x}";
        }
        public Vector3 Origin(int x, int z) => new((x - grid.x * .5f) * chunkSize, 0, (z - grid.y * .5f) * chunkSize);
    }

    /// <summary>Loads every chunk scene additively and lets a free camera fly over the whole map.</summary>
    public sealed class TundraWorldPreview : MonoBehaviour
    {
        public TundraMapDefinition map;
        public Camera surveyCamera;
        float yaw, pitch;

        System.Collections.IEnumerator Start()
        {
            var euler = surveyCamera.transform.eulerAngles;
            yaw = euler.y; pitch = euler.x;
            foreach (var path in map.AllScenes)
            {
                var scene = UnityEngine.SceneManagement.SceneManager.GetSceneByPath(path);
                if (!scene.IsValid() || !scene.isLoaded)
                {
                    var op = UnityEngine.SceneManagement.SceneManager.LoadSceneAsync(
                        System.IO.Path.GetFileNameWithoutExtension(path), UnityEngine.SceneManagement.LoadSceneMode.Additive);
                    if (op != null) yield return op;
                }
            }
            Debug.Log($"TUNDRA_PREVIEW_READY: {map.AllScenes.Length} chunks loaded.");
        }

        void Update()
        {
            if (!surveyCamera) return;
            var t = surveyCamera.transform;
            if (Input.GetMouseButton(1))
            {
                yaw += Input.GetAxisRaw("Mouse X") * 2;
                pitch = Mathf.Clamp(pitch - Input.GetAxisRaw("Mouse Y") * 2, -85, 85);
                t.rotation = Quaternion.Euler(pitch, yaw, 0);
            }
            Vector3 move = new(Input.GetAxisRaw("Horizontal"), 0, Input.GetAxisRaw("Vertical"));
            move = t.TransformDirection(Vector3.ClampMagnitude(move, 1));
            move += Vector3.up * ((Input.GetKey(KeyCode.E) ? 1 : 0) - (Input.GetKey(KeyCode.Q) ? 1 : 0));
            t.position += move * (Input.GetKey(KeyCode.LeftShift) ? 65 : 22) * Time.deltaTime;
        }

        void OnGUI()
        {
            if (!map) return;
            GUI.Box(new Rect(16, 16, 530, 64), $"{map.name}  |  {map.AllScenes.Length} chunks\n" +
                "WASD: fly   Right mouse: look   Q/E: descend/ascend   Shift: faster");
        }
    }
}
