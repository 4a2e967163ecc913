/*
 * Reads the online settings text into checked realm and Supabase addresses and a public key. It
 * then runs account work against them: a realm health check, password sign-in and sign-up, token
 * refresh, profile loading and sign-out. OnlineAccount sends every request through an
 * IAccountTransport and reads every body through an IAccountJson. Sign-in, sign-up and token
 * refresh run one at a time behind a semaphore. A generation counter, bumped by Clear, makes any
 * operation that began before a sign-out or a rejected session stop with
 * OperationCanceledException at its next check instead of storing its result.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace MeldeMex.LorbeVia.RegionV7.OnlineV1
{
    public sealed class OnlineConfiguration
    {
        public string RealmUrl { get; private set; }
        public string SupabaseUrl { get; private set; }
        public string PublicKey { get; private set; }
        public string SocketUrl { get { return "wss://" + RealmUrl.Substring("https://".Length); } }
        /// <summary>
        /// Reads key=value lines. Blank lines and lines starting with # are skipped, and lines with
        /// nothing before the = are ignored. Surrounding double quotes are stripped, and a repeated
        /// key keeps its last value. The key is checked before the addresses, so a bad key is the
        /// error reported even when the URLs are also bad.
        /// </summary>
        public static OnlineConfiguration Parse(string text)
        {
            var values = new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var raw in (text ?? "").Split('\n'))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                var n = line.IndexOf('=');
                if (n > 0) values[line.Substring(0, n).Trim()] = line.Substring(n + 1).Trim().Trim('"');
            }
            // A missing key reads as an empty string, which the key check and Origin both reject.
            string Get(string key) { string v; return values.TryGetValue(key, out v) ? v : ""; }
            var realm = Get("VALDEVIK_REALM_URL");
            if (realm.Length == 0)
            {
                for (var i = 1; i <= 16; i++)
                {
                    var s = Get("SERVER_" + i).Split('|');
                    if (s.Length >= 2 && (s.Length < 3 || s[2].Trim() != "dev")) { realm = s[1].Trim(); break; }
                }
            }
            var key2 = Get("SUPABASE_PUBLISHABLE_KEY");
            if (key2.Length == 0) key2 = Get("SUPABASE_ANON_KEY");
            // A key is accepted only if it carries the publishable prefix or is a JWT whose
            // payload claims the anon role; anything else, including an empty key, makes Parse
            // throw.
            var safe = key2.StartsWith("sb_publishable_", StringComparison.Ordinal);
            if (!safe && key2.StartsWith("eyJ", StringComparison.Ordinal))
            {
                try
                {
                    // Takes the middle dot-separated segment and turns base64url into standard
                    // base64. A key with no dot throws here, and the catch turns that into
                    // rejection.
                    var p = key2.Split('.')[1].Replace('-', '+').Replace('_', '/');
                    // Pads to a multiple of four: a 10-character segment becomes (10+3)/4*4 = 12
                    // characters ending in two = signs.
                    p = p.PadRight((p.Length + 3) / 4 * 4, '=');
                    safe = Regex.IsMatch(System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(p)), "\"role\"\\s*:\\s*\"anon\"");
                }
                catch { safe = false; }
            }
            if (!safe) throw new InvalidOperationException("Online configuration needs a Supabase public key. Secret keys are not allowed in the client.");
            return new OnlineConfiguration
            {
                RealmUrl = Origin(realm.Replace("wss://", "https://")),
                SupabaseUrl = Origin(Get("SUPABASE_URL")),
                PublicKey = key2
            };
        }
        static string Origin(string value)
        {
            Uri uri;
            if (!Uri.TryCreate(value.TrimEnd('/'), UriKind.Absolute, out uri) || uri.Scheme != "https" || uri.UserInfo.Length > 0 || uri.Query.Length > 0 || uri.Fragment.Length > 0 || uri.AbsolutePath != "/" || uri.IsLoopback)
                throw new InvalidOperationException("Online configuration needs secure realm and Supabase addresses.");
            return uri.GetLeftPart(UriPartial.Authority);
        }
    }

    public sealed class AccountFailure : Exception
    {
        /// <summary>
        /// Set when the caller has to send the user back through sign-in, as when the session is
        /// missing or was rejected.
        /// </summary>
        public readonly bool SignInRequired;
        public AccountFailure(string message, bool signInRequired = false) : base(message) { SignInRequired = signInRequired; }
    }
    [Serializable] public sealed class OnlineProfile { public string id; public string name; }
    [Serializable] public sealed class AccountUser { public string id; public string email; }
    /// <summary>
    /// expires_in is in seconds; Store accepts only 1 to 604800.
    /// </summary>
    [Serializable] public sealed class AccountTokens { public string access_token; public string refresh_token; public long expires_in; public AccountUser user; }
    [Serializable] public sealed class AccountHealth { public bool ok; public bool local; public string realm; public string auth; public int protocol; }
    [Serializable] public sealed class AccountCredentials { public string email; public string password; }
    [Serializable] public sealed class AccountRefresh { public string refresh_token; }

    // Owns a single browser-style account session and protects it from overlapping
    // sign-in, sign-up, refresh and sign-out work.
    public sealed class OnlineAccount
    {
        readonly OnlineConfiguration config; readonly IAccountTransport transport; readonly IAccountJson json; readonly Func<DateTimeOffset> now;
        /// <summary>
        /// A null tokens means signed out, expires holds the absolute expiry taken from the clock,
        /// and generation only ever goes up, once per Clear.
        /// </summary>
        readonly SemaphoreSlim serial = new SemaphoreSlim(1, 1); AccountTokens tokens; DateTimeOffset expires; int generation;
        public OnlineProfile Profile { get; private set; }
        public bool SignedIn { get { return tokens != null; } }
        public bool Expired { get { return tokens == null || expires <= now(); } }
        public OnlineConfiguration Configuration { get { return config; } }
        /// <summary>
        /// A supplied clock replaces UTC now for every expiry calculation.
        /// </summary>
        public OnlineAccount(OnlineConfiguration config, IAccountTransport transport, IAccountJson json, Func<DateTimeOffset> clock = null)
        {
            this.config = config; this.transport = transport; this.json = json; now = clock ?? delegate { return DateTimeOffset.UtcNow; };
        }
        /// <summary>
        /// Throws AccountFailure on any status but 200, an unreadable body, or a health reply that
        /// is not ok, is local, or does not report realm saltrock, supabase auth and protocol 4. It
        /// takes no lock and changes no session state, so both SignIn and Enter can call it.
        /// </summary>
        public async Task CheckRealm()
        {
            var r = await transport.Send("GET", config.RealmUrl + "/api/health", null, null, null);
            if (r.status != 200) throw new AccountFailure("The realm is unavailable. Please try again shortly.");
            AccountHealth h; try { h = json.Read<AccountHealth>(r.body); } catch { h = null; }
            if (h == null || !h.ok || h.local || h.realm != "saltrock" || h.auth != "supabase" || h.protocol != 4)
                throw new AccountFailure("This server is not running Saltrock Online yet. The Saltrock deployment must finish before you can enter.");
        }
        public async Task SignIn(string email, string password)
        {
            // The generation is read before waiting on the semaphore, so a Clear that happens
            // while this call is queued still cancels it.
            var attempt = generation;
            await serial.WaitAsync();
            // Current is checked again after every await, so a sign-out during the realm check or
            // the token request throws away the reply instead of storing tokens for a cleared
            // session.
            try { Current(attempt); await CheckRealm(); Current(attempt); var r = await Credentials("/token?grant_type=password", email, password); Current(attempt); Accept(r, false); }
            finally { serial.Release(); }
        }
        public async Task<bool> SignUp(string email, string password)
        {
            // Checked before taking the lock; Credentials applies the remaining email and length
            // rules.
            if ((password ?? "").Length < 8) throw new AccountFailure("Use at least eight characters for your password.");
            var attempt = generation;
            await serial.WaitAsync();
            try
            {
                Current(attempt); var r = await Credentials("/signup", email, password); Current(attempt);
                if (r.status < 200 || r.status >= 300) throw AuthError(r.status, true);
                var signed = ReadTokens(r.body);
                // A successful reply without an access token is reported as true, which the login
                // screen treats as needing email confirmation. When tokens do come back they are
                // stored and false is returned.
                if (signed == null || string.IsNullOrEmpty(signed.access_token)) return true;
                Store(signed); return false;
            }
            finally { serial.Release(); }
        }
        /// <summary>
        /// Trims the email and requires an @ after the first character, at most 254 characters, and
        /// a password of 1 to 1024 characters, the same limits the login fields use. The request
        /// carries the public key but no bearer token.
        /// </summary>
        async Task<AccountReply> Credentials(string path, string email, string password)
        {
            email = (email ?? "").Trim();
            if (email.Length > 254 || email.IndexOf('@') <= 0 || string.IsNullOrEmpty(password) || password.Length > 1024) throw new AccountFailure("Enter your email and password.");
            return await transport.Send("POST", config.SupabaseUrl + "/auth/v1" + path, json.Write(new AccountCredentials { email = email, password = password }), config.PublicKey, null);
        }
        // Returns a token that will still be valid for the upcoming request.
        public async Task<string> AccessToken()
        {
            var attempt = generation;
            await serial.WaitAsync();
            try
            {
                Current(attempt);
                if (tokens == null) throw new AccountFailure("Sign in to continue.", true);
                // The stored token is reused while more than 60 seconds remain: with expires_in
                // 3600 stored at time T, calls before T plus 59 minutes skip the refresh.
                if (expires > now().AddSeconds(60)) return tokens.access_token;
                var r = await transport.Send("POST", config.SupabaseUrl + "/auth/v1/token?grant_type=refresh_token", json.Write(new AccountRefresh { refresh_token = tokens.refresh_token }), config.PublicKey, null);
                Current(attempt);
                // These statuses mean the refresh token was refused, so the session is cleared and
                // the caller is told to sign in again. Other failures go through Accept and leave
                // the tokens in place.
                if (r.status == 400 || r.status == 401 || r.status == 403) { Clear(); throw new AccountFailure("Your session has expired. Please sign in again.", true); }
                Accept(r, false);
                return tokens.access_token;
            }
            finally { serial.Release(); }
        }
        /// <summary>
        /// Runs the realm check, gets an access token that may be refreshed, and loads the profile
        /// with it. It holds no lock itself; only AccessToken does. A 401 clears the session, a 403
        /// leaves it signed in, and a profile is kept only if it has both id and name.
        /// </summary>
        public async Task<OnlineProfile> Enter()
        {
            var attempt = generation;
            await CheckRealm();
            Current(attempt);
            var access = await AccessToken();
            Current(attempt);
            var r = await transport.Send("GET", config.RealmUrl + "/api/profile", null, null, access);
            Current(attempt);
            if (r.status == 401) { Clear(); throw new AccountFailure("Your session could not be verified. Please sign in again.", true); }
            if (r.status == 403) throw new AccountFailure("Your account is signed in, but this realm has not granted it access.");
            if (r.status != 200) throw new AccountFailure("Your character could not be loaded. Please try again.");
            OnlineProfile loaded;
            try { loaded = json.Read<OnlineProfile>(r.body); } catch { loaded = null; }
            if (loaded == null || string.IsNullOrEmpty(loaded.id) || string.IsNullOrEmpty(loaded.name)) throw new AccountFailure("The realm returned an incomplete character. Please try again.");
            return Profile = loaded;
        }
        /// <summary>
        /// Clears local state before the network call, so the account reads as signed out at once
        /// and in-flight work is cancelled. The remote logout's failures are swallowed, and it does
        /// not wait for the semaphore.
        /// </summary>
        public async Task SignOut()
        {
            var access = tokens != null ? tokens.access_token : null;
            Clear();
            if (string.IsNullOrEmpty(access)) return;
            try { await transport.Send("POST", config.SupabaseUrl + "/auth/v1/logout?scope=local", "{}", config.PublicKey, access); } catch { }
        }
        /// <summary>
        /// Incrementing generation is what makes pending calls throw OperationCanceledException at
        /// their next Current check.
        /// </summary>
        public void Clear() { generation++; tokens = null; Profile = null; expires = default(DateTimeOffset); }
        void Current(int attempt) { if (attempt != generation) throw new OperationCanceledException(); }
        /// <summary>
        /// Non-2xx replies become AuthError failures, and success replies must hold a complete
        /// session or Store throws.
        /// </summary>
        void Accept(AccountReply reply, bool signup) { if (reply.status < 200 || reply.status >= 300) throw AuthError(reply.status, signup); Store(ReadTokens(reply.body)); }
        /// <summary>
        /// An unreadable body becomes null, so Store reports it as an incomplete session.
        /// </summary>
        AccountTokens ReadTokens(string body) { try { return json.Read<AccountTokens>(body); } catch { return null; } }
        void Store(AccountTokens received)
        {
            if (received == null || string.IsNullOrEmpty(received.access_token) || string.IsNullOrEmpty(received.refresh_token) || received.expires_in <= 0 || received.expires_in > 604800)
                throw new AccountFailure("The account service returned an incomplete session. Please sign in again.");
            // Storing new tokens drops the old profile, so Enter has to load it again.
            tokens = received; expires = now().AddSeconds(received.expires_in); Profile = null;
        }
        /// <summary>
        /// 429 gets a wait message, 5xx or status 0 an outage message, and anything else the
        /// sign-in or sign-up wording picked by signup.
        /// </summary>
        static AccountFailure AuthError(int status, bool signup)
        {
            if (status == 429) return new AccountFailure("Too many attempts. Please wait before trying again.");
            if (status >= 500 || status == 0) return new AccountFailure("The account service is temporarily unavailable.");
            return new AccountFailure(signup ? "Account creation could not finish. Check your email, password requirements and confirmation email." : "Sign-in failed. Check your email, password and email confirmation.");
        }
    }
}
