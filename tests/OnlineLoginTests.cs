using System;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Host;
using MeldeMex.LorbeVia.RegionV7;
using MeldeMex.LorbeVia.RegionV7.OnlineV1;
using MeldeMex.LorbeVia.RegionV7.RealmV1;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Tests
{
    /// <summary>Saltrock Online sign-in and the hosted entry, against the server stand-in's https realm.</summary>
    [Collection(ServerFixture.Collection)]
    public sealed class OnlineLoginTests : IDisposable
    {
        readonly ServerFixture server;

        public OnlineLoginTests(ServerFixture server)
        {
            this.server = server;
            server.Up();
            // The account outlives scenes (as in the game); each test starts signed out.
            OnlineSession.Account?.Clear();
        }

        public void Dispose() => server.Up();

        static string NewEmail() => "viking-" + Guid.NewGuid().ToString("N").Substring(0, 8) + "@example.com";

        static void Type(Game game, string field, string text) => Assert.Equal("", game.Driver.Execute("type " + field + " " + text));

        /// <summary>A new account made on the login form, then "Enter Saltrock": returns once ChapterV is the scene.</summary>
        public static Game Enter(Action<Scene, LoadSceneMode> loaded = null)
        {
            OnlineSession.Account?.Clear();
            var game = new Game(Scenes.ChapterVLogin);
            if (loaded != null) SceneManager.sceneLoaded += loaded;
            Type(game, "Email", NewEmail());
            Type(game, "Password", "longenough1");
            Assert.True(game.Click("Create account"));
            game.WaitFor("Account created. Select Enter Saltrock to join the world.");
            Assert.True(game.Click("Enter Saltrock"));
            game.WaitFor("scene: " + Scenes.ChapterV, 20f);
            if (loaded != null) SceneManager.sceneLoaded -= loaded;
            return game;
        }

        [Fact]
        public void CreateAccountSignInWrongPasswordAndSignOut()
        {
            string email = NewEmail();
            using var game = new Game(Scenes.ChapterVLogin);
            Assert.Contains("SALTROCK ONLINE  ·  ALPHA", game.Screen());
            Type(game, "Email", email);
            Type(game, "Password", "short");
            Assert.True(game.Click("Create account"));
            game.WaitFor("Use at least eight characters for your password.", 1f);
            Type(game, "Password", "longenough1");
            Assert.True(game.Click("Create account"));
            game.WaitFor("Account created. Select Enter Saltrock to join the world.");
            Assert.True(game.Click("Sign out"));
            game.WaitFor("Signed out.");

            Type(game, "Password", "wrong-password");
            Assert.True(game.Click("Sign in & enter"));
            Assert.Contains("Checking the realm…", game.Screen());
            game.WaitFor("Sign-in failed. Check your email, password and email confirmation.");

            Type(game, "Password", "longenough1");
            Assert.True(game.Click("Sign in & enter"));
            game.WaitFor("Loading your saved Viking…");
            // The progress shows for a frame or two, so it is read inside each frame.
            bool opening = false;
            Action probe = () => opening |= HostScreen.Lines().Exists(l => l.Contains("Opening Saltrock Tundra… "));
            HostLoop.AfterLateUpdate += probe;
            try
            {
                for (int i = 0; i < 2000 && SceneManager.GetActiveScene().name != Scenes.ChapterV; i++)
                {
                    game.Wait(1f / 60f);
                    System.Threading.Thread.Sleep(5);
                }
            }
            finally
            {
                HostLoop.AfterLateUpdate -= probe;
            }
            Assert.True(opening, "the loading progress showed");
            Assert.Equal(Scenes.ChapterV, SceneManager.GetActiveScene().name);
        }

        /// <summary>Stops the server and serves the realm's address with the routes that <paramref name="map"/> adds, under the
        /// server's certificate; stopped again with <see cref="Stop"/>.</summary>
        WebApplication Realm(Action<WebApplication> map)
        {
            server.Down();
            string pem = Path.Combine(Path.GetTempPath(), "saltrock-realm.pem");
            var builder = WebApplication.CreateBuilder();
            builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, new Uri(ServerFixture.Setting("VALDEVIK_REALM_URL")).Port,
                l => l.UseHttps(X509Certificate2.CreateFromPemFile(pem, pem + ".key"))));
            var realm = builder.Build();
            map(realm);
            System.Threading.Tasks.Task.Run(() => realm.StartAsync()).GetAwaiter().GetResult();
            return realm;
        }

        // Requests still open are cut at once.
        static void Stop(WebApplication realm) => System.Threading.Tasks.Task.Run(() => realm.StopAsync(new System.Threading.CancellationToken(true))).GetAwaiter().GetResult();

        /// <summary>A service on the realm's address that answers for another realm is refused before any sign-in.</summary>
        [Fact]
        public void ARealmOfAnotherKindIsRefused()
        {
            using var other = Realm(r => r.MapGet("/api/health", () => Results.Json(new { ok = true, local = false, realm = "westfall", auth = "supabase", protocol = 4 })));
            try
            {
                using var game = new Game(Scenes.ChapterVLogin);
                Type(game, "Email", NewEmail());
                Type(game, "Password", "longenough1");
                Assert.True(game.Click("Sign in & enter"));
                game.WaitFor("This server is not running Saltrock Online yet.");
            }
            finally
            {
                Stop(other);
            }
        }

        /// <summary>Hosted: controls stay off until the realm connects and the world around the hero is ready.</summary>
        [Fact]
        public void TheHostedEntryTurnsControlsOnOnceTheRealmConnects()
        {
            using var game = Enter();
            Assert.True(OnlineSession.UsingHosted && SaltrockRealm.Hosted);
            game.WaitFor("Realm: Connecting to Saltrock Online...", 20f);
            var controls = Game.Find<TravelControls>();
            Assert.False(controls.enabled);
            game.WaitFor("Connected · ", 20f);
            for (int i = 0; i < 200 && !controls.enabled; i++) { game.Wait(0.1f); System.Threading.Thread.Sleep(10); }
            Assert.True(controls.enabled, "controls on after the realm connected");
            Assert.Contains("Saltrock Online", controls.hud.realm.status);
            var start = controls.Hero.position;
            game.Hold(KeyCode.W, 1f);
            Assert.True(Vector3.Distance(start, controls.Hero.position) > 2f, "the hero walks");
        }

        /// <summary>A realm that loads the Viking but never answers the world's join: after 40 s the realm is dropped and the
        /// login says so. (The account's requests are answered, so their own 12 s timeout, counted on the wall clock,
        /// doesn't race the 40 s.)</summary>
        [Fact]
        public void ARealmThatNeverAnswersTimesOutBackToTheLogin()
        {
            using var game = Enter();
            // Frames stand still while the realm is swapped for one whose rooms never answer.
            using var silent = Realm(r =>
            {
                r.MapGet("/api/health", () => Results.Json(new { ok = true, local = false, realm = "saltrock", auth = "supabase", protocol = 4 }));
                r.MapGet("/api/profile", () => Results.Json(new { id = "viking", name = "Viking" }));
                r.Map("/rooms/{name}", (HttpContext context) => System.Threading.Tasks.Task.Delay(-1, context.RequestAborted));
            });
            try
            {
                game.Wait(45f);
                game.WaitFor("scene: " + Scenes.ChapterVLogin, 5f);
                game.WaitFor("Disconnected. Your Viking is saved. You can reconnect or sign out.", 2f);
            }
            finally
            {
                Stop(silent);
            }
        }

        [Fact]
        public void AnAtmosphereFailureReturnsToTheLogin()
        {
            // The world loads without its weather sphere, before the study looks for it.
            using var game = Enter((scene, mode) =>
            {
                if (scene.name == Scenes.ChapterV)
                    UnityEngine.Object.DestroyImmediate(Game.Find<RegionEnvironment>().cozy.gameObject);
            });
            game.WaitFor("The world could not initialize its atmosphere. Please restart the client.", 20f);
            Assert.Equal(Scenes.ChapterVLogin, SceneManager.GetActiveScene().name);
        }
    }
}
