// Stand-in for the game's servers (Supabase sign-in, the game server's HTTP API and rooms, the Saltrock realm): one plain ASP.NET Core process on 127.0.0.1.
//
//   dotnet run --project stubs/Server -- [PORT ...] [--ports 2567,2770,2771] [--https PORT] [--host realm.saltrock.test]
//       [--cert FILE.pem] [--cert-only] [--netconfig src/Resources/netconfig.txt]
//
// Without ports it listens where netconfig.txt points (loopback http/ws addresses; the https address on a mapped name),
// else on 2567. Plain ports serve http and ws; the https port serves https and wss with a self-signed certificate for --host,
// kept at --cert (its key beside it as FILE.pem.key) and reused while it is valid. --cert-only writes it and exits.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace StandIn.Server
{
    public static class Program
    {
        static readonly List<string> keys = new List<string>();

        public static void Main(string[] args)
        {
            using var server = Start(args);
            server?.App.WaitForShutdown();
        }

        /// <summary>A started server; Dispose stops it (open sockets are cut after a second) and frees its ports.</summary>
        public sealed class Running : IDisposable
        {
            public readonly WebApplication App;

            internal Running(WebApplication app)
            {
                App = app;
            }

            public void Dispose()
            {
                App.StopAsync().GetAwaiter().GetResult();
                ((IDisposable)App).Dispose();
            }
        }

        /// <summary>Starts listening as the command line asks (see the top of this file) and returns at once;
        /// null for --cert-only. Tests call this to run the server inside their own process.</summary>
        public static Running Start(string[] args)
        {
            keys.Clear();
            var ports = new List<int>();
            int httpsPort = 0;
            string host = "realm.saltrock.test", certPath = Path.Combine(Path.GetTempPath(), "saltrock-realm.pem"), netconfig = null;
            bool certOnly = false;
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                string Next() => i + 1 < args.Length ? args[++i] : throw new ArgumentException("missing value after " + a);
                if (a == "--ports") ports.AddRange(Next().Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse));
                else if (a == "--https") httpsPort = int.Parse(Next());
                else if (a == "--host") host = Next();
                else if (a == "--cert") certPath = Next();
                else if (a == "--cert-only") certOnly = true;
                else if (a == "--netconfig") netconfig = Next();
                else ports.AddRange(a.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse));
            }
            if (certOnly)
            {
                Certificate(host, certPath);
                Console.WriteLine("certificate for " + host + " at " + certPath);
                return null;
            }
            netconfig ??= FindNetconfig();
            if (ports.Count == 0 && httpsPort == 0) Addresses(netconfig, ports, ref httpsPort, ref host);
            if (ports.Count == 0 && httpsPort == 0) ports.Add(2567);
            ReadKeys(netconfig);

            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = Array.Empty<string>() });
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            // Rooms hold their sockets open; stopping should not wait long for them.
            builder.Services.Configure<HostOptions>(o => o.ShutdownTimeout = TimeSpan.FromSeconds(1));
            X509Certificate2 certificate = httpsPort > 0 ? Certificate(host, certPath) : null;
            builder.WebHost.ConfigureKestrel(kestrel =>
            {
                foreach (int port in ports) kestrel.Listen(IPAddress.Loopback, port);
                if (httpsPort > 0) kestrel.Listen(IPAddress.Loopback, httpsPort, listen => listen.UseHttps(certificate));
            });
            var app = builder.Build();
            app.UseWebSockets();
            MapAuth(app);
            MapApi(app);
            app.Map("/rooms/{name}", (Func<HttpContext, string, Task>)Rooms.Accept);
            app.Start();
            Console.WriteLine("server listening on 127.0.0.1: http " + string.Join(",", ports) + (httpsPort > 0 ? "; https " + httpsPort + " as " + host : "")
                + (keys.Count > 0 ? "" : "; no apikey configured, any accepted"));
            return new Running(app);
        }

        // The default is the project's own settings file, found from the working directory or the build output upwards.
        static string FindNetconfig()
        {
            foreach (var start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
                for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
                {
                    string path = Path.Combine(dir.FullName, "src", "Resources", "netconfig.txt");
                    if (File.Exists(path)) return path;
                }
            return null;
        }

        static IEnumerable<(string name, string value)> Settings(string path)
        {
            if (path == null || !File.Exists(path)) yield break;
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("#") || eq <= 0) continue;
                yield return (line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim().Trim('"'));
            }
        }

        static void ReadKeys(string path)
        {
            foreach (var (name, value) in Settings(path))
                if ((name == "SUPABASE_ANON_KEY" || name == "SUPABASE_PUBLISHABLE_KEY") && value.Length > 0) keys.Add(value);
        }

        // Every address the settings name (SERVER_n lists them between '|'): loopback http/ws ones are plain ports,
        // an https/wss one on another name is the https port with that name.
        static void Addresses(string path, List<int> ports, ref int httpsPort, ref string host)
        {
            foreach (var (_, value) in Settings(path))
                foreach (var part in value.Split('|'))
                {
                    if (!Uri.TryCreate(part.Trim(), UriKind.Absolute, out var uri) || uri.Port <= 0) continue;
                    bool secure = uri.Scheme == "https" || uri.Scheme == "wss";
                    if (!secure && uri.IsLoopback && !ports.Contains(uri.Port)) ports.Add(uri.Port);
                    else if (secure && !uri.IsLoopback) (httpsPort, host) = (uri.Port, uri.Host);
                }
        }

        // Self-signed, marked as its own authority so that adding it to the trusted store is enough to trust the host.
        static X509Certificate2 Certificate(string host, string path)
        {
            string keyPath = path + ".key";
            if (File.Exists(path) && File.Exists(keyPath))
            {
                var existing = X509Certificate2.CreateFromPemFile(path, keyPath);
                if (existing.NotAfter > DateTime.Now.AddDays(1) && existing.MatchesHostname(host)) return existing;
            }
            using var rsa = RSA.Create(2048);
            var request = new CertificateRequest("CN=" + host, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            names.AddDnsName(host);
            request.CertificateExtensions.Add(names.Build());
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.KeyCertSign, true));
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
            request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
            var created = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(2));
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, created.ExportCertificatePem() + "\n");
            File.WriteAllText(keyPath, rsa.ExportPkcs8PrivateKeyPem() + "\n");
            return X509Certificate2.CreateFromPemFile(path, keyPath);
        }

        // ---- helpers ----

        static readonly JsonSerializerOptions plain = new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        internal static IResult Json(int status, object body) => Results.Json(body, plain, statusCode: status);

        static async Task<JsonElement> Body(HttpRequest request)
        {
            try
            {
                using var document = await JsonDocument.ParseAsync(request.Body);
                return document.RootElement.Clone();
            }
            catch (JsonException) { return default; }
        }

        internal static string Text(JsonElement json, string name)
        {
            return json.ValueKind == JsonValueKind.Object && json.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        }

        static string Bearer(HttpRequest request)
        {
            string header = request.Headers.Authorization.ToString();
            return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header.Substring(7).Trim() : null;
        }

        /// <summary>
        /// With no key read from the settings, any apikey header passes here, even a missing one,
        /// whereas Supabase answers a request that lacks a valid project key with 401.
        /// </summary>
        static bool KeyOk(HttpRequest request) => keys.Count == 0 || keys.Contains(request.Headers["apikey"].ToString());

        /// <summary>
        /// The session holds only these fields, and its user only an id and an email; Supabase also
        /// sends expires_at and a fuller user record with aud, role, metadata and timestamps.
        /// </summary>
        static object SessionBody(Account account)
        {
            var (access, refresh) = Store.Open(account);
            return new
            {
                access_token = access, token_type = "bearer", expires_in = Store.TokenSeconds, refresh_token = refresh,
                user = new { id = account.Id, email = account.Email },
            };
        }

        // ---- sign-in (Supabase auth as SupabaseAuth and OnlineAccount call it) ----

        static void MapAuth(WebApplication app)
        {
            var badKey = new { message = "Invalid API key", hint = "Double check your Supabase `anon` or `service_role` API key." };

            app.MapPost("/auth/v1/signup", async (HttpRequest request) =>
            {
                if (!KeyOk(request)) return Json(401, badKey);
                var body = await Body(request);
                string email = (Text(body, "email") ?? "").Trim(), password = Text(body, "password") ?? "";
                if (email.IndexOf('@') <= 0 || email.EndsWith("@"))
                    return Json(400, new { code = 400, error_code = "validation_failed", msg = "Unable to validate email address: invalid format" });
                if (password.Length < 6)
                    return Json(422, new { code = 422, error_code = "weak_password", msg = "Password should be at least 6 characters." });
                var account = Store.Create(email, password);
                if (account == null) return Json(422, new { code = 422, error_code = "user_already_exists", msg = "User already registered" });
                // Accounts are confirmed at once, so sign-up answers with a session as a project without e-mail confirmation does.
                return Json(200, SessionBody(account));
            });

            app.MapPost("/auth/v1/token", async (HttpRequest request) =>
            {
                if (!KeyOk(request)) return Json(401, badKey);
                var body = await Body(request);
                string grant = request.Query["grant_type"].ToString();
                if (grant == "password")
                {
                    var account = Store.FindByEmail((Text(body, "email") ?? "").Trim());
                    if (account == null || account.Password != Text(body, "password"))
                        return Json(400, new { error = "invalid_grant", error_description = "Invalid login credentials" });
                    return Json(200, SessionBody(account));
                }
                if (grant == "refresh_token")
                {
                    var account = Store.Refresh(Text(body, "refresh_token"));
                    if (account == null) return Json(400, new { error = "invalid_grant", error_description = "Invalid Refresh Token: Refresh Token Not Found" });
                    return Json(200, SessionBody(account));
                }
                // Only the password and refresh_token grants are served here; Supabase's token
                // endpoint also takes others, such as pkce and id_token, which get this error
                // instead.
                return Json(400, new { error = "unsupported_grant_type", error_description = "Unsupported grant type" });
            });

            app.MapPost("/auth/v1/logout", (HttpRequest request) =>
            {
                if (!KeyOk(request)) return Json(401, badKey);
                string token = Bearer(request);
                if (Store.ByAccessToken(token) == null) return Json(401, new { code = 401, error_code = "no_authorization", msg = "This endpoint requires a valid Bearer token" });
                // The scope query parameter that Supabase reads on logout (global by default, or
                // local or others) is ignored here; only the bearer token is passed on.
                Store.Logout(token);
                return Results.StatusCode(204);
            });
        }

        // ---- game API (GameApi) and realm endpoints (OnlineAccount, SaltrockRealm) ----

        static void MapApi(WebApplication app)
        {
            app.MapGet("/api/health", (HttpContext context) =>
                Json(200, new { ok = true, local = !context.Request.IsHttps, realm = "saltrock", auth = "supabase", protocol = 4 }));

            app.MapGet("/api/characters", (HttpRequest request) =>
            {
                var account = Store.ByAccessToken(Bearer(request));
                if (account == null) return Json(401, new { error = "Sessão inválida — entre de novo" });
                lock (Store.Gate) return Json(200, new { characters = Store.Characters(account).Select(Record).ToArray() });
            });

            app.MapPost("/api/characters", async (HttpRequest request) =>
            {
                var account = Store.ByAccessToken(Bearer(request));
                if (account == null) return Json(401, new { error = "Sessão inválida — entre de novo" });
                var body = await Body(request);
                string name = (Text(body, "name") ?? "").Trim();
                if (name.Length < 3 || name.Length > 20) return Json(400, new { error = "O nome precisa ter de 3 a 20 letras" });
                var character = Store.AddCharacter(account, name, Text(body, "vocation"));
                if (character == null) return Json(409, new { error = "Esse nome já está em uso" });
                return Json(201, new { character = Record(character) });
            });

            app.MapDelete("/api/characters/{id}", (HttpRequest request, string id) =>
            {
                var account = Store.ByAccessToken(Bearer(request));
                if (account == null) return Json(401, new { error = "Sessão inválida — entre de novo" });
                if (!Store.RemoveCharacter(account, id)) return Json(404, new { error = "Personagem não encontrado" });
                return Json(200, new { ok = true });
            });

            app.MapGet("/api/profile", (HttpRequest request) =>
            {
                var account = Store.ByAccessToken(Bearer(request));
                if (account == null) return Json(401, new { error = "Sign in again." });
                var profile = Store.ProfileOf(account);
                return Json(200, new { id = profile.Id, name = profile.Name });
            });

            // The local entry's reply body becomes the player's message on failure, so errors are plain text.
            app.MapPost("/local/profile", async (HttpRequest request) =>
            {
                var body = await Body(request);
                string name = (Text(body, "name") ?? "").Trim();
                if (name.Length == 0 || name.Length > 24) return Results.Text("Choose a character name of 1 to 24 letters.", statusCode: 400);
                var profile = Store.AddLocalProfile(name);
                if (profile == null) return Results.Text("That character name is already taken.", statusCode: 409);
                return Json(200, new { id = profile.Id, name = profile.Name, token = profile.Token });
            });
        }

        static object Record(Character c) => new { c.id, c.name, c.level, c.vocation, c.outfit };
    }
}
