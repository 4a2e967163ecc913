/*
 * Keeps the one OnlineAccount shared across scenes and handles moving between the login and world
 * scenes. UnityAccountJson adapts JsonUtility to IAccountJson.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MeldeMex.LorbeVia.RegionV7.OnlineV1
{
    public sealed class UnityAccountJson : IAccountJson
    {
        public string Write(object value) { return JsonUtility.ToJson(value); }
        public T Read<T>(string json) { return JsonUtility.FromJson<T>(json); }
    }

    public static class OnlineSession
    {
        public const string LoginScene = "SaltrockOnlineLogin";
        public const string WorldScene = "ChapterV";
        public static OnlineAccount Account { get; private set; }
        public static bool UsingHosted { get; private set; }
        public static string Message = "";
        /// <summary>
        /// Set by ReturnToLogin so repeated calls load the login scene only once; cleared by
        /// Initialize and EnterWorld.
        /// </summary>
        static bool returning;
        public static OnlineAccount Initialize()
        {
            returning = false;
            // The account is built once and reused, so its session survives returns to the login
            // scene. A failed load leaves it null, so the next Initialize tries again.
            if (Account != null) return Account;
            var file = Resources.Load<TextAsset>("netconfig");
            if (!file) throw new AccountFailure("Online connection settings are missing from this build.");
            Account = new OnlineAccount(OnlineConfiguration.Parse(file.text), new UnityAccountTransport(), new UnityAccountJson());
            return Account;
        }
        public static void EnterWorld() { UsingHosted = true; returning = false; }
        public static void ReturnToLogin(string message)
        {
            if (returning) return; returning = true; Message = message; UsingHosted = false;
            if (Application.isPlaying) SceneManager.LoadScene(LoginScene);
        }
    }
}
