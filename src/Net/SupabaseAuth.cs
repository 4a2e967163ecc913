/*
 * Handles e-mail and password sign-in, sign-up, session resume and sign-out against the auth
 * endpoints at NetConfig.SupabaseUrl, all sent through WebRequests with the anon key. Every
 * successful token response goes through Store, which fills NetSession and persists the refresh
 * token and e-mail in PlayerPrefs. Resume later trades that stored refresh token for a new
 * session, and SignOut clears both. Callers read an Outcome: ok, a readable error, or
 * needsConfirmation when sign-up returned no session.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

namespace MeldeMex.Net
{
    public static class SupabaseAuth
    {
        const string RefreshKey = "cv.auth.refresh";
        const string EmailKey = "cv.auth.email";

        public static string LastEmail => PlayerPrefs.GetString(EmailKey, "");

        public struct Outcome
        {
            public bool ok;
            public string error;
            public bool needsConfirmation;
        }

        [Serializable] class User { public string id; public string email; }
        [Serializable] class Session { public string access_token; public string refresh_token; public int expires_in; public User user; public string id; }

        public static async Task<Outcome> SignIn(string email, string password)
        {
            WebRequests.Result r = await WebRequests.Send("POST",
                NetConfig.SupabaseUrl + "/auth/v1/token?grant_type=password",
                Credentials(email, password), null, NetConfig.SupabaseAnonKey);
            // A failed request becomes an Outcome carrying only the translated error, with ok left
            // false.
            return r.ok ? Store(r.body, email) : new Outcome { error = WebRequests.Error(r) };
        }

        public static async Task<Outcome> SignUp(string email, string password)
        {
            WebRequests.Result r = await WebRequests.Send("POST",
                NetConfig.SupabaseUrl + "/auth/v1/signup",
                Credentials(email, password), null, NetConfig.SupabaseAnonKey);
            if (!r.ok)
                return new Outcome { error = WebRequests.Error(r) };

            Session session = JsonUtility.FromJson<Session>(r.body);
            // Email confirmation ligado no Supabase: não há sessão ainda.
            if (session == null || string.IsNullOrEmpty(session.access_token))
                return new Outcome { needsConfirmation = true };
            return Store(r.body, email);
        }

        // A sessão sobrevive ao fim do Play: o refresh token fica no PlayerPrefs.
        public static async Task<bool> Resume()
        {
            string refresh = PlayerPrefs.GetString(RefreshKey, "");
            // Without a stored token or without configuration, no request is made and false is
            // returned.
            if (refresh.Length == 0 || !NetConfig.Configured)
                return false;

            WebRequests.Result r = await WebRequests.Send("POST",
                NetConfig.SupabaseUrl + "/auth/v1/token?grant_type=refresh_token",
                "{\"refresh_token\":\"" + WebRequests.Escape(refresh) + "\"}", null, NetConfig.SupabaseAnonKey);
            if (!r.ok)
            {
                // A rejected refresh token is removed so later resumes stop retrying it; a body
                // that Store cannot parse leaves the token stored.
                PlayerPrefs.DeleteKey(RefreshKey);
                return false;
            }
            return Store(r.body, LastEmail).ok;
        }

        public static void SignOut()
        {
            // The logout request is not awaited; local state is cleared immediately, whatever its
            // outcome.
            if (!string.IsNullOrEmpty(NetSession.AccessToken))
                WebRequests.Send("POST", NetConfig.SupabaseUrl + "/auth/v1/logout", "{}",
                    NetSession.AccessToken, NetConfig.SupabaseAnonKey);
            PlayerPrefs.DeleteKey(RefreshKey);
            PlayerPrefs.Save();
            NetSession.Clear();
        }

        static string Credentials(string email, string password)
        {
            // Only the e-mail is trimmed; the password is sent as typed, with backslashes and
            // quotes escaped.
            return "{\"email\":\"" + WebRequests.Escape(email.Trim()) + "\",\"password\":\"" +
                   WebRequests.Escape(password) + "\"}";
        }

        static Outcome Store(string body, string email)
        {
            Session session = JsonUtility.FromJson<Session>(body);
            if (session == null || string.IsNullOrEmpty(session.access_token))
                return new Outcome { error = "Resposta inválida do login" };

            NetSession.AccessToken = session.access_token;
            NetSession.UserId = session.user != null ? session.user.id : "";
            NetSession.Email = session.user != null ? session.user.email : email;
            // Expiry is kept one minute early but never less than a minute away: expires_in 3600
            // gives now + 3540 s, and expires_in 90 gives now + 60 s.
            NetSession.TokenExpiresAt = Time.realtimeSinceStartup + Mathf.Max(60, session.expires_in - 60);

            PlayerPrefs.SetString(RefreshKey, session.refresh_token ?? "");
            PlayerPrefs.SetString(EmailKey, NetSession.Email ?? email);
            PlayerPrefs.Save();
            return new Outcome { ok = true };
        }
    }
}
