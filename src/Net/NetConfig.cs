/*
 * Reads network settings once from a key=value text resource and caches them. It exposes the
 * backend URL and key, and builds the game server list from SERVER_n entries, hiding dev entries
 * outside the editor and debug builds. The player's server choice is saved by name in PlayerPrefs
 * and mapped back to an index. The HTTP API address is derived from the chosen WebSocket URL.
 * NetSession keeps the login state in static fields that the whole process shares.
 */
using UnityEngine;

namespace MeldeMex.Net
{
    public static class NetConfig
    {
        public const int Protocol = 3;

        static System.Collections.Generic.Dictionary<string, string> values;

        // Lê Resources/netconfig (chave=valor, # comentário, linhas SERVER_n=nome|url).
        static string Get(string key, string fallback = "")
        {
            // The resource is parsed only on the first call. Lines with no '=' or a leading '='
            // are skipped, a repeated key keeps its last value, and surrounding quotes are
            // removed.
            if (values == null)
            {
                values = new System.Collections.Generic.Dictionary<string, string>();
                var asset = Resources.Load<TextAsset>("netconfig");
                if (asset)
                {
                    foreach (var raw in asset.text.Split('\n'))
                    {
                        var line = raw.Trim();
                        if (line.Length == 0 || line.StartsWith("#")) continue;
                        int eq = line.IndexOf('=');
                        if (eq <= 0) continue;
                        values[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim().Trim('"');
                    }
                }
            }
            // Empty values and placeholders starting with "COLE_" or containing "SEU-PROJETO"
            // count as unset, so the fallback is returned.
            if (values.TryGetValue(key, out var v) && v.Length > 0 && !v.StartsWith("COLE_") && !v.Contains("SEU-PROJETO"))
                return v;
            return fallback;
        }

        public static string SupabaseUrl => Get("SUPABASE_URL", "").TrimEnd('/');
        public static string SupabaseAnonKey => Get("SUPABASE_ANON_KEY", "");

        public struct Server { public string name; public string url; public bool dev; }

        // SERVER_n=Nome|url[|dev]
        static Server[] servers;
        public static Server[] Servers
        {
            get
            {
                if (servers != null) return servers;
                Get("SUPABASE_URL", ""); // garante que values carregou
                var list = new System.Collections.Generic.List<Server>();
                for (int i = 1; i <= 16; i++)
                {
                    var line = Get("SERVER_" + i, "");
                    if (line.Length == 0) continue;
                    var p = line.Split('|');
                    if (p.Length < 2) continue;
                    // entrada `dev`: só aparece fora da build final (editor / Development)
                    var s = new Server { name = p[0].Trim(), url = p[1].Trim().TrimEnd('/'),
                                         dev = p.Length > 2 && p[2].Trim() == "dev" };
                    if (!s.dev || Application.isEditor || Debug.isDebugBuild) list.Add(s);
                }
                // The list is never empty, so the clamped indexing in SelectedIndex and Selected
                // always finds an entry.
                if (list.Count == 0) list.Add(new Server { name = "Servidor", url = Get("GAME_SERVER_URL", "ws://localhost:2567").TrimEnd('/') });
                list.Sort((a, b) => b.dev.CompareTo(a.dev)); // dev primeiro
                return servers = list.ToArray();
            }
        }

        // qual servidor o player escolheu, por NOME
        public static int SelectedIndex
        {
            get
            {
                var stored = PlayerPrefs.GetString("cv.server", "");
                // A missing or stale stored name falls back to index 0, and duplicate names
                // resolve to the first match.
                int i = System.Array.FindIndex(Servers, s => s.name == stored);
                return i < 0 ? 0 : i;
            }
            set
            {
                // Saving the name instead of the index keeps the choice valid if the list order
                // changes.
                PlayerPrefs.SetString("cv.server", Servers[Mathf.Clamp(value, 0, Servers.Length - 1)].name);
                PlayerPrefs.Save();
            }
        }
        public static Server Selected => Servers[Mathf.Clamp(SelectedIndex, 0, Servers.Length - 1)];
        public static string ServerUrl => Selected.url;
        // wss:// → https:// (e ws→http): a API HTTP não é a do WebSocket
        public static string ApiFor(string url) => url.Replace("wss://", "https://").Replace("ws://", "http://");
        public static string ApiUrl => ApiFor(ServerUrl);
        public static string StartMap => Get("START_MAP", "arena");

        /// <summary>
        /// Only the backend values are checked, because the server list always has a fallback
        /// entry.
        /// </summary>
        public static bool Configured => SupabaseUrl.Length > 0 && SupabaseAnonKey.Length > 0;
    }

    [System.Serializable]
    public class CharacterRecord
    {
        public string id;
        public string name;
        public int level;
        public string vocation;
        public string outfit;
    }

    public static class NetSession
    {
        public static string AccessToken;
        public static string UserId;
        public static string Email;
        public static float TokenExpiresAt;
        public static CharacterRecord Character;

        /// <summary>
        /// Online requires a token and a character with an id; TokenExpiresAt is not consulted
        /// here.
        /// </summary>
        public static bool Online => !string.IsNullOrEmpty(AccessToken) && Character != null && !string.IsNullOrEmpty(Character.id);

        public static void Clear()
        {
            Email = null; UserId = null; AccessToken = null; Character = null;
        }
    }
}
